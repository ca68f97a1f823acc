/*
 * Drives a Unity screen that either creates a new project or uploads the currently open one,
 * letting the user choose a name, a destination (cloud, shared location or local), a license,
 * imported project settings and integrations. Model values live in private fields behind setters
 * that raise OnModelWasChanged, which only sets a repaint flag; Update then repaints at most once
 * per frame while the screen is visible. The create button either opens the shared-location
 * dialog, whose acceptance calls ProcessProject, or calls ProcessProject directly. ProcessProject
 * builds the request parameters and then either sends a create request or runs an upload
 * enumerator under the progress screen. Both paths report to one shared callback. Screen-state
 * transitions from FeaturesController show, minimize or reset the screen.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using application.logic;
using async;
using aux;
using input2;
using integration;
using licenses;
using DorviLin;
using services;
using settings.transfer;
using settings.transfer.import;
using System;
using System.Collections;
using System.Collections.Generic;
using ui.screens;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using vim;
using vim4;

namespace ui5 {
    public partial class NewProjectScreen : Screen5, IToggleConsumer {
        [Header ("Common")]
        [SerializeField] Button close;
        [SerializeField] RawImageAnimation indicator;
        [SerializeField] Button createProjectButton;
        [SerializeField] Text createProjectButtonTitle;
        [SerializeField] Text titleElement;
        /// <summary>
        /// Made non-interactable while a request is running or the shared-location dialog is open.
        /// The result callback in ProcessProject turns it back on.
        /// </summary>
        [SerializeField] CanvasGroup allBlocker;

        [Header ("New project")]
        [SerializeField] InputField projectNameElement;
        /// <summary>
        /// Item ids are the integer values of PublishToEnum, both when a click is read and when the
        /// selection is painted.
        /// </summary>
        [SerializeField] RadioGroup5 publishToGroup;
        /// <summary>
        /// Shown only when creating a new project, because an upload cannot target Local.
        /// </summary>
        [SerializeField] GameObject localRadioItem;

        [Header ("Cloud")]
        [SerializeField] CanvasGroup cloudUploadBlocker;
        [SerializeField] GameObject cloudUploadBlockerInfo;
        [SerializeField] CanvasGroup shareUploadBlocker;
        [SerializeField] GameObject shareUploadBlockerInfo;
        [SerializeField] GameObject shareRadioItem;
        [SerializeField] CanvasGroup licenseListBlocker;
        [SerializeField] LicensesController licensesController;

        [Header ("Shared settings")]
        [SerializeField] SharedLocationSettings sharedLocationSettings;

        [Header ("Project settings")]
        [SerializeField] CanvasGroup projectSettingsBlocker;
        [SerializeField] ImportSettingsController importProjectSettingsController;

        [Header ("Integrations")]
        [SerializeField] CanvasGroup integrationsBlocker;
        [SerializeField] ButtonToggle5 procoreElement;
        [SerializeField] ButtonToggle5 boxElement;
        [SerializeField] ButtonToggle5 a360Element;

        bool _isBackgroundTaskInProgress;
        /// <summary>
        /// Null means the screen creates a new project; non-null means it uploads this project.
        /// </summary>
        ralveto.Project _projectToUpload;
        /// <summary>
        /// Start fills this from PlayerPrefs; after that, every write goes through license
        /// validation.
        /// </summary>
        PublishToEnum _publishToSelectedByUser = PublishToEnum.None;
        WhatToUploadEnum _whatToUpload = WhatToUploadEnum.None;
        String _projectName = String.Empty;

        /// <summary>
        /// Stores the last chosen destination across sessions; the None value is never written.
        /// </summary>
        const String NewProjectScreenPublishToKey = "NewProjectScreenPublishToKey";
        const String NewProjectScreenWhatToUploadKey = "NewProjectScreenWhatToUpload";

        /// <summary>
        /// Bit flags that the integration buttons toggle with XOR.
        /// </summary>
        IntegrationFlags _integrations;
        List<TriggerData> hotkeys = new List<TriggerData> ();
        /// <summary>
        /// Collapses any number of model changes into a single Repaint on the next visible Update.
        /// </summary>
        bool doesNeedRepaint;

        #region data model
        /// <summary>
        /// Awake subscribes FireRepaintRequest, so every real change in a setter schedules one
        /// repaint.
        /// </summary>
        event Action OnModelWasChanged;
        void FireOnModelWasChanged () {
			if (OnModelWasChanged != null)
				OnModelWasChanged ();
		}
		/// <summary>
		/// Starts or stops the busy indicator only when the value actually flips.
		/// </summary>
		public bool IsBackgroundTaskInProgress {
			get => _isBackgroundTaskInProgress;
			set {
				if (_isBackgroundTaskInProgress == value)
					return;
				_isBackgroundTaskInProgress = value;
				if (_isBackgroundTaskInProgress)
					indicator.Play ();
				else
					indicator.Stop ();
			}
		}
		/// <summary>
		/// Assigning a project also copies its title into the name. A Local or None selection is
		/// moved to Cloud, because Local is not offered for uploads; the new value is still
		/// license-validated, so it may become SharedLocation or None.
		/// </summary>
		public ralveto.Project ProjectToUpload {
			get => _projectToUpload;
			set {
				if (_projectToUpload == value)
					return;
				_projectToUpload = value;
				_projectName = _projectToUpload != null ? _projectToUpload.Title : String.Empty;
				if ((PublishToSelectedByUser == PublishToEnum.Local || PublishToSelectedByUser == PublishToEnum.None) &&
					_projectToUpload != null)
					PublishToSelectedByUser = PublishToEnum.Cloud;
				FireOnModelWasChanged ();
			}
		}
		/// <summary>
		/// Fires the model-change event only if the normalized value differs from the old one, so a
		/// click that validation rejects causes no repaint.
		/// </summary>
		PublishToEnum PublishToSelectedByUser {
			get => PublishToSelectedByUserSilent;
			set {
				var oldValue = PublishToSelectedByUserSilent;
				PublishToSelectedByUserSilent = value;
				if (oldValue != PublishToSelectedByUser)
					FireOnModelWasChanged ();
			}
		}
		/// <summary>
		/// Normalizes through the license, stores the result and persists it without raising any
		/// event. The license-change handler in Start relies on this to revalidate quietly.
		/// </summary>
		PublishToEnum PublishToSelectedByUserSilent {
			get => _publishToSelectedByUser;
			set {
				var normalizedValue = ValidatePublishToByLicence (value);
				if (_publishToSelectedByUser == normalizedValue)
					return;
				_publishToSelectedByUser = normalizedValue;
				if (_publishToSelectedByUser != PublishToEnum.None)
					PlayerPrefs.SetInt (NewProjectScreenPublishToKey, (Int32)_publishToSelectedByUser);
			}
		}
		/// <summary>
		/// Rules are applied in order. None becomes Cloud. Local becomes Cloud while uploading.
		/// With no valid license model, the value is returned as is. Cloud becomes SharedLocation
		/// if the license forbids cloud. SharedLocation then becomes Local for a new project, or
		/// None for an upload, if shared is forbidden. Example: the license forbids both, and the
		/// user uploads with Cloud chosen; Cloud becomes SharedLocation, which becomes None.
		/// </summary>
		PublishToEnum ValidatePublishToByLicence (PublishToEnum value) {
			if (value == PublishToEnum.None)
				value = PublishToEnum.Cloud;
			if (value == PublishToEnum.Local && ProjectToUpload != null)
				value = PublishToEnum.Cloud;
			if (licensesController.Model == null || !licensesController.Model.IsValid)
				return value;
			if (licensesController.Model.CurrentLicense.disallowCloud && value == PublishToEnum.Cloud)
				value = PublishToEnum.SharedLocation;
			// The else belongs to the inner if, so the result depends on whether a project is
			// being uploaded.
			if (licensesController.Model.CurrentLicense.disallowShared && value == PublishToEnum.SharedLocation)
				if (ProjectToUpload == null)
					return PublishToEnum.Local;
				else
					return PublishToEnum.None;
			return value;
		}
		/// <summary>
		/// This is the effective destination. Being offline or lacking a valid license forces
		/// Local, and Local during an upload becomes None. Example: uploading while offline gives
		/// None, which blocks the cloud settings and disables the create button.
		/// </summary>
		PublishToEnum PublishTo {
			get {
				var publishTo = Web.IsConnected == true && licensesController.Model != null && licensesController.Model.IsValid ?
					PublishToSelectedByUser : PublishToEnum.Local;
				return ProjectToUpload != null && publishTo == PublishToEnum.Local ? PublishToEnum.None : publishTo;
			}
		}
		WhatToUploadEnum WhatToUpload {
			get => _whatToUpload;
			set {
				if (_whatToUpload == value)
					return;
				_whatToUpload = value;
				PlayerPrefs.SetInt (NewProjectScreenWhatToUploadKey, (Int32)_whatToUpload);
				FireOnModelWasChanged ();
			}
		}
		/// <summary>
		/// SharedLocation counts as not blocked here, so it is sent as a cloud project and keeps
		/// the license, settings and integration groups enabled.
		/// </summary>
		bool IsCloudSettingsBlocked => (PublishTo == PublishToEnum.Local || PublishTo == PublishToEnum.None);
        String ProjectName {
            get => _projectName;
            set {
                if (_projectName == value)
                    return;
                // Null input is stored as an empty string so that later checks only need to handle
                // empty.
                _projectName = value == null ? String.Empty : value;
                FireOnModelWasChanged ();
            }
        }
		IntegrationFlags Integrations {
			get => _integrations;
			set {
				if (_integrations == value)
					return;
				_integrations = value;
				FireOnModelWasChanged ();
			}
		}
        #endregion
        
        /// <summary>
        /// Captures the integrations, options and rights now, so any UI edits made during a long
        /// upload do not reach the post-processing step.
        /// </summary>
        void ProcessProject () {
            var integrations = Integrations;
            var options = importProjectSettingsController.Options;
            var rights = importProjectSettingsController.OptionsRights;
            // One callback serves both paths. It always unblocks the UI first. On OK it prepares
            // the project and queues a PostProcess, disposing that PostProcess if the progress
            // screen does not accept it.
            Action<ResultInfo, ralveto.Project, Boolean> answer = (info, project, isNewProject) => {
                IsBackgroundTaskInProgress = false;
                allBlocker.interactable = true;
                if (info.res == Result.OK) {
                    ProjectOpener.Instance.PrepareProjectToUse (project, !isNewProject);
                    var postProcess = new PostProcess (project, integrations, options, rights);
                    if (!ProgressScreenController.Instance.QueueProcess (postProcess))
                        postProcess.Dispose ();
                    return;
                }
                // The upload path closed the open project before starting, so after a failed
                // upload the loaded project is reopened in Markers2.
                if (!isNewProject) {
                    LoadedProject.Instance.UpdateViewerBranchChanges ();
                    Singleton<Markers2>.Instance.OpenProject (LoadedProject.Instance);
                }
                // Known failure codes get mapped messages. Only the PLAY4 codes pass the extra
                // info text along.
                if (info.res == Result.ERR_REFERENCE_PROJECT_BROKEN_SETTINGS) {
                    Trace.Error (NetworkHelper.ToMessage (info.res));
                    return;
                }
                if (info.res == Result.ERR_PROCESSING || info.res == Result.ERR_S3_UPLOAD || info.res == Result.ERR_S3_UPLOAD_IS_CORRUPTED ||
                    info.res == Result.ERR_PROCESSING_DROPPET_OLD_TASK || info.res == Result.ERR_PROCESSING_CONFLICT) {
                    Trace.Error (NetworkHelper.ToMessage (info.res));
                    return;
                }
                if (info.res == Result.NETWORK_CONNECTION_FAILED) {
                    Trace.Error (NetworkHelper.ToMessage (info.res));
                    return;
                }
                if (info.res == Result.PLAY4_REQUEST_ERROR) {
                    Trace.Error (NetworkHelper.ToMessage (info.res, info.info));
                    return;
                }
                if (info.res == Result.PLAY4_DATA_ERROR) {
                    Trace.Error (NetworkHelper.ToMessage (info.res, info.info));
                    return;
                }
                // Fallback for every other code: it logs the code and shows either the server's
                // info text or a generic failure message.
                Debug.LogWarning ($"ProcessProject: {info.res} isNewProject: {isNewProject}");
                Trace.Error (String.IsNullOrEmpty (info.info) ? UserText.CantCreateNewProject : $"{UserText.Error} {info.info}");
            };
            IsBackgroundTaskInProgress = true;
            allBlocker.interactable = false;
            // True for both Cloud and SharedLocation; false for Local and None.
            var is_cloud = !IsCloudSettingsBlocked;
            var projectParams = new CreateProjectParams {
                name = ProjectName,
                is_cloud = is_cloud,
                is_full_scene = is_cloud ? WhatToUpload == WhatToUploadEnum.FullScene : true,
                license = licensesController.Model.CurrentLicense,
                shared_location_path = PublishTo == PublishToEnum.SharedLocation ? sharedLocationSettings.SharedLocationPath : String.Empty,
            };
            RevisionControl.MarkesrApi_FlushCache ();
            // New-project path: records statistics and sends the create request with isNewProject
            // set to true, then returns without showing the progress screen.
            if (ProjectToUpload == null) {
				var stats_values = new Dictionary<string, string> {
					{"project_type", projectParams.is_cloud ? !String.IsNullOrEmpty (projectParams.shared_location_path) ? "shared_location" : "cloud" : "local" },
					{"scene_type", projectParams.is_full_scene ? "full" : "view_only" },
				};
				Statistics.AddStat (StatActionType.StatActionTypeMenuProjectCreateNew, stats_values);
				amazon.lib.RevisionControl.Prj4_RequestCreateProject (projectParams, (info, prj) => answer (info, prj, true), true);
                return;
            }
			{
				var stats_values = new Dictionary<string, string> {
					{"project_type", projectParams.is_cloud ? !String.IsNullOrEmpty (projectParams.shared_location_path) ? "shared_location" : "cloud" : "local" },
					{"scene_type", projectParams.is_full_scene ? "full" : "view_only" },
				};
				Statistics.AddStat (StatActionType.StatActionTypeMenuProjectCreateForCloud, stats_values);
			}
			// The currently open project is closed and its document cache handled before the
			// upload begins.
			vim.Marker.api.CloseProject ();
            LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject ();
            // Progress values arrive through the update event hooked in UploadProjectImpl.
            // Cancellation happens through CancelRequest in the error handler.
            var progressAsync = new ProgressAsync (_ => { }, false);
            // UploadProjectImpl is an iterator, so the upload request is only sent once
            // ProgressScreen.Run first advances it.
            var bg = UploadProjectImpl (projectParams, progressAsync, (info, prj) => answer (info, prj, false));
            Action <UserDecisionEnum> errorHandler = NewProjectScreenErrorHandler;
            Action<IEnumerableProcess> processCallback = ProcessTerminated;
            // On an error decision, this cancels the upload and returns the feature state to this
            // screen.
            void NewProjectScreenErrorHandler (UserDecisionEnum result) {
                progressAsync.CancelRequest ();
                FeaturesController.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
            }
            // Only a process that reports Terminated triggers the cancel path; a null process is
            // ignored.
            void ProcessTerminated (IEnumerableProcess process) {
                if (process != null && process.ExecutionState == ExecutionStateEnum.Terminated)
                    NewProjectScreenErrorHandler (UserDecisionEnum.Terminate);
            }
            ProgressScreen.OperationName = String.Format (
				String.IsNullOrEmpty (projectParams.shared_location_path) ? UserText.UploadProjectOnTheCloud : UserText.UploadProjectOnTheSharedLocation,
				ProjectName);
            ProgressScreen.Information = String.Format(UserText.progressBarPrepare, "");
			
            ProgressScreen.Run (bg, errorHandler, processCallback, true);
        }

		/// <summary>
		/// Sends the upload request and then yields the latest progress value on each step until
		/// the answer arrives, keeping ProjectOpener's progress updated as it goes.
		/// </summary>
		IEnumerable<float> UploadProjectImpl (CreateProjectParams projectParams, ProgressAsync progressAsync, Action<ResultInfo, ralveto.Project> answer) {
			var localProgressValue = 0f;
			// The update handler only records the value; the loop below reports it to the progress
			// screen on its next step.
			progressAsync.update += context => localProgressValue = context.Get ();
			var localProgressAsyncContextIsCompleted = false;
			Action<ResultInfo, ralveto.Project> localAnswer = (info, project) => {
				// The flag is set before the answer is forwarded, so the wait loop exits on its
				// next step.
				localProgressAsyncContextIsCompleted = true;
				answer (info, project);
			};
            ViewerMaster.instance.RequestUploadProject (projectParams, ProjectToUpload, localAnswer, progressAsync, true);
			ProgressScreen.Information = UserText.OperationUploading;
			while (!localProgressAsyncContextIsCompleted) {
				ProjectOpener.Instance.UpdateProgress ();
				yield return localProgressValue;
			}
			var time = Time.realtimeSinceStartup;
			while (Time.realtimeSinceStartup - time > 5.0f)
				yield return 0.75f;
		}
        #region unity methods
        /// <summary>
        /// Wires UI events to the model setters, so every change goes through validation and
        /// repaint scheduling.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            // Closing only reverts the state when this screen is the current one.
            close.onClick.AddListener (() => {
                if (FeaturesController.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN)
                    FeaturesController.Instance.RevertState ();
            });
            createProjectButton.onClick.AddListener(HandleCreateProject);
            // Second step of the shared-location flow: accepting a path in the dialog runs the
            // same ProcessProject as the direct path.
            sharedLocationSettings.OnSharedLocationPathAccepted += ProcessProject;
            sharedLocationSettings.OnVisibleWasChanged += visible => {
                allBlocker.interactable = !visible;
            };
            // The setter normalizes the id, so a clicked item the license forbids snaps back to an
            // allowed one on the next repaint.
            publishToGroup.OnItemWasClicked += id => {
                PublishToSelectedByUser = (PublishToEnum)id;
            };
            projectNameElement.onValueChanged.AddListener(HandleProjectNameWasChanged);
            projectNameElement.onEndEdit.AddListener(HandleProjectNameEditingWasEnded);
            procoreElement.clickCallback += ()=> {
               Integrations = Integrations ^ IntegrationFlags.Procore;
			};
            boxElement.clickCallback += () => {
               Integrations = Integrations ^ IntegrationFlags.Box;
            };
            a360Element.clickCallback += () => {
               Integrations = Integrations ^ IntegrationFlags.Forge;
            };
            OnModelWasChanged += FireRepaintRequest;
        }

        /// <summary>
        /// Reads the saved destination straight into the field (default Cloud), bypassing
        /// validation, because the license model is not initialized yet. The license controller is
        /// initialized before the import controller that takes it and before its model events are
        /// subscribed.
        /// </summary>
        protected override void Start () {
            base.Start ();
			_publishToSelectedByUser = (PublishToEnum)PlayerPrefs.GetInt (NewProjectScreenPublishToKey, (Int32)PublishToEnum.Cloud);
			_whatToUpload = WhatToUploadEnum.FullScene;
            Web.OnConnectionChanged += _ => FireRepaintRequest ();
			licensesController.Initialize ();
			importProjectSettingsController.Initialize (licensesController);
			importProjectSettingsController.OnWasChanged += FireRepaintRequest;
			licensesController.Model.OnRequestWasSend += RepaintLicenseGroup;
			licensesController.Model.OnModelWasChanges += () => {
                // Reassigning the stored value reruns license validation when the license model
                // changes; for example, a new license that forbids cloud moves Cloud to
                // SharedLocation. Because the silent setter raises no event, the repaint is
                // requested explicitly.
                PublishToSelectedByUserSilent = PublishToSelectedByUserSilent;
                FireRepaintRequest();
            };
			IsMinimized = true;
			InitializeHotkeys ();
		}

        /// <summary>
        /// Skips all work while hidden; otherwise performs one pending repaint and ticks both child
        /// controllers every frame.
        /// </summary>
        void Update () {
			if (!IsVisible)
				return;
			if (doesNeedRepaint) {
				Repaint ();
				doesNeedRepaint = false;
			}
			licensesController.Tick ();
			importProjectSettingsController.Tick ();
		}

        /// <summary>
        /// Asks for a license refresh only when a user is logged in and the current license model
        /// is invalid.
        /// </summary>
        void UpdateUserTeam () {
            if (UserInfo.CurrentUser == null)
                return;
            if (!licensesController.Model.IsValid)
                 licensesController.Model.FierRequestToUpdate();
        }

		/// <summary>
		/// The name and integrations are set directly without firing the event, while clearing
		/// ProjectToUpload may fire it when a project was set.
		/// </summary>
		void ResetModel () {
            _projectName = String.Empty;
            ProjectToUpload = null;
			licensesController.ResetModel ();
			importProjectSettingsController.ResetModel ();
            _integrations = IntegrationFlags.None;
		}

        /// <summary>
        /// While visible, error and warning traces are routed to the shared-location dialog.
        /// ViewWillDisappear removes these same handlers.
        /// </summary>
        protected override void ViewWillAppear() {
			base.ViewWillAppear();
			Trace.ErrorReceiver += ReceiveMessage;
			Trace.WarningReceiver += ReceiveMessage;
			Trace.DecisionReceiver += ReceiveDecision;
            UpdateUserTeam();
            FireRepaintRequest();
        }

		protected override void ViewDidAppear() {
			base.ViewDidAppear();
			SetFocus();
		}

		protected override void ViewWillDisappear() {
			base.ViewWillDisappear();
			Trace.ErrorReceiver -= ReceiveMessage;
			Trace.WarningReceiver -= ReceiveMessage;
            Trace.DecisionReceiver -= ReceiveDecision;
		}

		protected override void ViewDidDisappear () {
			base.ViewDidDisappear ();
		}

        /// <summary>
        /// Hides the shared-location dialog and resets the views of both child controllers.
        /// </summary>
        protected override void ResetView() {
			base.ResetView();
			sharedLocationSettings.IsVisible = false;
			licensesController.ResetView ();
			importProjectSettingsController.ResetModel ();
			importProjectSettingsController.ResetView ();
		}
        #endregion
        #region view
        /// <summary>
        /// Copies the model into the widgets. The radio group shows the effective PublishTo, not
        /// the raw user choice.
        /// </summary>
        void RepaintLayout() {
            titleElement.text = _projectToUpload == null ?
                         UserText.CreateProjectWindowTitle : UserText.UploadToCloudWindowTitle;
            projectNameElement.text = ProjectName;
            publishToGroup.SelectedItemId = (UInt64)PublishTo;
            localRadioItem.SetActive (ProjectToUpload == null);
            // The shared-location option is shown only on the Windows player and editor.
            shareRadioItem.SetActive (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor);
            var currentLicense = licensesController.Model.CurrentLicense;
            var isConnected = Web.IsConnected == true;
            var isCloudAllowed = licensesController.Model.IsValid && !licensesController.Model.CurrentLicense.disallowCloud;
            var isSharedAllowed = licensesController.Model.IsValid && !licensesController.Model.CurrentLicense.disallowShared;
			cloudUploadBlocker.interactable = isConnected && isCloudAllowed;
            var isRestricted = licensesController.Model.IsValid && licensesController.Model.CurrentLicense.disallowCloud;
            // Shared restriction info appears only when cloud is not restricted, so at most one of
            // the two info elements is shown.
            var isSharedRestricted = !isRestricted && licensesController.Model.IsValid && licensesController.Model.CurrentLicense.disallowShared;
			cloudUploadBlockerInfo.SetActive (isRestricted);
			shareUploadBlockerInfo.SetActive (isSharedRestricted);
            // The shared blocker is updated only while its radio item is active in the hierarchy.
            if (shareRadioItem.activeInHierarchy)
			    shareUploadBlocker.interactable = isConnected && isSharedAllowed;
			RepaintLicenseGroup ();
			RepaintProjectSettingsGroup ();
			integrationsBlocker.interactable = !IsCloudSettingsBlocked;
			// Toggles are drawn off while cloud settings are blocked, but the stored flags are
			// kept.
			procoreElement.SetState (Integrations.HasFlag (IntegrationFlags.Procore) && !(IsCloudSettingsBlocked));
			boxElement.SetState (Integrations.HasFlag (IntegrationFlags.Box) && !(IsCloudSettingsBlocked));
			a360Element.SetState (Integrations.HasFlag (IntegrationFlags.Forge) && !(IsCloudSettingsBlocked));
			createProjectButtonTitle.text = ProjectToUpload == null ? UserText.CreateTitle : UserText.UploadOnTheCloudTitle;
			// Enabled only with a non-empty name and two further conditions. First, either this is
			// a local new project, or the license is valid and a destination exists. Second,
			// either this is a local new project, or no settings are being imported, or a source
			// project has been chosen. Example: an upload while offline gives PublishTo None, so
			// the button stays disabled.
			createProjectButton.interactable = !String.IsNullOrEmpty (ProjectName) && (IsCloudSettingsBlocked && ProjectToUpload == null || 
				licensesController.Model.IsValid && PublishTo != PublishToEnum.None) &&
				(IsCloudSettingsBlocked && ProjectToUpload == null || (importProjectSettingsController.DoesImportProjectSettings ? importProjectSettingsController.Options.sourceProject != null : true));
		}
		void RepaintLicenseGroup () {
			licenseListBlocker.interactable = !IsCloudSettingsBlocked && licensesController.Model.IsValid &&
			Web.IsConnected == true;
			licensesController.FireRepaintRequest ();
		}
		void RepaintProjectSettingsGroup () {
			projectSettingsBlocker.interactable = !IsCloudSettingsBlocked && Web.IsConnected == true;
			importProjectSettingsController.FireRepaintRequest ();
		}
		void FireRepaintRequest () {
			doesNeedRepaint = true;
		}
		/// <summary>
		/// While the shared-location dialog is open, only the dialog and the license view are
		/// refreshed, and the main layout waits.
		/// </summary>
		void Repaint () {
			if (sharedLocationSettings.IsVisible) {
				sharedLocationSettings.Refresh ();
				licensesController.ResetView ();
				return;
			}
			RepaintLayout ();
		}
		void SetFocus () {
			projectNameElement.ActivateInputField ();
		}

		/// <summary>
		/// Each keystroke goes through the ProjectName setter and schedules a repaint, which writes
		/// the value back to the input field.
		/// </summary>
		void HandleProjectNameWasChanged (String value) =>
			ProjectName = value;
		void HandleProjectNameEditingWasEnded (String value) =>
			projectNameElement.DeactivateInputField ();

		/// <summary>
		/// A shared-location target first needs a path from the dialog, whose acceptance then calls
		/// ProcessProject.
		/// </summary>
		void HandleCreateProject () {
			if (PublishTo == PublishToEnum.SharedLocation) {
				ShowSharedLocationSettings ();
				return;
			}
			ProcessProject ();
		}
		void ShowSharedLocationSettings () {
			sharedLocationSettings.Message = String.Empty;
			sharedLocationSettings.IsVisible = true;
			FireRepaintRequest ();
		}
		/// <summary>
		/// Messages are shown only inside an open shared-location dialog; otherwise this handler
		/// drops them.
		/// </summary>
		void ReceiveMessage (String message, String title) {
			if (sharedLocationSettings.IsVisible)
				sharedLocationSettings.Message = message;
		}
		void ReceiveDecision(UserDecisionEnum decision) {
			Debug.LogError ("receive decision is not supported");
		}
		#endregion
        #region screen logic
        /// <summary>
        /// Message and modal boxes leave the screen untouched. Opening this screen requires
        /// authorization, and enterprise users whose account is pending are sent to the profile
        /// screen instead. Moving to the progress or modal screen starts the coroutine from
        /// MinimizeWithDelay(0.3f). Any other target minimizes the screen and resets the model.
        /// </summary>
        protected override void ProcessStateChanging (ScreensEnum from, ScreensEnum to) {
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;
			if (to == ScreensEnum.NEW_PROJECT_SCREEN) {
				// Returning from the progress or modal screen opens without animation.
				AnimationType = from == ScreensEnum.PROGRESS_SCREEN ||
                from == ScreensEnum.MODAL_SCREEN ?
								AnimationEnum.None : InitialAnimationType;
                if (Singleton<RevisionControl>.Instance.NeedAuthorization) {
					// After login, this either shows the screen directly, or switches back to this
					// screen if the user has since moved elsewhere.
					Action returnHereIfTheUserIsLoggedIn = () => {
						if (FeaturesController.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN) {
							StopAllCoroutines ();
							IsMinimized = false;
						}
						else
							FeaturesController.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
					};
					LoginScreen.Instance.CallAgainIfAuthorized (returnHereIfTheUserIsLoggedIn);
					// On enterprise Windows builds, stored SSO credentials, if available, are used
					// to log in immediately.
					if (HostApp.IsEnterprise &&
						(Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) &&
						SSO.Auth (out String login, out String password))
						LoginScreen.Instance.Login (login, password);
				} else {
					if (HostApp.IsEnterprise && UserInfo.CurrentUser.pending) {
						Singleton<ProfileScreen>.Instance.Minimized = false;
						return;
					}
                    // Stops a pending delayed-minimize coroutine before the screen is shown.
                    StopAllCoroutines ();
                    IsMinimized = false;
                }
			} else if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN) {
				var showNewProjectWithDelay = MinimizeWithDelay (0.3f);
				StartCoroutine (showNewProjectWithDelay);
			} else {
				IsMinimized = true;
				ResetModel ();
			}
		}
		#endregion
		#region input
		/// <summary>
		/// Input stays active while the shared-location dialog is open, even if the screen itself
		/// is not visible.
		/// </summary>
		public bool IsActive => IsVisible || sharedLocationSettings.IsVisible;
		/// <summary>
		/// After the hotkeys run, all remaining input data is marked consumed.
		/// </summary>
		public void Consume (IReusableData inputData) {
			Strategy.Consume (inputData, hotkeys);
			inputData.ConsumeAllData ();
		}
		public void Fill (Input2Log log) {
			log.Add (this.FullName ());
			TriggerData.Fill (log, hotkeys, true);
		}
		/// <summary>
		/// The child controllers' hotkeys are added first, then Escape for close and Return for
		/// create, and the screen then registers itself with Input2. Start calls this once; calling
		/// it again would add duplicate entries.
		/// </summary>
		void InitializeHotkeys () {
			hotkeys.AddRange (importProjectSettingsController.Hotkeys);
			hotkeys.AddRange (sharedLocationSettings.Hotkeys);
			hotkeys.Add (TriggerData.Generate (close, new HotKeyConfig (KeyCode.Escape,
			HotkeyOptions.FullMatch_Blocker_NotLetter)));
			hotkeys.Add (TriggerData.Generate (createProjectButton, new HotKeyConfig (KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
			Input2.Instance.RegisterMainLogic(this);
		}
		#endregion
	}
}
