/*
 * Screen tab that edits the loaded project's title and thumbnail, shows the owner's name and
 * email, and hosts a nested dialog for handing ownership to another user. Edits go into a
 * ProjectSettingsModel that is created when the tab appears or the loaded project changes, and
 * dropped when it disappears; the Model setter disposes the old model and moves the event
 * subscriptions. Every model change requests a refresh and clears the message line. Apply and
 * change-owner actions each produce an async process that goes to ApplyChangesProcess, while
 * warnings and errors arrive through ReceiveWarning and ReceiveError and are shown in the message
 * text. Loaded-project and connection events keep the model and the view in step.
 */
using amazon.lib;
using UnityEngine;
using UnityEngine.UI;
using aux;
using ui5;
using System;
using @async;
using ralveto;
using project.settings;
using static vim.Marker;
using UnityEngine.EventSystems;

/// <summary>
/// Handling of changes of project's properties 
/// </summary>
public sealed class ProjectSettingsTab : TabScreen
{

    [SerializeField]
    private InputField projectNameElement;

    [SerializeField]
    private Text ownerNameElement;

    [SerializeField]
    private Text ownerEmailElement;

    [SerializeField]
    private Area5 changeOwnerElement;

    [SerializeField]
    private ChangeOwnerController changeOwnerController;

    [SerializeField]
    private ProjectThumbnail thumbnailController;

    /// <summary>
    /// Single message line shared by warnings and errors; ClearTrace empties it when the tab
    /// appears and on every model change.
    /// </summary>
    [SerializeField]
    private Text messageEelement;

    [SerializeField]
    private Area5 applyElement;

    private ProjectSettingsModel _model;

    protected override void Refresh()
    {
        // Hidden tabs skip the whole redraw; the appear path requests a refresh afterwards.
        if (!IsVisible)
        {
            return;
        }

        base.Refresh();

        // Without a model the whole screen is made non-interactive, and the fields fall back to
        // empty strings.
        Screen.IsInteractable = Model != null;
        projectNameElement.text = Model != null ? Model.ProjectTitle : string.Empty;

        var ownerName = (ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.Owner != null)
            ? ProjectTeamManager.Instance.Owner.FullName : string.Empty;
        // The name label is disabled when there is no owner name, so an empty label takes no space
        // or look.
        ownerNameElement.enabled = !string.IsNullOrEmpty(ownerName);
        ownerNameElement.text = ownerName;

        var ownerEMail = (ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.Owner != null)
            ? ProjectTeamManager.Instance.Owner.EMail : string.Empty;
        ownerEmailElement.text = ownerEMail;

        // Changing the owner needs a live connection, a loaded project that is not local, and the
        // owner-only change-owner permission on that project.
        changeOwnerElement.interactable =
            Web.IsConnected == true && LoadedProject.Instance != null &&
            !LoadedProject.Instance.IsLocal &&
            LoadedProject.Instance.Params.Permissions.IsEnable(PermissionRole.OWNER_ONLY, OP.CHANGE_PROJ_OWNER);

        var bestThumbnailPath = Model != null ? Model.ThumbnailFilePath : string.Empty;
        // The thumbnail path is reassigned only when it differs; the same path gets a plain
        // Refresh instead.
        if (thumbnailController.ThumbnailFilePath == bestThumbnailPath)
        {
            thumbnailController.Refresh();
        }
        else
        {
            thumbnailController.ThumbnailFilePath = bestThumbnailPath;
        }

        // Apply is enabled only when the model reports changes.
        applyElement.interactable = Model != null && Model.IsChanged;

        if (Web.IsConnected != true)
        {
            // Losing the connection closes the change-owner dialog; the Refresh after it returns
            // early when the dialog is hidden.
            changeOwnerController.IsVisible = false;
        }
        changeOwnerController.Refresh();
    }

    public override void ViewWillAppear()
    {
        base.ViewWillAppear();

        ClearTrace();
        // The message line is cleared before the new model is set, and the Model setter requests a
        // refresh.
        Model = new ProjectSettingsModel(LoadedProject.Instance);
    }

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        FireReqestToRefresh();
    }

    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

		// Clears the thumbnail's state, so reopening the tab loads the image again.
		thumbnailController.ResetModel();

        changeOwnerController.IsVisible = false;
    }

    public override void ViewDidDisappear()
    {
        base.ViewDidDisappear();

        // Setting null disposes the current model and unsubscribes from it.
        Model = null;
    }

    public override void ResetModel()
    {
        base.ResetModel();

        changeOwnerController.ResetModel();

        if (Model != null)
        {
            Model.Reset();
        }
    }

    /// <summary>
    /// The static LoadedProject and Web events are subscribed here and removed in OnDestroy, so
    /// they stay bound for the tab's whole lifetime.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        LoadedProject.OnProjectWasChanged += HandleLoadedProjectWasChanged;
        LoadedProject.OnProjectPropertiesWereChanged += HandleLoadedProjectChanged;

        projectNameElement.onValueChanged.AddListener(HandleProjectTitleWasChanged);
        changeOwnerElement.onPointerClickWasOccurred += HandleChangeOwnerClick;
        applyElement.onPointerClickWasOccurred += HandlerOnApplyChangesClick;

        thumbnailController.Initialize();
        // Thumbnail path changes are written into the model, so a new picture counts as an edit;
        // they are dropped while no model exists.
        thumbnailController.OnThumbnailFilePathWasChanged += (to) =>
        {
			if (Model == null)
			{
				return;
			}

			Model.ThumbnailFilePath = to;
        };

        changeOwnerController.Initialize();
        // Cancel just hides the dialog; hiding it resets its selections.
        changeOwnerController.OnCancelClicked += () => changeOwnerController.IsVisible = false;
        changeOwnerController.OnProceedClicked += HandlerOnProccedChangeOwner;

        // Connection changes redraw the tab, which updates the change-owner button and may close
        // the dialog.
        Web.OnConnectionLost += Refresh;
        Web.OnConnectionEstablished += Refresh;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        LoadedProject.OnProjectWasChanged -= HandleLoadedProjectWasChanged;
        LoadedProject.OnProjectPropertiesWereChanged -= HandleLoadedProjectChanged;
        Web.OnConnectionLost -= Refresh;
        Web.OnConnectionEstablished -= Refresh;
    }

    private void HandleLoadedProjectWasChanged(Project from, Project to)
    {
        // The previous project is not needed; only the new one decides the model.
        HandleLoadedProjectChanged(to);
    }

    protected override void ReceiveWarning(string message, string title)
    {
        // The title is not shown; the message stays until ClearTrace runs on the next model change
        // or appear.
        messageEelement.text = message;
        FireReqestToRefresh();
    }

    protected override void ReceiveError(string message, string title)
    {
        messageEelement.text = message;
        FireReqestToRefresh();
    }

    private void ClearTrace()
    {
        this.messageEelement.text = string.Empty;
    }

    private void HandleProjectTitleWasChanged(string newTitle)
    {
        if (Model == null)
        {
            return;
        }

        // Typing goes straight into the model; the model's change event then drives a refresh and
        // clears the message.
        Model.ProjectTitle = newTitle;
    }

    private void HandleLoadedProjectChanged(Project project)
    {
        // A fresh model is built only while the tab is visible; otherwise the model is dropped,
        // and ViewWillAppear builds one on the next appear.
        if (project != null && IsVisible)
        {
            Model = new ProjectSettingsModel(project);
        }
        else
        {
			Model = null;
        }
    }

    private void HandleChangeOwnerClick(PointerEventData data)
    {
        if (Model == null)
        {
            return;
        }

        changeOwnerController.IsVisible = true;
    }

    private void HandlerOnApplyChangesClick(PointerEventData data)
    {
        if (Model == null)
        {
            return;
        }

        // A null process means the model had nothing to send, which is reported as an error
        // message instead.
        IAsyncProcess process = Model.ApplyChanges();

        if (process != null)
        {
            ApplyChangesProcess(process);
        }
        else
        {
            Trace.Error(UserText.GetLocalizedString("Nothing changed"));
        }
    }

    private void HandlerOnProccedChangeOwner(Project.TeamUser newOwner, IRightLevelDescriptor replacementRole)
    {
        // The dialog is hidden first, which clears its selected owner and role; the arguments were
        // already passed in, so they are unaffected.
        changeOwnerController.IsVisible = false;

        // Without the team manager or either choice nothing is sent and no message is shown.
        if (ProjectTeamManager.Instance == null || newOwner == null || replacementRole == null)
        {
            return;
        }

        var process = ProjectTeamManager.Instance.ChangeOwner(newOwner, replacementRole);

        if (process != null)
        {
            ApplyChangesProcess(process);
        }
        else
        {
            Trace.Error(UserText.GetLocalizedString("Nothing changed"));
        }
    }

    
    private ProjectSettingsModel Model
    {
        get
        {
            return _model;
        }

        set
        {
            // Re-assigning the same model does nothing, so it is not disposed by mistake.
            if (_model == value)
            {
                return;
            }

            if (_model != null)
            {
                // The old model is unsubscribed before it is disposed, so it can no longer trigger
                // refreshes of this tab.
                UnSubscribe(_model);
                _model.Dispose();
            }

            _model = value;   

            if (_model != null)
            {
                Subscribe(_model);
            }

            // A refresh is requested even when the new model is null, so the view falls back to
            // its empty state.
            FireReqestToRefresh();
        }
    }

    private void Subscribe(ProjectSettingsModel model)
    {
        model.OnModelWasChanged += FireReqestToRefresh;
        // Any model change also clears the message, so old errors do not stay next to new edits.
        model.OnModelWasChanged += ClearTrace;

        model.OnIsRequestInProgressWasChanged += FireOnIsRequestInProgressWasChanged;
    }

    private void UnSubscribe(ProjectSettingsModel model)
    {
        model.OnModelWasChanged -= FireReqestToRefresh;
        model.OnModelWasChanged -= ClearTrace;

        model.OnIsRequestInProgressWasChanged -= FireOnIsRequestInProgressWasChanged;
    }

    public bool IsRequestInProgress
    {
        get
        {
            // False whenever there is no model.
            return Model != null && Model.IsRequestInProgress;
        }
    }

    /// <summary>
    /// Re-raises the current model's in-progress change, so listeners do not need to follow model
    /// swaps.
    /// </summary>
    public event Action OnIsRequestInProgressWasChanged;
    private void FireOnIsRequestInProgressWasChanged()
    {
        if (OnIsRequestInProgressWasChanged != null)
        {
            OnIsRequestInProgressWasChanged();
        }
    }

    [Serializable]
    private sealed class ChangeOwnerController
    {
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private ZText subTitleElement;

        [SerializeField]
        private UsersComboBox ownerSelector;

        [SerializeField]
        private RoleCombobox roleSelector;

        [SerializeField]
        private MessageController messageController;

        [SerializeField]
        private Button proceedElement;

        [SerializeField]
        private Button cancelElement;

        public Action<Project.TeamUser, IRightLevelDescriptor> OnProceedClicked;
        public Action OnCancelClicked;

        /// <summary>
        /// New owner picked in ownerSelector; set through NewOwner so every change redraws the
        /// dialog.
        /// </summary>
        private Project.TeamUser _newOwner;

        /// <summary>
        /// Role that replaces the new owner's current role; set through ReplacementRole so every
        /// change redraws the dialog.
        /// </summary>
        private IRightLevelDescriptor _replacementRole;

        public void Refresh()
        {
            if (!IsVisible)
            {
                return;
            }

            subTitleElement.text = string.Format(UserText.GetLocalizedString("You are about to change the owner of the project '{0}'"),
                LoadedProject.Instance != null ? LoadedProject.Instance.Title : string.Empty);
            ownerSelector.Refresh();
            roleSelector.Refresh();
            // Proceed is clickable only when both a new owner and a replacement role are chosen.
            proceedElement.interactable = NewOwner != null && ReplacementRole != null;
            messageController.Refresh();
        }

        public void Initialize()
        {
            proceedElement.onClick.AddListener(ProceedHandler);
            cancelElement.onClick.AddListener(CancelHandler);

            // Selector events go through the property setters, which ignore repeated values and
            // redraw.
            ownerSelector.OnSelectedUserWasChanged += user => NewOwner = user;
            roleSelector.OnSelectedRoleWasChanged += descriptor => ReplacementRole = descriptor;
        }

        private void ViewWillAppear()
        {
            messageController.ViewWillAppear();

            Subscribe();

            if (ProjectTeamManager.Instance != null)
            {
                // Asks the team manager to reload users and rights; the OnWasChanged subscription
                // above calls RefreshModel when the license manager reports a change.
                ProjectTeamManager.Instance.requestUpdateUsersAndRights();
            }

            // Fills the selectors from data already held, so they are not empty while the update
            // is pending.
            RefreshModel();
        }

        private void ViewDidAppear()
        {
            Refresh();
        }

        private void ViewWillDisappear()
        {
            Unsubscribe();

            messageController.ClearView();
        }

        private void ViewDidDisappear()
        {
            // The selections are reset after the canvas is disabled, so a reopened dialog starts
            // with nothing chosen.
            ResetModel();
            messageController.ViewDidDisappear();
        }

        private void Subscribe()
        {
            if (ProjectTeamManager.LicenseManagerInstance == null)
            {
                return;
            }

            ProjectTeamManager.LicenseManagerInstance.OnWasChanged += RefreshModel;
        }

        private void Unsubscribe()
        {
            if (ProjectTeamManager.LicenseManagerInstance == null)
            {
                return;
            }

            ProjectTeamManager.LicenseManagerInstance.OnWasChanged -= RefreshModel;
        }

        public void ResetModel()
        {
            // Fields are cleared directly, so no Refresh runs for these two changes.
            _newOwner = null;
            _replacementRole = null;

            ownerSelector.ResetModel();
            roleSelector.ResetModel();
            messageController.ClearView();
        }

        private void RefreshModel()
        {
            // The current owner is left out of the candidates; a null Users list gives null, which
            // the selector receives as is.
            var availableUsers =
                ProjectTeamManager.LicenseManagerInstance != null && ProjectTeamManager.LicenseManagerInstance.Users != null
                ? ProjectTeamManager.LicenseManagerInstance.Users.FindAll(u => u != ProjectTeamManager.Instance.Owner) : null;
            ownerSelector.AvailableUsers = availableUsers;

            // Only assignable rights are offered as replacement roles.
            roleSelector.AvailableRoles = ProjectTeamManager.LicenseManagerInstance != null
                ? ProjectTeamManager.LicenseManagerInstance.AssignableRights : null;
        }

        public bool IsVisible
        {
            get
            {
                return canvas.enabled;
            }

            set
            {
                // Only real transitions run the lifecycle, so the subscription is added and
                // removed once per open and close.
                if (IsVisible == value)
                {
                    return;
                }

                // The Will step runs while the canvas still has its old state and the Did step
                // after the switch; ViewDidAppear's Refresh needs the canvas on, because Refresh
                // returns early when the dialog is hidden.
                if (value)
                {
                    ViewWillAppear();
                }
                else
                {
                    ViewWillDisappear();
                }

                canvas.enabled = value;

                if (IsVisible)
                {
                    ViewDidAppear();
                }
                else
                {
                    ViewDidDisappear();
                }
            }
        }

        private Project.TeamUser NewOwner
        {
            get
            {
                return _newOwner; 
            }

            set
            {
                if (_newOwner == value)
                {
                    return;
                }

                _newOwner = value;

                Refresh();
            }
        }

        public IRightLevelDescriptor ReplacementRole
        {
            get
            {
                return _replacementRole;
            }

            set
            {
                if (_replacementRole == value)
                {
                    return;
                }

                _replacementRole = value;

                Refresh();
            }
        }

        private void ProceedHandler()
        {
            // With no listener, Proceed does nothing; the current values are passed even if one is
            // null, and the tab's handler checks for that.
            if (OnProceedClicked == null)
            {
                return;
            }

            OnProceedClicked(NewOwner, ReplacementRole);
        }

        private void CancelHandler()
        {
            if (OnCancelClicked != null)
            {
                OnCancelClicked();
            }
        }
    }
}
