/*
 * Concrete multi-edit fields for priority, deadline, assignee, reporter, visibility and the user's
 * own watching. Each reads its value through GetCurrentValue, which gives the pending change or
 * the value all issues share, builds view data for its controller and edit data for its editor,
 * and opens the editor with a data provider wrapping the edit data built at that moment. The
 * editor's result comes back through ReturnFromEditHandler; InnerApply later writes the pending
 * value into one issue with applyImmediately false, so sending is left to the caller. IsSameFileds
 * compares one issue property over every issue.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using vim;

namespace info
{
    /// <summary>
    /// Priority of several issues; a pending priority replaces each issue's priority.
    /// </summary>
    public class IssuePriorityMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoPriority.RefreshData, GUIMarkerEditPriority.RefreshData, RefNullable<Marker.PriorityEnum>>
    {
        public IssuePriorityMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Priority, Marker.OP.PRIORITY) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.PRIORITY; }

        protected override IClearableSetHandler<MarkerInfoPriority.RefreshData> Controller
        {
            get { return ge.priorityFieldController; }
        }

        protected override MarkerInfoPriority.RefreshData GetViewData()
        {
            RefNullable<Marker.PriorityEnum> priority;
            bool isMultiple;
            // Gives the pending priority, else the common one; isMultiple is set when the issues
            // differ.
            GetCurrentValue(out priority, out isMultiple);
            return new MarkerInfoPriority.RefreshData
            {
                priority = priority,
                IsMultiple = isMultiple,
                isInherited = isInherited,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditPriority.RefreshData GetEditData()
        {
            // toSelect is only the pending change, so with none pending the editor opens with
            // nothing selected even when all issues share a priority.
            return new GUIMarkerEditPriority.RefreshData
            {
                canSelectNone = canSelectNoneOnEdit,
                toSelect = changedValue,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditPriority.RefreshData editData)
        {
            // A new provider per opening, holding the edit data built just before.
            ge.ShowPriorityEditInfo(new BaseGenericDataProvider<GUIMarkerEditPriority.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<Marker.PriorityEnum> sameData)
        {
            Marker.PriorityEnum priority;
            // Priorities are compared with ==: High and High give true with High; High and Low
            // give false, so the view shows multiple.
            bool same = ListUtil.IsSameFields(issues.list, i => i.data.Priority, (a, b) => a == b, out priority);
            sameData = same ? new RefNullable<Marker.PriorityEnum>(priority) : null;
            return same;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // With no pending value the issue is left unchanged.
            if (changedValue != null)
                MarkersHelper.ChangePriority(issue.data, changedValue.Value, applyImmediately);
        }
    }

    /// <summary>
    /// Deadline of several issues; a pending date replaces each issue's deadline.
    /// </summary>
    public class IssueDeadlineMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerEditDate.RefreshData, RefNullable<DateTime>>
    {
        public IssueDeadlineMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Deadline, Marker.OP.Deadline) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.DEADLINE; }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.deadlineFieldController; }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            RefNullable<DateTime> deadline;
            bool isMultiple;
            GetCurrentValue(out deadline, out isMultiple);
            // No pending or common deadline gives empty text.
            string text = deadline != null ? MarkersHelper.GetDeadlineString(deadline.Value) : string.Empty;
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), text,
                isMultiple ? MarkerInfoCommonField.Mode.MULTIPLE : MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerEditDate.RefreshData GetEditData()
        {
            RefNullable<DateTime> deadline;
            bool isMultiple;
            GetCurrentValue(out deadline, out isMultiple);
            // The editor gets the deadline in local time; when there is none, or the issues
            // differ, it opens on MarkersHelper.NONE_DEADLINE.
            return new GUIMarkerEditDate.RefreshData
            {
                date = deadline != null ? deadline.Value.ToLocalTime() : MarkersHelper.NONE_DEADLINE,
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditDate.RefreshData editData)
        {
            ge.ShowDateEditInfo(new BaseGenericDataProvider<GUIMarkerEditDate.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<DateTime> sameData)
        {
            DateTime deadline;
            // Exact DateTime equality, so deadlines a second apart count as different.
            bool same = ListUtil.IsSameFields(issues.list, i => i.data.Deadline, (a, b) => a == b, out deadline);
            sameData = same ? new RefNullable<DateTime>(deadline) : null;
            return same;
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (changedValue != null)
                MarkersHelper.ChangeDeadline(issue.data, changedValue.Value, applyImmediately);
        }
    }

    /// <summary>
    /// Assignee or reporter of several issues: one user of the team replaces the issues' user.
    /// </summary>
    public abstract class IssueUserMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
    {
        /// <summary>
        /// Email of the user this field shows for one issue, given by the subclass.
        /// </summary>
        protected IssueUserMultipleInfo(IssuesHolder issues, Marker.Field field, Marker.OP operation) : base(issues, field, operation) { }

        protected abstract string GetUser(Marker marker);

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            UserSelectableData user;
            bool isMultiple;
            GetCurrentValue(out user, out isMultiple);
            // The view shows the pending or common user's caption, else empty text.
            string text = user != null ? user.Caption : string.Empty;
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), text,
                isMultiple ? MarkerInfoCommonField.Mode.MULTIPLE : MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerSelectUser.RefreshData GetEditData()
        {
            UserSelectableData user;
            bool isMultiple;
            GetCurrentValue(out user, out isMultiple);
            // The editor lists every user of AccountController, not only those on the issues; the
            // pending or common user is preselected by email.
            return new GUIMarkerSelectUser.RefreshData
            {
                users = UserSelectableData.FromTeam(aux.Singleton<AccountController>.Instance.Users),
                selectedEmail = user != null ? user.Email : null,
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerSelectUser.RefreshData editData)
        {
            ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out UserSelectableData sameData)
        {
            string email;
            // A missing user counts as an empty string, so unassigned issues compare equal; when
            // all are unassigned, same is true but sameData is null, and the view shows empty text
            // rather than multiple.
            bool same = ListUtil.IsSameFields(issues.list, i => GetUser(i.data) ?? string.Empty, (a, b) => a == b, out email);
            // The shared user is rebuilt from the email alone, which the user editor matches by
            // email.
            sameData = same && !string.IsNullOrEmpty(email) ? UserSelectableData.FromEmail(email) : null;
            return same;
        }
    }

    /// <summary>
    /// Assignee of several issues.
    /// </summary>
    public class IssueAssigneMultipleInfo : IssueUserMultipleInfo
    {
        public IssueAssigneMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Assigned, Marker.OP.Assignee) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.ASSIGNEE; }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.assigneeFieldController; }
        }

        protected override string GetUser(Marker marker) { return marker.Assigned; }

        protected override void InnerApply(MarkerComponent issue)
        {
            // Writes the picked user's email as the assignee.
            if (changedValue != null)
                MarkersHelper.ChangeAssignee(issue.data, changedValue.Email, applyImmediately);
        }
    }

    /// <summary>
    /// Reporter of several issues.
    /// </summary>
    public class IssueReporterMultipleInfo : IssueUserMultipleInfo
    {
        public IssueReporterMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Reporter, Marker.OP.Reporter) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.REPORTER; }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.reporterFieldController; }
        }

        protected override string GetUser(Marker marker) { return marker.Reporter; }

        protected override void InnerApply(MarkerComponent issue)
        {
            // Writes the picked user's email as the reporter.
            if (changedValue != null)
                MarkersHelper.ChangeReporter(issue.data, changedValue.Email, applyImmediately);
        }
    }

    /// <summary>
    /// A yes/no value of several issues (public, I am watching), edited with the bool editor.
    /// </summary>
    public abstract class IssueBoolMultipleInfo : IssueMultipleEditableInfoNullable<MarkerInfoCommonField.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
    {
        /// <summary>
        /// Subclasses give the issue's value and the caption shown in the editor.
        /// </summary>
        protected IssueBoolMultipleInfo(IssuesHolder issues, Marker.Field field, Marker.OP operation) : base(issues, field, operation) { }

        protected abstract bool GetValue(Marker marker);

        protected abstract string Caption { get; }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            RefNullable<bool> value;
            bool isMultiple;
            GetCurrentValue(out value, out isMultiple);
            // Yes or No when a value is known; empty when the issues differ or none are selected.
            string text = value == null ? string.Empty : (value.Value ? UserText.Yes : UserText.No);
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), text,
                isMultiple ? MarkerInfoCommonField.Mode.MULTIPLE : MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerEditBool.RefreshData GetEditData()
        {
            RefNullable<bool> value;
            bool isMultiple;
            GetCurrentValue(out value, out isMultiple);
            // Unlike priority, the editor falls back to the common value: when all issues are
            // public it opens on yes, and on nothing when they differ.
            return new GUIMarkerEditBool.RefreshData
            {
                caption = Caption,
                canSelectNone = canSelectNoneOnEdit,
                toSelect = changedValue != null ? changedValue : (isMultiple ? null : value),
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            ge.ShowBoolEditInfo(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
        }

        protected override bool IsSameFileds(IssuesHolder issues, out RefNullable<bool> sameData)
        {
            bool value;
            // Each issue's value is compared with ==; sameData wraps the common value, or is null
            // when the values differ.
            bool same = ListUtil.IsSameFields(issues.list, i => GetValue(i.data), (a, b) => a == b, out value);
            sameData = same ? new RefNullable<bool>(value) : null;
            return same;
        }
    }

    /// <summary>
    /// Visibility of several issues, shown as public yes or no.
    /// </summary>
    public class IssueIsPublicMultipleInfo : IssueBoolMultipleInfo
    {
        public IssueIsPublicMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Visibility, Marker.OP.SetAccess) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.VISIBILITY; }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.publicTextController; }
        }

        protected override string Caption { get { return UserText.Public; } }

        protected override bool GetValue(Marker marker) { return marker.IsPublic(); }

        protected override void InnerApply(MarkerComponent issue)
        {
            // Sets each issue's access to the pending public value.
            if (changedValue != null)
                MarkersHelper.SetAccess(issue.data, changedValue.Value, applyImmediately);
        }
    }

    /// <summary>
    /// Whether the current user watches the issues.
    /// </summary>
    public class IssueIAmWatchingMultipleInfo : IssueBoolMultipleInfo
    {
        public IssueIAmWatchingMultipleInfo(IssuesHolder issues) : base(issues, Marker.Field.Watchers, Marker.OP.WatchMarker) { }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.MYWATCH; }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.iAmWatchingThisTextController; }
        }

        protected override string Caption { get { return UserText.GetLocalizedString("I am watching"); } }

        /// <summary>
        /// True when the current user is among the issue's watchers.
        /// </summary>
        protected override bool GetValue(Marker marker) { return MarkersHelper.UserIsWatcher(marker); }

        /// <summary>The user is added as a watcher in another field: "not watching" is dropped.</summary>
        public void HandleUserWantsToAddThemInOtherInfo(List<string> emails)
        {
            // Only a pending "not watching" is dropped, and only when the current user's email is
            // in the list; ResetChange then redraws the field.
            if (changedValue != null && !changedValue.Value && emails.Contains(MarkersHelper.UserEmail))
                ResetChange();
        }

        /// <summary>The user is removed from the watchers in another field: "watching" is dropped.</summary>
        public void HandleUserWantsToRemoveThemInOtherInfo(List<string> emails)
        {
            // Only a pending "watching" is dropped, when the current user's email is in the list.
            if (changedValue != null && changedValue.Value && emails.Contains(MarkersHelper.UserEmail))
                ResetChange();
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            // Adds or removes the current user as a watcher of this issue.
            if (changedValue != null)
                MarkersHelper.SetIAmWatcher(issue.data, changedValue.Value, applyImmediately);
        }
    }
}
