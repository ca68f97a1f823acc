/*
 * Holds the panel fields of a single issue. Most read the current value straight from the issue in
 * GetViewData and again in GetEditData. They open a popup that returns through
 * ReturnFromEditHandler, and ApplyChanges writes the result through MarkersHelper with immediate
 * application. A null result writes nothing. The created date and the clash fields are read only.
 * They have no edit path and only rebuild their view: the clash field does so when its own field
 * changes, and the created field never does.
 */
using System;
using System.Collections.Generic;
using aux;
using services;
using vim;

namespace info
{
    public class IssuePrioritySingleInfo : IssueSingleEditableInfo<MarkerInfoPriority.RefreshData, GUIMarkerEditPriority.RefreshData, RefNullable<Marker.PriorityEnum>>
    {
        /// <summary>
        /// Priority field, guarded by the PRIORITY operation.
        /// </summary>
        public IssuePrioritySingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Priority, Marker.OP.PRIORITY) { }

        protected override IClearableSetHandler<MarkerInfoPriority.RefreshData> Controller
        {
            get { return ge.priorityFieldController; }
        }

        protected override MarkerInfoPriority.RefreshData GetViewData()
        {
            // The issue's priority is always wrapped as set, so this field never shows an empty
            // priority.
            return new MarkerInfoPriority.RefreshData
            {
                priority = new RefNullable<Marker.PriorityEnum>(marker.Priority),
                isInherited = isInherited,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditPriority.RefreshData GetEditData()
        {
            // The editor starts on the issue's current priority.
            return new GUIMarkerEditPriority.RefreshData
            {
                toSelect = new RefNullable<Marker.PriorityEnum>(marker.Priority),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditPriority.RefreshData editData)
        {
            ge.ShowPriorityEditInfo(new BaseGenericDataProvider<GUIMarkerEditPriority.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<Marker.PriorityEnum> editedData)
        {
            // A null result (nothing chosen) writes nothing.
            if (editedData != null)
                MarkersHelper.ChangePriority(marker, editedData.Value, true);
        }
    }

    public class IssueDeadlineSingleInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditDate.RefreshData, RefNullable<DateTime>>
    {
        public IssueDeadlineSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Deadline, Marker.OP.Deadline) { }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.deadlineFieldController; }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            // The deadline is shown as text from GetDeadlineString, always in NORMAL mode.
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), MarkersHelper.GetDeadlineString(marker.Deadline), MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerEditDate.RefreshData GetEditData()
        {
            // The editor gets the deadline in local time.
            return new GUIMarkerEditDate.RefreshData
            {
                date = marker.DeadlineLocal(),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditDate.RefreshData editData)
        {
            ge.ShowDateEditInfo(new BaseGenericDataProvider<GUIMarkerEditDate.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<DateTime> editedData)
        {
            // A null result leaves the deadline unchanged.
            if (editedData != null)
                MarkersHelper.ChangeDeadline(marker, editedData.Value, true);
        }
    }

    /// <summary>The assignee or the reporter of one issue.</summary>
    public abstract class IssueUserSingleInfo : IssueSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
    {
        /// <summary>
        /// The subclasses differ only in which email GetUser returns, which controller they use and
        /// how they write the result.
        /// </summary>
        protected IssueUserSingleInfo(MarkerComponent issue, Marker.Field field, Marker.OP operation) : base(issue, field, operation) { }

        /// <summary>
        /// Returns the email stored on the issue; it may be null or empty.
        /// </summary>
        protected abstract string GetUser();

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            string email = GetUser();
            // A null or empty email is shown as the None text; otherwise the user's name is looked
            // up from the email.
            string text = string.IsNullOrEmpty(email) ? UserText.None : MarkersHelper.GetUserName(email);
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), text, MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerSelectUser.RefreshData GetEditData()
        {
            // The whole team is offered, and the current email is preselected.
            return new GUIMarkerSelectUser.RefreshData
            {
                users = UserSelectableData.FromTeam(Singleton<AccountController>.Instance.Users),
                selectedEmail = GetUser(),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerSelectUser.RefreshData editData)
        {
            ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData));
        }
    }

    public class IssueAssigneeSingleInfo : IssueUserSingleInfo
    {
        public IssueAssigneeSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Assigned, Marker.OP.Assignee) { }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.assigneeFieldController; }
        }

        /// <summary>
        /// Reads the assignee email.
        /// </summary>
        protected override string GetUser() { return marker.Assigned; }

        protected override void ApplyChanges(UserSelectableData editedData)
        {
            // Writes only the email of the chosen user; a null result changes nothing.
            if (editedData != null)
                MarkersHelper.ChangeAssignee(marker, editedData.Email, true);
        }
    }

    public class IssueReporterSingleInfo : IssueUserSingleInfo
    {
        public IssueReporterSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Reporter, Marker.OP.Reporter) { }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.reporterFieldController; }
        }

        /// <summary>
        /// Reads the reporter email.
        /// </summary>
        protected override string GetUser() { return marker.Reporter; }

        protected override void ApplyChanges(UserSelectableData editedData)
        {
            // A null result leaves the reporter unchanged.
            if (editedData != null)
                MarkersHelper.ChangeReporter(marker, editedData.Email, true);
        }
    }

    /// <summary>
    /// Edits the complete watcher list of one issue, unlike the add and remove fields for several
    /// issues.
    /// </summary>
    public class IssueWatchersSingleInfo : IssueSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditWatchers.RefreshData, List<UserSelectableData>>
    {
        public IssueWatchersSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Watchers, Marker.OP.EditWatchers) { }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get { return ge.infoWatchersSingleController; }
        }

        protected override MarkerEditInfoListField.RefreshData GetViewData()
        {
            // Shows a name or an email for each watcher, from GetWatchersNamesOrEmails.
            return new MarkerEditInfoListField.RefreshData
            {
                mainList = MarkersHelper.GetWatchersNamesOrEmails(marker.notNullWatchers()),
                inheritedList = null,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditWatchers.RefreshData GetEditData()
        {
            // Watchers outside the team are added so they stay selectable. For example, team [a,b]
            // and watchers [b,c] give the users [a,b,c] with [b,c] selected.
            var users = UserSelectableData.FromTeam(Singleton<AccountController>.Instance.Users);
            var watchers = UserSelectableData.FromEmails(marker.notNullWatchers());
            foreach (var watcher in watchers)
                if (!users.Exists(u => u.Email == watcher.Email))
                    users.Add(watcher);
            return new GUIMarkerEditWatchers.RefreshData(users, watchers, ReturnFromEditHandler);
        }

        protected override void OpenEdit(GUIMarkerEditWatchers.RefreshData editData)
        {
            ge.ShowWatchersEditInfo(new BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData>(editData));
        }

        protected override void ApplyChanges(List<UserSelectableData> editedData)
        {
            // The edited list replaces the watchers as a whole; a null result keeps them.
            if (editedData != null)
                MarkersHelper.ChangeWatchers(marker, editedData.ConvertAll(u => u.Email), true);
        }
    }

    /// <summary>A yes/no value of one issue (public, I am watching), edited with the bool editor.</summary>
    public abstract class IssueBoolSingleInfo : IssueSingleEditableInfo<ToggleInfoSingleField.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
    {
        /// <summary>
        /// Subclasses supply the current value, the caption, the controller and the write.
        /// </summary>
        protected IssueBoolSingleInfo(MarkerComponent issue, Marker.Field field, Marker.OP operation) : base(issue, field, operation) { }

        protected abstract bool GetValue();

        protected abstract string Caption { get; }

        protected override ToggleInfoSingleField.RefreshData GetViewData()
        {
            // The value is always wrapped as set, so the toggle is never shown as mixed.
            return new ToggleInfoSingleField.RefreshData
            {
                value = new RefNullable<bool>(GetValue()),
                isInherited = isInherited,
                caption = Caption,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditBool.RefreshData GetEditData()
        {
            // The bool editor starts on the current value and shows the same caption as the panel.
            return new GUIMarkerEditBool.RefreshData
            {
                caption = Caption,
                toSelect = new RefNullable<bool>(GetValue()),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            ge.ShowBoolEditInfo(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
        }
    }

    public class IssueIsPublicSingleInfo : IssueBoolSingleInfo
    {
        /// <summary>
        /// Uses the Visibility field with the SetAccess operation.
        /// </summary>
        public IssueIsPublicSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Visibility, Marker.OP.SetAccess) { }

        protected override IClearableSetHandler<ToggleInfoSingleField.RefreshData> Controller
        {
            get { return ge.publicToggleSingleController; }
        }

        protected override string Caption { get { return UserText.Public; } }

        protected override bool GetValue() { return marker.IsPublic(); }

        protected override void ApplyChanges(RefNullable<bool> editedData)
        {
            // True or false goes to SetAccess; null writes nothing.
            if (editedData != null)
                MarkersHelper.SetAccess(marker, editedData.Value, true);
        }
    }

    public class IssueIAmWatchingSingleInfo : IssueBoolSingleInfo
    {
        /// <summary>
        /// Uses the Watchers field, so any watcher change to the issue refreshes this toggle
        /// through the inherited HandleFieldChanged.
        /// </summary>
        public IssueIAmWatchingSingleInfo(MarkerComponent issue) : base(issue, Marker.Field.Watchers, Marker.OP.WatchMarker) { }

        protected override IClearableSetHandler<ToggleInfoSingleField.RefreshData> Controller
        {
            get { return ge.iAmWatchingThisSingleController; }
        }

        protected override string Caption { get { return UserText.GetLocalizedString("I am watching"); } }

        /// <summary>
        /// True when the current user is among the issue's watchers.
        /// </summary>
        protected override bool GetValue() { return MarkersHelper.UserIsWatcher(marker); }

        protected override void ApplyChanges(RefNullable<bool> editedData)
        {
            // Adds or removes the current user as a watcher.
            if (editedData != null)
                MarkersHelper.SetIAmWatcher(marker, editedData.Value, true);
        }
    }

    /// <summary>When the issue was created (read only).</summary>
    public class IssueCreatedInfo : GenericBaseInfo<MarkerInfoCommonField.RefreshData, MarkerInfoGuiElements.CommonFieldController>, ISingleInfoField, IRespondToIssueFieldChange
    {
        /// <summary>
        /// May be null; the view then shows empty text and HasDataForController hides the field.
        /// </summary>
        private readonly MarkerComponent issue;

        public IssueCreatedInfo(MarkerComponent issue)
        {
            this.issue = issue;
            Init();
        }

        protected override MarkerInfoGuiElements.CommonFieldController Controller
        {
            get { return ge.createdFieldController; }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            // Joins the local date and the time of creation with a space, or gives an empty string
            // when there is no issue.
            string text = issue == null ? string.Empty : Markers2.GetDateString_ToLocal(issue.data.Created) + " " + Markers2.GetTimeString(issue.data.Created);
            // Uses empty base edit data and never marks the value as inherited.
            return new MarkerInfoCommonField.RefreshData(new GUIEditInfoFiled.Data(), text, MarkerInfoCommonField.Mode.NORMAL, false);
        }

        protected override bool HasDataForController()
        {
            return issue != null;
        }

        /// <summary>
        /// Does nothing, so the creation time is not redrawn when the issue changes.
        /// </summary>
        public void HandleFieldChanged(List<Markers2.IssueChange> changes) { }
    }
}

namespace info
{
    /// <summary>
    /// The clash of an issue's clash group the user picked (read only): its items, the side each is
    /// on, and its status.
    /// </summary>
    public class IssueClashInfo : GenericBaseInfo<GUIClashInfo.RefreshData, MarkerInfoGuiElements.ClashFieldController>, ISingleInfoField, IHasClashInfo, IRespondToIssueFieldChange
    {
        /// <summary>
        /// All clash lookups go through this issue's selectedData.
        /// </summary>
        private readonly MarkerComponent issue;
        /// <summary>
        /// Names the picked clash, which is both shown and used to decide visibility.
        /// </summary>
        private readonly ClashId clashId;

        public IssueClashInfo(MarkerComponent issue, ClashId clashId)
        {
            this.issue = issue;
            this.clashId = clashId;
            Init();
        }

        protected override MarkerInfoGuiElements.ClashFieldController Controller
        {
            get { return ge.clashFieldController; }
        }

        protected override GUIClashInfo.RefreshData GetViewData()
        {
            // Passes itself as comp, so the view can call back into GetClashItem, GetClashIDs,
            // DetermineClashRedIds and GetClashStatusData.
            return new GUIClashInfo.RefreshData { comp = this, clashId = clashId };
        }

        protected override bool HasDataForController()
        {
            // Shown only when the issue, the clash id and the matching clash item all exist.
            return issue != null && clashId != null && issue.selectedData.GetClashItem(clashId) != null;
        }

        public vim.Marker.ClashItem GetClashItem(ClashId id)
        {
            // Looks up any clash item by id, not only the picked one.
            return issue.selectedData.GetClashItem(id);
        }

        public bool GetClashIDs(int indx, out string id1, out string id2)
        {
            // Gives the two ids at position indx, and returns whether they were found.
            return issue.selectedData.GetClashIDs(indx, out id1, out id2);
        }

        public System.Collections.Generic.HashSet<string> DetermineClashRedIds()
        {
            // The set of ids is computed from the issue's selected data.
            return Markers2.Instance.DetermineClashRedIds(issue.selectedData);
        }

        public ui.clashgroup.ClashView.Status GetClashStatusData(vim.Marker.ClashItem clashItem)
        {
            // The status comes from ClashView, using the issue's selected data.
            return ui.clashgroup.ClashView.GetClashStatusData(issue.selectedData, clashItem);
        }

        public void HandleFieldChanged(System.Collections.Generic.List<Markers2.IssueChange> changes)
        {
            // Redraws only when a change concerns this issue's Clash field.
            if (issue != null && MarkersHelper.HasChange(changes, issue, vim.Marker.Field.Clash))
                RefreshViewData(true);
        }
    }
}
