/*
 * Assembles the info-panel fields of one issue and passes view, accessibility, field-change and
 * comment events to them. The id field is held apart from the others: it is wrapped in a one-issue
 * holder and also receives the comment and read events.
 */
using System.Collections.Generic;

namespace info
{
    /// <summary>
    /// The info panel's fields of one issue (id, title, status, priority, dates, people, tags,
    /// visibility); each edit is sent at once.
    /// </summary>
    public class IssueSingleEditItem : ISingleEditItem, IRespondToIssueTagsTeamChanges
    {
        /// <summary>
        /// Built from the issue's GUID with an "issue" prefix.
        /// </summary>
        public string Id { get; private set; }

        public MarkerComponent issue { get; private set; }

        /// <summary>
        /// Kept out of infoFields but put first in changeHandlers, and shown before the other
        /// fields.
        /// </summary>
        private readonly IssueIdMultipleInfo idInfo;
        private readonly List<ISingleInfoField> infoFields = new List<ISingleInfoField>();
        private readonly List<IRespondToIssueFieldChange> changeHandlers = new List<IRespondToIssueFieldChange>();

        public IssueSingleEditItem(MarkerComponent issue, ClashId clashId = null)
        {
            this.issue = issue;
            Id = "issue" + issue.GuidString;
            idInfo = new IssueIdMultipleInfo(new IssuesHolder(new List<MarkerComponent> { issue }));
            changeHandlers.Add(idInfo);
            Add(new IssueTitleSingleInfo(issue));
            Add(new IssueStatusSingleInfo(issue));
            Add(new IssuePrioritySingleInfo(issue));
            Add(new IssueCreatedInfo(issue));
            Add(new IssueDeadlineSingleInfo(issue));
            Add(new IssueAssigneeSingleInfo(issue));
            Add(new IssueReporterSingleInfo(issue));
            Add(new IssueIsPublicSingleInfo(issue));
            Add(new IssueIAmWatchingSingleInfo(issue));
            Add(new IssueWatchersSingleInfo(issue));
            Add(new IssueTagsSingleEditableInfo(issue));
            // The clash field is added only when a clash was picked.
            if (clashId != null)
                Add(new IssueClashInfo(issue, clashId));
        }

        /// <summary>
        /// The constraint makes every added field both shown and told about field changes.
        /// </summary>
        private void Add<T>(T field) where T : ISingleInfoField, IRespondToIssueFieldChange
        {
            infoFields.Add(field);
            changeHandlers.Add(field);
        }

        public void View(MarkerInfoGuiElements ge)
        {
            idInfo.View(ge);
            foreach (var field in infoFields)
                field.View(ge);
        }

        public void RefreshFieldsAccessibility()
        {
            idInfo.RefreshAccessibility();
            foreach (var field in infoFields)
                field.RefreshAccessibility();
        }

        public void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            // Each handler checks for itself whether the changes concern its field.
            changeHandlers.ForEach(h => h.HandleFieldChanged(changes));
        }

        /// <summary>
        /// Comment and read events go only to the id field.
        /// </summary>
        public void HandleMarkerCommentsAdded(MarkerComponent marker) { idInfo.HandleMarkerCommentsAdded(marker); }

        public void HandleCommentsReaded(MarkerComponent comp) { idInfo.HandleCommentsReaded(comp); }

        public void HandleMarkerReaded(MarkerComponent comp) { idInfo.HandleMarkerReaded(comp); }
    }
}
