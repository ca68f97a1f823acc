/*
 * Shows one issue's title in a common info field and edits it through a title dialog; the dialog's
 * validator cuts input to MaxIssueTitleLength characters before ApplyChanges writes it back to the
 * issue.
 */
using vim;

namespace info
{
    public class IssueTitleSingleInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditTitle.RefreshData, string>
    {
        /// <summary>
        /// Limit used by ValidatorFunc: a 300-character title is cut to its first 255 characters,
        /// and shorter titles pass unchanged.
        /// </summary>
        const int MaxIssueTitleLength = 255;
        public IssueTitleSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.CAPTION, Marker.OP.CHANGE) { }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get
            {
                return ge.titleFieldController;
            }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            // The view and the edit dialog both read the title through notNullTitle, and
            // isInherited is passed on to the view.
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), MarkersHelper.notNullTitle(marker), MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerEditTitle.RefreshData GetEditData()
        {
            return new GUIMarkerEditTitle.RefreshData()
            {
                OnReturn = ReturnFromEditHandler,
                title = MarkersHelper.notNullTitle(marker),
                ValidatorFunc = (string a) => { return a.Length > MaxIssueTitleLength ? a.Substring(0, MaxIssueTitleLength) : a; }
            };
        }

        protected override void OpenEdit(GUIMarkerEditTitle.RefreshData editData)
        {
            ge.ShowTitleEditInfo(new BaseGenericDataProvider<GUIMarkerEditTitle.RefreshData>(editData));
        }

        protected override void ApplyChanges(string editedData)
        {
            MarkersHelper.ChangeTitle(marker, editedData, true);
        }
    }
}
