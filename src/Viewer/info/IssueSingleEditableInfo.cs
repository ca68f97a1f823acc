using System.Collections.Generic;
using vim;

namespace info
{
    /// <summary>
    /// A field of one issue: it edits the issue's field and follows changes made to that field.
    /// </summary>
    public abstract class IssueSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA>
        : CommonSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA, IssueFieldAccessChecker>, IRespondToIssueFieldChange
    {
        protected readonly MarkerComponent issue;
        protected readonly Marker.Field field;

        protected Marker marker { get { return issue != null ? issue.data : null; } }

        /// <summary>Issue fields are their own; only stamp template fields inherit from a parent.</summary>
        protected bool isInherited { get { return false; } }

        protected IssueSingleEditableInfo(MarkerComponent issue, Marker.Field field, Marker.OP operation)
            : base(new IssueFieldAccessChecker(operation, () => issue == null ? null : new List<MarkerComponent> { issue }))
        {
            this.issue = issue;
            this.field = field;
            Init();
        }

        protected override bool HasDataForController()
        {
            return issue != null;
        }

        public virtual void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            if (issue != null && MarkersHelper.HasChange(changes, issue, field))
                RefreshViewData(true);
        }
    }
}
