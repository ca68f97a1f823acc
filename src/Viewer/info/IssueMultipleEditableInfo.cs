using System;
using System.Collections.Generic;
using vim;

namespace info
{
    /// <summary>
    /// A field edited for several issues at once. The chosen value is kept until TryApply, then
    /// written into every issue that allows it; the issues are sent afterwards, once each.
    /// </summary>
    public abstract class IssueMultipleEditableInfo<DATA, EDIT_DATA, EDITED_DATA>
        : CommonMultiEditableInfo<DATA, EDIT_DATA, EDITED_DATA, IssueFieldAccessChecker>, IIssueMultipleInfoField, IRespondToIssueFieldChange
    {
        protected readonly IssuesHolder issues;
        protected readonly Marker.Field field;

        /// <summary>The caller sends each issue once after all fields are applied.</summary>
        protected bool applyImmediately { get { return false; } }

        protected bool isInherited { get { return false; } }

        protected IssueMultipleEditableInfo(IssuesHolder issues, Marker.Field field, Marker.OP operation)
            : base(new IssueFieldAccessChecker(operation, () => issues.list))
        {
            this.issues = issues;
            this.field = field;
            issues.OnRefreshed += () => RefreshViewData(true);
            Init();
        }

        /// <summary>Multi-edit fields show a background while they hold a change.</summary>
        protected override bool ShowSelectionBackground()
        {
            return HasChanges();
        }

        protected override bool HasDataForController()
        {
            return issues.list.Count > 0;
        }

        public abstract bool HasChanges();

        public virtual bool CanApplyChangesTo(MarkerComponent issue)
        {
            return HasChanges() && accessChecker.HasAccess(issue);
        }

        public void ApplyTo(MarkerComponent issue)
        {
            InnerApply(issue);
        }

        protected abstract void InnerApply(MarkerComponent issue);

        public virtual void HandleFieldChanged(List<Markers2.IssueChange> changes)
        {
            if (MarkersHelper.HasChange(changes, issues.list, field))
                RefreshViewData(true);
        }
    }

    /// <summary>
    /// A multi-edit field whose value replaces the issues' value; null means no change. Without a
    /// change the field shows the issues' common value, or "multiple" when they differ.
    /// </summary>
    public abstract class IssueMultipleEditableInfoNullable<DATA, EDIT_DATA, EDITED_DATA> : IssueMultipleEditableInfo<DATA, EDIT_DATA, EDITED_DATA>
        where EDITED_DATA : class
    {
        protected EDITED_DATA changedValue { get; private set; }

        public event Action<EDITED_DATA> OnValueEdited;

        protected IssueMultipleEditableInfoNullable(IssuesHolder issues, Marker.Field field, Marker.OP operation) : base(issues, field, operation) { }

        public EDITED_DATA ChangedValue { get { return changedValue; } }

        public override bool HasChanges()
        {
            return changedValue != null;
        }

        protected override void SaveChanges(EDITED_DATA editedData)
        {
            changedValue = editedData;
            if (OnValueEdited != null)
                OnValueEdited(changedValue);
        }

        /// <summary>Drops the pending change (another field took it over).</summary>
        protected void ResetChange()
        {
            if (changedValue == null)
                return;
            changedValue = null;
            RefreshViewData(true);
        }

        /// <summary>The pending value, else the issues' common value; isMultiple when they differ.</summary>
        protected void GetCurrentValue(out EDITED_DATA value, out bool isMultiple)
        {
            if (changedValue != null)
            {
                value = changedValue;
                isMultiple = false;
                return;
            }
            if (issues.list.Count == 0)
            {
                value = null;
                isMultiple = false;
                return;
            }
            isMultiple = !IsSameFileds(issues, out value);
        }

        protected abstract bool IsSameFileds(IssuesHolder issues, out EDITED_DATA sameData);
    }
}
