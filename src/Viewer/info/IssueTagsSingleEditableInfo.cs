/*
 * Shows and edits the tag list of one issue. The view gets the issue's tags de-duplicated and
 * sorted, and the edit dialog gets every project tag with the issue's current tags selected.
 * ApplyChanges creates any new project tags before setting the issue's tags to the edited list.
 */
using System.Collections.Generic;
using System.Linq;

using vim;
using aux;

namespace info
{
    public class IssueTagsSingleEditableInfo : IssueSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditTags.RefreshData, List<string>>
    {
        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get
            {
                return ge.infoTagsSingleController;
            }
        }

        public IssueTagsSingleEditableInfo(MarkerComponent issue) : base(issue, Marker.Field.TAGS, Marker.OP.CHANGE_TAGS) { }

        protected override MarkerEditInfoListField.RefreshData GetViewData()
        {
            // The HashSet drops duplicate tags before sorting, so [b,a,b] shows as [a,b].
            List<string> tags = new HashSet<string>(MarkersHelper.notNullTags(marker)).ToList();
            tags.Sort();
            return new MarkerEditInfoListField.RefreshData()
            {
                mainList = tags,
                inheritedList = null,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditTags.RefreshData GetEditData()
        {
            // Unlike the multi-issue editor, the add button is always visible and CREATE is
            // checked with a null marker rather than against each issue.
            return new GUIMarkerEditTags.RefreshData()
            {
                addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(Marker.OP.CREATE, null),
                addButtonVisible = true,
                allTags = Singleton<Markers2>.Instance.GetTags(),
                selected = MarkersHelper.notNullTags(marker),
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditTags.RefreshData editData)
        {
            ge.ShowTagsEditInfo(new BaseGenericDataProvider<GUIMarkerEditTags.RefreshData>(editData));
        }

        protected override void ApplyChanges(List<string> editedData)
        {
            // Project tags are created first so that tags typed new in the dialog exist in the
            // project before the issue refers to them.
            Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(editedData);
            MarkersHelper.ChangeTags(marker, editedData, true);
        }
    }
}
