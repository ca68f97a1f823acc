/*
 * Read-only field showing the ids of the selected issues. It rebuilds its view data from a copy of
 * the holder's list when the holder is refreshed, when an issue change touches a selected issue,
 * or when comments or read state change on a selected issue. The apply members report no changes,
 * so it never writes to an issue.
 */
using System.Collections.Generic;

namespace info
{
    /// <summary>
    /// The ids of the selected issues (read only); follows their unread state.
    /// </summary>
    public class IssueIdMultipleInfo : GenericBaseInfo<MarkerInfoId.RefreshData, MarkerInfoGuiElements.IdFieldController>, IIssueMultipleInfoField, IRespondToIssueFieldChange
    {
        private readonly IssuesHolder issues;

        public IssueIdMultipleInfo(IssuesHolder issues)
        {
            this.issues = issues;
            // Subscribed before Init, so every later refresh of the holder redraws the ids.
            issues.OnRefreshed += () => RefreshViewData(true);
            Init();
        }

        protected override MarkerInfoGuiElements.IdFieldController Controller
        {
            get { return ge.idFieldController; }
        }

        protected override MarkerInfoId.RefreshData GetViewData()
        {
            // A copy, so later changes to the holder's list do not alter data already given to the
            // view.
            return new MarkerInfoId.RefreshData { issues = new List<MarkerComponent>(issues.list) };
        }

        protected override bool HasDataForController()
        {
            // With no issues selected the controller gets no data.
            return issues.list.Count > 0;
        }

        /// <summary>Read only: never applied.</summary>
        public int applyOrder { get { return -1; } }

        public bool HasChanges() { return false; }

        public bool CanApplyChangesTo(MarkerComponent issue) { return false; }

        public void ApplyTo(MarkerComponent issue) { }

        public void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            // A change of any field of a selected issue redraws, since the unread state can follow
            // any change.
            if (changes.Exists(c => issues.Contains(c.issue)))
                RefreshViewData(true);
        }

        public void HandleMarkerCommentsAdded(MarkerComponent marker) { RefreshIfSelected(marker); }

        public void HandleCommentsReaded(MarkerComponent marker) { RefreshIfSelected(marker); }

        public void HandleMarkerReaded(MarkerComponent marker) { RefreshIfSelected(marker); }

        private void RefreshIfSelected(MarkerComponent marker)
        {
            if (issues.Contains(marker))
                RefreshViewData(true);
        }
    }
}
