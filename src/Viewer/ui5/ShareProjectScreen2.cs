/*
 * Drives a project sharing screen, connecting a team user list, an invite box and a rights-level
 * selector to ProjectTeamManager, and reporting outcomes in a message panel. Team and license
 * change events are subscribed in ViewWillAppear and removed in ViewDidDisappear, and each one
 * rebuilds the user list. Invite, rights-change and removal requests return IAsyncProcess objects
 * that are queued in runningProcceses. Update polls that queue every frame, runs each callback
 * once its process finishes, and blocks interaction while any remain. Invite results become one
 * message per outcome category, and invitees refused because the team is full are put back in the
 * invite box.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using static vim.Marker;
using application.logic;
using project.settings;
using authorization;
using System.Collections.Generic;
using aux;
using static amazon.lib.RevisionControl;
using vi;
using Network;
using ui5.authorization.login;
using services;
using amazon.lib;
using @async;
using TeamUser = ralveto.Project.TeamUser;

namespace ui5
{
    public sealed class ShareProjectScreen2 : EditProjectScreen    {
        [Header("specific")]
        [SerializeField] private CanvasGroup    screenBlocker = null;
        [SerializeField] private InviteController inviteController = null;
        [SerializeField] private Button inviteElement = null;
        [SerializeField] private AssignRightsCombobox rigthLevelSelector = null;
        [SerializeField] private Button manageRightsLevel = null;
        [SerializeField] private FilteredScrollSharing usersList = null;
        [SerializeField] private MultilineMessageController messageController = null;

        /// <summary>
        /// Pairs a pending request with the handler to run when Update sees it finish, or when the
        /// screen is minimized; the callback may be null.
        /// </summary>
        private class Process{
            public IAsyncProcess process;
            public Action<IAsyncProcess> callback;
        }

        /// <summary>
        /// Polled every frame by Update; an entry is removed only after its callback has run.
        /// </summary>
        private List<Process> runningProcceses = new List<Process>();
        /// <summary>
        /// Count seen on the previous non-minimized frame, so the busy and interactable flags are
        /// rewritten only when the count changes. For example, going from 1 pending to 0 clears
        /// IsBackgroundTaskInProgress and sets IsInteractable back to true.
        /// </summary>
        private int lastProcesses = 0;
        /// <summary>
        /// These handlers are attached once for the component's lifetime and are not detached in
        /// this class.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            usersList.Init();
            usersList.OnUserDelete += HandleRemoveUserClick;
            usersList.OnUserRightsChange += this.HandleUserRightsSelected;
            usersList.OnUserInfoClick += HandleUserInfoClick;
            rigthLevelSelector.OnSelectedRightsChanged += HandleSelectedRightsChanged;
            inviteElement.onClick.AddListener(InviteHandler);
            manageRightsLevel.onClick.AddListener(HandleManageRightLevels);
        }
        protected override void Start()    {
            base.Start();
            ScreenState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
            // A permission change while a sharing screen is current may force navigation away, see
            // ValidateScreenState.
            api.OnPermissionsChanged += ValidateScreenState;
            LoadedProject.OnProjectDidUnloaded += OnProjectWasUnloadedHandler;
        }
        /// <summary>
        /// Detaches the project-unload handler attached in Start.
        /// </summary>
        private void OnDestroy() {
            LoadedProject.OnProjectDidUnloaded -= OnProjectWasUnloadedHandler;
        }
        protected override void Refresh(){
            base.Refresh();
            screenBlocker.interactable = ProjectTeamManager.Instance != null;
            inviteController.RefreshView();
        }
        protected override void ViewWillDisappear() {
            base.ViewWillDisappear();
            inviteController.ViewWillDisappear();
            usersList.WillDisappear();
        }
        /// <summary>
        /// Unsubscribe runs first, so manager events no longer rebuild the list of a hidden screen.
        /// </summary>
        protected override void ViewDidDisappear() {
            base.ViewDidDisappear();
            Unsubscribe();
            inviteController.ViewDidDisappear();
            usersList.IsActive = false;
            rigthLevelSelector.HideDropDown();
            messageController.ViewDidDisappear();
        }
        protected override void ViewWillAppear()    {
            base.ViewWillAppear();
            // Subscribing before RefreshModel means a team change that lands after the first
            // rebuild still triggers another rebuild.
            Subscribe();
            usersList.IsActive = true;
            RefreshModel();
            inviteController.ViewWillAppear();
            messageController.ViewWillAppear();
        }
        protected override void ViewDidAppear() {
            base.ViewDidAppear();
            inviteController.ViewDidAppear();
           
        }
        /// <summary>
        /// Does nothing when either the manager or its license manager is missing, so in that case
        /// the screen gets no change events until it appears again.
        /// </summary>
        private void Subscribe() {
            if (ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null) {
                return;
            }
            ProjectTeamManager.Instance.OnWasChanged += RefreshModel;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged += RefreshModel;
            ProjectTeamManager.Instance.OnTeamUserChanged += HandleTeamUserChanged;
            ProjectTeamManager.Instance.OnTeamChanged += RefreshUserList;
        }
        private void Unsubscribe() {
            if (ProjectTeamManager.Instance == null || ProjectTeamManager.Instance.LicenseManager == null) {
                return;
            }
            ProjectTeamManager.Instance.OnWasChanged -= RefreshModel;
            ProjectTeamManager.Instance.LicenseManager.OnWasChanged -= RefreshModel;
            ProjectTeamManager.Instance.OnTeamUserChanged -= HandleTeamUserChanged;
            ProjectTeamManager.Instance.OnTeamChanged -= RefreshUserList;
        }

        /// <summary>
        /// The changed user is not used; the whole list is rebuilt.
        /// </summary>
        private void HandleTeamUserChanged(TeamUser user) {
            RefreshUserList();
        }

        /// <summary>
        /// Clears messages and pending invitees so that they are not shown for the next project.
        /// </summary>
        private void OnProjectWasUnloadedHandler() {
            messageController.ClearView();
            inviteController.RemoveAll();
        }

        /// <summary>
        /// Moving to the rights info screen only hides the message panel and skips the base
        /// handling. Returning to this screen while visible shows the panel again before the base
        /// handling runs.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            if (from == ScreenState && to == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN) {
                messageController.ViewDidDisappear();
                return;
            }
            if (to == ScreenState && IsVisible) {
                messageController.ViewWillAppear();
            }
            base.ProcessStateChanging(from, to);
        }

        /// <summary>
        /// Leaving this screen for either right-level sub-screen always records a history entry.
        /// ValidateScreenState relies on this when it reverts twice from a sub-screen, and other
        /// transitions from this screen defer to the base rule.
        /// </summary>
        protected override bool NeedUpdateStateHistory(ScreensEnum from, ScreensEnum to) {
            if (from != ScreenState) {
                return true;
            }
            if(to == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN ||
                to == ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN) {
                    return true;
            }
            return base.NeedUpdateStateHistory(from, to);
        }

        /// <summary>
        /// Acts only when one of the three sharing screens is current and the loaded project is
        /// missing or lacks PROJECT_EDIT_SHARING. It reverts once from the main share screen, and
        /// twice from a sub-screen so that the share screen is also left.
        /// </summary>
        private void ValidateScreenState() {
            if((Singleton<FeaturesController>.Instance == null)){
                return;
            }
            var currentState = Singleton<FeaturesController>.Instance.CurrentState;
            switch (currentState) {
                case ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
                case ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN:
                case ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN:
                    var project = LoadedProject.Instance;
                    if(project != null && project.IsEnable(OP.PROJECT_EDIT_SHARING)) {
                        return;
                    }
                    Singleton<FeaturesController>.Instance.RevertState();
                    if (currentState == ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN || currentState == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN) {
                        Singleton<FeaturesController>.Instance.RevertState();
                    }
                    break;                
            }
        }

        private void RefreshModel() {
            RefreshManageRightsLevelAccessability();
            // With no license manager the selector receives null available rights.
            rigthLevelSelector.AvailableRights = ProjectTeamManager.LicenseManagerInstance == null ? null : ProjectTeamManager.LicenseManagerInstance.AssignableRights;
            RefreshUserList();
        }

        /// <summary>
        /// Users whose AccessRoleId has no entry in RightsMap are left out. A missing manager or
        /// map gives an empty list, but the owner is still passed on and may be null. canEditRights
        /// is false both for the signed-in account and for levels that are not assignable.
        /// </summary>
        private void RefreshUserList() {
            var rightsMap = ProjectTeamManager.LicenseManagerInstance == null ? null : ProjectTeamManager.LicenseManagerInstance.RightsMap;
            var users = ProjectTeamManager.Instance == null ? null : ProjectTeamManager.Instance.Team;
            var owner = ProjectTeamManager.Instance == null ? null : ProjectTeamManager.Instance.Owner;
            List<TeamUserWrapper> list = new List<TeamUserWrapper>();
            if (users != null && rightsMap != null) {
                foreach (var user in users) {
                    if (rightsMap.TryGetValue(user.AccessRoleId, out IRightLevelDescriptor rights)) {
                        TeamUserWrapper userRoles = new TeamUserWrapper { user = user, rights = rights };
                        userRoles.canEditRights = !AccountController.IsSelf(user.EMail) && rights.IsAssignable;
                        list.Add(userRoles);
                    }
                }
            }
            usersList.Refresh(owner,list);
        }

        private void HandleSelectedRightsChanged(IRightLevelDescriptor rights) {
            RefreshManageRightsLevelAccessability();                 
        }

        /// <summary>
        /// The button is enabled only when some level is selected and the project's license_role is
        /// team owner or managing editor. The selected level's own properties are not checked.
        /// </summary>
        private void RefreshManageRightsLevelAccessability() {
            bool selectedRightsAssignable = false;
            if (rigthLevelSelector.SelectedRights != null && LoadedProject.Instance != null) {
                var role = LoadedProject.Instance.Params.license_role;
                selectedRightsAssignable =  role == UserInfo.UserRole.UR_TEAM_OWNER || role == UserInfo.UserRole.UR_MANAGING_EDITOR;
            }
            manageRightsLevel.interactable = selectedRightsAssignable;
        }

        private void AddProcess(IAsyncProcess proc, Action<IAsyncProcess> callback = null) {
            runningProcceses.Add(new Process { process = proc, callback = callback });
        }

        /// <summary>
        /// While minimized, pending requests are not awaited: every callback runs at once, the
        /// queue is emptied and the busy flag is cleared. lastProcesses is not updated in that
        /// branch. For example, with 2 pending before minimizing, the restored frame compares 0
        /// with 2, which resets both flags.
        /// </summary>
        private void Update()    {
            if (IsMinimized) {
                if (runningProcceses.Count > 0) {
                    CallCallbackOnNotCompletedProcesses();
                    IsBackgroundTaskInProgress = false;
                    return;
                }
            } else {
                CheckForCompletedProcesses();
                if (lastProcesses != runningProcceses.Count) {
                    bool inprogress = runningProcceses.Count > 0;
                    IsBackgroundTaskInProgress = inprogress;
                    IsInteractable = !inprogress;
                }
                lastProcesses = runningProcceses.Count;
            }
        }
        /// <summary>
        /// Iterates backwards so that RemoveAt does not shift entries not yet visited. A callback
        /// that queues a new process appends it beyond the current index, so the new process is
        /// first checked on the next frame.
        /// </summary>
        private void CheckForCompletedProcesses() {
            for (int i = runningProcceses.Count - 1; i >= 0; --i) {
                Process proc = runningProcceses[i];
                if (proc.process.IsCompleted) {
                    if (proc.callback!=null) {
                        proc.callback(proc.process);
                    }
                    runningProcceses.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Callbacks receive processes that may still be running. The finish handlers check
        /// IsCompleted and do nothing in that case.
        /// </summary>
        private void CallCallbackOnNotCompletedProcesses() {
            for (int i = runningProcceses.Count - 1; i >= 0; --i) {
                Process proc = runningProcceses[i];
                if (proc.callback != null) {
                    proc.callback(proc.process);
                }
            }
            runningProcceses.Clear();
        }

        private void HandleUserRightsSelected(TeamUser user, IRightLevelDescriptor rights) {

            messageController.ClearView();
            // Relies on ProjectTeamManager.Instance being set, since it is dereferenced without a
            // check.
            var proc = ProjectTeamManager.Instance.Change(user, rights);
            AddProcess(proc, HandleUserRightsChangeFinished);
        }

        private void HandleManageRightLevels() {
            Singleton<ManageRightLevelScreen>.Instance.Show(rigthLevelSelector.SelectedRights);
        }

        /// <summary>
        /// Only a completed process with a non-Ok result shows a message, and that message replaces
        /// any others.
        /// </summary>
        private void HandleUserRightsChangeFinished(IAsyncProcess proc) {
            if (proc.IsCompleted) {
                if (proc.Result.res != Result.Ok) {
                    SetOneErrorMessage(NetworkHelper.ToMessage( proc.Result.res));
                }
            }
        }

        private void HandleUserInfoClick(TeamUserWrapper user) {
            messageController.ClearView();
            Singleton<UserRightLevelScreen>.Instance.Show(user);
        }

        private void HandleRemoveUserClick(TeamUser user) {
            messageController.ClearView();
            // As in HandleUserRightsSelected, the manager instance is dereferenced without a null
            // check.
            var proc = ProjectTeamManager.Instance.RemoveInvitee(user);
            AddProcess(proc, HandleRemoveUserFinished);
        }

        private void HandleRemoveUserFinished(IAsyncProcess proc) {
            if (proc.IsCompleted) {
                if (proc.Result.res != Result.Ok) {
                    SetOneErrorMessage(NetworkHelper.ToMessage(proc.Result.res));
                }
            }
        }

        /// <summary>
        /// Returns without sending a request when the invite list is null or empty, or when no
        /// level is selected. The level name is captured in the lambda, so the result message names
        /// the level chosen when the request was sent.
        /// </summary>
        private void InviteHandler() {
            messageController.ClearView();
            var invitees = inviteController.GetInvitees();
            if (invitees == null || invitees.Count == 0) {
                return;
            }
            var level = rigthLevelSelector.SelectedRights;
            if(level == null) {
                return;
            }
            Debug.Log("will be invited: "+level.Name + " " + level.Id + " " + ListUtil.FormString(invitees));
            var proc = ProjectTeamManager.Instance.Invite(invitees, level);
            AddProcess(proc, (IAsyncProcess req) => HandleInviteProcessFinished(req, level.Name));
        }

        /// <summary>
        /// Green-coloured info label placed in front of success messages.
        /// </summary>
        private string OkPrefix {
            get {
                return MessageController.ColoriseWithGreen(UserText.Info);
            }
        }
        /// <summary>
        /// Red-coloured warning label placed in front of failure messages.
        /// </summary>
        private string FailPrefix {
            get {
                return MessageController.ColoriseWithRed(UserText.Warning);
            }
        }

        /// <summary>
        /// Exits silently unless the process finished with a ProjectTeamRoleInviteResult. Otherwise
        /// it replaces the panel contents with messages built in a fixed order.
        /// </summary>
        private void HandleInviteProcessFinished(IAsyncProcess proc, string rights) {
            if (proc.IsCompleted == false) {
                return;
            }
            if (proc.ResultObject == null) {
                return;
            }
            var result = proc.ResultObject as ProjectTeamRoleInviteResult;

            if (result == null) {
                return;
            }
            List<MessageController.MessageData> messages = new List<MessageController.MessageData>();
            Result res = proc.Result.res;
            int code = (int)res;
            // A general message for the overall result is added only for codes from -38 to -35 or
            // equal to -28 or -27. Other codes add nothing at this point.
            if ((code >= -38 && code <= -35) || code == -28 || code == -27) {
                messages.Add(new MessageController.MessageData {
                    text = NetworkHelper.ToMessage(res)
                });
            }

            Debug.Log("team size " + result.slots_busy +"/"+ result.slots_total);


            // Each block below filters members by both category and per-member result. Each block
            // adds at most one message, and none when no member matches.
            if (result.members != null) {
                string m = string.Empty;
                foreach (ProjectTeamRoleInviteResult.Member mb in result.members) {
                    m += "\n" + mb.email +" "+ mb.category.ToString() +" "+ mb.result.ToString(); 
                }
                Debug.Log("members:  " + result.members.Count + " \n " + m);
                var manager = ProjectTeamManager.LicenseManagerInstance;

                {
                    var added = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Invited, Result.Ok, result.members);
                    if (added.Count > 0) {                        
                        string msg = OkPrefix + " ";
                        msg += FormUsersColoredString(added);
                        msg += " " + UserText.GetLocalizedString("TeamInviteInvited");
                        messages.Add(new MessageController.MessageData { text = msg });

                    }
                }

                {
                    var added = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Added, Result.Ok, result.members);
                    if(added.Count > 0) {
                        string msg = OkPrefix + " ";
                        msg += FormUsersColoredString(added);
                        msg += " " + UserText.GetLocalizedString("TeamInviteAdded");
                        // Added members also get the team slot usage, formatted from slots_busy
                        // and slots_total.
                        msg += " " + string.Format(UserText.GetLocalizedString("TeamInviteTeamSize"),result.slots_busy,result.slots_total);
                        messages.Add(new MessageController.MessageData { text = msg });

                    }
                }

                {
                    var added = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Guest, Result.Ok, result.members);
                    if (added.Count > 0) {
                        string msg = OkPrefix + " ";
                        msg += UserText.GetLocalizedString("TeamInviteGuest1");
                        msg += " " + FormUsersColoredString(added);
                        msg += " " + UserText.GetLocalizedString("TeamInviteGuest2");
                        messages.Add(new MessageController.MessageData { text = msg});
                    }
                }

                {
                    var changed = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Changed, Result.Ok, result.members);
                    if(changed.Count > 0) {
                        string user = FormUsersColoredString(changed);
                        string msg = OkPrefix + " ";
                        // The format arguments are the captured level name, the number of changed
                        // users and their coloured names.
                        msg += string.Format(UserText.TeamInviteRightsChangedForUsers,rights, changed.Count, user );
                        messages.Add(new MessageController.MessageData { text = msg });
                    }
                }

                {
                    // A company-team-change rejection gets a message only when the owner's display
                    // name is among the rejected names. The comparison uses FullNameOrEmail
                    // because GetUsersListByCategory returns display names; otherwise the list is
                    // only logged.
                    var changed = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Changed, ResultExt.RevisionControlProjectCompanyTeamChange, result.members);
                    if(changed.Count > 0) {
                        TeamUser owner = null;
                        if (ProjectTeamManager.Instance != null) {
                            owner = ProjectTeamManager.Instance.Owner;
                        }
                        if (owner != null && changed.Contains(owner.FullNameOrEmail())) {
                            string msg = FailPrefix +" ";
                            msg += string.Format(UserText.TeamInviteNoOwnerChange,owner.FullNameOrEmail());
                            messages.Add(new MessageController.MessageData {  text = msg});
                        } else {
                            Debug.LogError("strange error list: " + ListUtil.FormString(changed));
                        }
                    }
                }

                {
                    var exceeded = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Added, ResultExt.RevisionControlProjectTeamSpaceLimitFull, result.members);
                    if (exceeded.Count > 0) {
                        string user = FormUsersColoredString(exceeded);
                        string msg = FailPrefix + " ";
                        // The format arguments are the number of refused users and their coloured
                        // names, and the link text is appended after this.
                        msg += string.Format(UserText.InviteLicenseOverflow, exceeded.Count, user);

                        string manageLink = "<color=#FFFFFFFF>" +UserText.GetLocalizedString("TeamInviteLinkToManage") +"</color>";
                        // The link range is measured on msg before manageLink is appended, so it starts
                        // at the first character of the coloured link text and ends just past its
                        // closing tag. For example, if msg is 40 characters and manageLink is 30, the
                        // link covers 40 to 70.
                        var link = new UIHelper.Link(UIHelper.LinkTypeEnum.Web, msg.Length, (msg.Length + manageLink.Length), result.link);
                        msg += manageLink;
                        msg += ").";
                        messages.Add(new MessageController.MessageData {
                            text = msg, links = new List<UIHelper.Link> { link}
                        });
                    }
                }

                {
                    // Reports added members whose invite was denied, listing their coloured names
                    // in a single warning.
                    var denied = GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category.Added, ResultExt.UsersInviteDenied, result.members);
                    if(denied.Count > 0) {

                        string user = FormUsersColoredString(denied);
                        string msg = FailPrefix + " ";
                        msg += string.Format(UserText.InvitesDeniedByRights, user);
                        messages.Add(new MessageController.MessageData {
                            text = msg
                        });
                    }
                }
            }

            // The invite box is emptied after every processed result. Members refused because the
            // team is full are then re-added, so they can be retried without retyping.
            inviteController.RemoveAll();
            if (result.members != null) {
                var accidentalyDeleted = result.members.FindAll(m => m.result == ResultExt.RevisionControlProjectTeamSpaceLimitFull && m.category == ProjectTeamRoleInviteResult.Member.Category.Added).ConvertAll(m2 => m2.email);
                if (accidentalyDeleted.Count > 0) {
                    Debug.LogWarning("add invitee back: " + ListUtil.FormString(accidentalyDeleted));
                    inviteController.AddInvitee(accidentalyDeleted);
                }
            }
            // SetMessage clears the panel first, so an empty list leaves it blank.
            SetMessage(messages);
            
        }
      
        /// <summary>
        /// Joins the names with ListUtil.FormString and wraps the whole string in one white colour
        /// tag.
        /// </summary>
        private string FormUsersColoredString(List<string> list) {
            return "<color=#FFFFFFFF>" + ListUtil.FormString(list) + "</color>";
        }
        /// <summary>
        /// A member must match both the category and the result. Known emails map to
        /// FullNameOrEmail from UsersMap, unknown ones stay as the email, and order follows
        /// members. For example, an Added/Ok member whose email maps to a user named Ann yields
        /// "Ann". A null UsersMap yields plain emails.
        /// </summary>
        private List<string> GetUsersListByCategory(ProjectTeamRoleInviteResult.Member.Category category, Result result, List<ProjectTeamRoleInviteResult.Member> members) {
            Dictionary<string, TeamUser> usersMap = new Dictionary<string, TeamUser>();
            if (ProjectTeamManager.LicenseManagerInstance != null) {
                usersMap = ProjectTeamManager.LicenseManagerInstance.UsersMap;
            }

            List<string> ret = new List<string>();
            var membersByCategory = members.FindAll(m => m.category == category && m.result == result);
            if (usersMap != null) {
                TeamUser user = null;
                foreach (var member in membersByCategory) {
                    if (usersMap.TryGetValue(member.email, out user)) {
                        ret.Add(user.FullNameOrEmail());
                    } else {
                        ret.Add(member.email);
                    }
                }
            } else {
                ret = membersByCategory.ConvertAll(m => m.email);
            }
            return ret;
        }

        /// <summary>
        /// Clears the panel before setting the text, so only this message remains visible.
        /// </summary>
        private void SetOneErrorMessage(string str) {
            messageController.ClearView();
            messageController.Information = str;
        }

        /// <summary>
        /// Messages are added in list order, which is the order in which
        /// HandleInviteProcessFinished built them.
        /// </summary>
        private void SetMessage(IList<MessageController.MessageData> messages) {
            messageController.ClearView();
            foreach (var message in messages) {
                messageController.AddMessage(message);
            }
        }

        
    }
}
