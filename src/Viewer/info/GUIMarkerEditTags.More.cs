using System;
using System.Collections.Generic;
using vim;

namespace info
{
    public partial class GUIMarkerEditTags
    {
        /// <summary>The old form's result: the toggled tags.</summary>
        public event Action<List<string>> onFinish;

        /// <summary>
        /// Opens the editor in its old form: adding new tags is offered in add mode, to users who may
        /// create tags.
        /// </summary>
        public void Refresh(List<string> allTags, List<string> selected, bool addMode)
        {
            ((IRefreshableBy<RefreshData>)this).Refresh(new RefreshData
            {
                allTags = allTags ?? new List<string>(),
                selected = selected ?? new List<string>(),
                addButtonVisible = addMode,
                addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(Marker.OP.CREATE, null),
                OnReturn = tags =>
                {
                    if (onFinish != null)
                        onFinish(tags);
                }
            });
        }

        /// <summary>The project's tags changed while the editor is open: the toggled tags stay toggled.</summary>
        public void Refresh(List<string> allTags)
        {
            var toggled = presenters.FindAll(p => p.IsToggled).ConvertAll(p => p.data);
            Refresh(new List<string>(allTags ?? new List<string>()), toggled);
        }
    }
}
