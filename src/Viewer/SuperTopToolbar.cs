/*
 * Runs the viewer's top toolbar: its mode toggles, sync, share, preferences, help, about and
 * notification badge, plus the hotkeys bound to them. Whether it shows comes from IsVisible, which
 * combines a set of indexed force-hide flags, two separate force-hide fields and a list of screens
 * that hide it. Refresh recomputes button states and is wired in Start to many project, marker,
 * issue-tracker and screen-change events. Every frame, Update sends the user to login or to the
 * projects gallery while no project is loaded. A connected Connection with a message provider
 * swaps the buttons for a text line.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using iGUI;
using vim4;

using vim;

using amazon.lib;

using application.logic;
using ui.common;
using ui.popups;
using ui.screens;
using ui5;
using ralveto;
using aux;
using embedded_viewer;
using zenrovex;
using Application = UnityEngine.Application;

using input2;

[RequireComponent(typeof(iGUIElement))]
public class SuperTopToolbar : MonoBehaviour, IToggleConsumer, IConsumer
{
	/// <summary>
	/// When the current connection has a message provider, Refresh shows that text and hides the
	/// default buttons.
	/// </summary>
	public class Connection
	{
		public Func<string> CustomMessageProvider { get; }

		public Connection(Func<string> customMessageProvider = null)
		{
			CustomMessageProvider = customMessageProvider;
		}
	}

	public const int height = 33;
	
	[SerializeField] private iGUIContainer defaultModeContainer;
	[SerializeField] private Element textModeElement;
	[SerializeField] private Area about;
	[SerializeField] private ProjectMenuController projectMenuController;
	[SerializeField] private EditProjectMenuController editProjectMenuController;
	[SerializeField] private ToggleButton shareProjectElement;
	[SerializeField] private MultistateButton syncButton;
	[SerializeField] private ToggleButton mode2d;
	[SerializeField] private ToggleButton mode3d;
	[SerializeField] private ToggleButton modeIssueTracker;
	[SerializeField] private Element notification;

	[SerializeField] private ToggleButton modeDocs;

	[SerializeField] private ToggleButton preferences;
	
	[SerializeField] private Area helpElement;
	
	[SerializeField] public List<iGUIElement> gestureBlockers;

	/// <summary>
	/// Raised at the end of every RefreshVisibility pass that gets past its early return, whether
	/// or not visibility actually changed.
	/// </summary>
	public event Action OnVisibilityCouldOfChanged;

	public static SuperTopToolbar Instance => Singleton<SuperTopToolbar>.Instance;
	
	public iGUIElement container { get; private set; }

	public enum ForceHideReasons
	{
		SETTINGS_CONFIRMATION,
		FULLSCREEN,
		SHEET_SUB_MODE,
		SHEET_SET_3D_POS,
		RULER_PROGRESS,
		COUNT
	};

	/// <summary>
	/// One slot for each ForceHideReasons value below COUNT. IsVisible treats its Value as a hide
	/// request. Start subscribes RefreshVisibility to its changes.
	/// </summary>
	public FlagsAnyTrue forceHideFlags;

	/// <summary>
	/// These write-only setters each map onto their own slot in forceHideFlags.
	/// </summary>
	public bool forceHideOnSettingsConfirmation
	{
		set => forceHideFlags.Set((int)ForceHideReasons.SETTINGS_CONFIRMATION, value);
	}

	public bool forceHideOnFullScreen
	{
		set => forceHideFlags.Set((int)ForceHideReasons.FULLSCREEN, value);
	}

	public bool forceHideOnSheetSubMode
	{
		set => forceHideFlags.Set((int)ForceHideReasons.SHEET_SUB_MODE, value);
	}

	public bool forceHideOnPositionSheetIn3D
	{
		set => forceHideFlags.Set((int)ForceHideReasons.SHEET_SET_3D_POS, value);
	}

	public bool forceHideOnRulerProgress
	{
		set => forceHideFlags.Set((int)ForceHideReasons.RULER_PROGRESS, value);
	}

	private bool _forceHideOnScreenShot;
	/// <summary>
	/// Unlike the flag-based reasons, setting this disables the container directly. While it is
	/// set, RefreshVisibility returns early, so it overrides everything else. Clearing it refreshes
	/// only if the toolbar should then be visible.
	/// </summary>
	public bool forceHideOnScreenShot
	{
		get => _forceHideOnScreenShot;
		set
		{
			if (_forceHideOnScreenShot == value) return;
			_forceHideOnScreenShot = value;
			if (_forceHideOnScreenShot)
			{
				container.enabled = false;
				return;
			}
			if (IsVisible)
			{
				RefreshVisibility();
			}
		}
	}

	private bool _forceHideOnNewIssue;
	/// <summary>
	/// Same override as the screenshot flag, but clearing it always runs RefreshVisibility.
	/// </summary>
	public bool forceHideOnNewIssue
	{
		get => _forceHideOnNewIssue;
		set
		{
			if (_forceHideOnNewIssue == value) return;
			_forceHideOnNewIssue = value;
			if (_forceHideOnNewIssue)
			{
				container.enabled = false;
				return;
			}
			RefreshVisibility();
		}
	}

	private void Awake()
	{
		container = GetComponent<iGUIElement>();

		// Enabling the toolbar turns the splash screen off.
		container.enableCallback += element =>
		{
			SplashScreenController.Instance.State = SplashScreenController.StateEnum.Off;
		};


		// The flags are sized by COUNT, so every reason index fits. Each reason then starts
		// cleared.
		forceHideFlags = new FlagsAnyTrue((int)ForceHideReasons.COUNT);
		forceHideFlags.Set((int)ForceHideReasons.FULLSCREEN, false, false);
		forceHideFlags.Set((int)ForceHideReasons.SHEET_SUB_MODE, false, false);
		forceHideFlags.Set((int)ForceHideReasons.SHEET_SET_3D_POS, false, false);
		forceHideFlags.Set((int)ForceHideReasons.RULER_PROGRESS, false, false);
		forceHideFlags.Set((int)ForceHideReasons.SETTINGS_CONFIRMATION, false, false);
		
		InitHotkeys();
	}
	#region input2

	List<TriggerData> triggers;

	/// <summary>
	/// Hotkeys are live only while the toolbar is visible and shows its default buttons, not the
	/// text line of a connection.
	/// </summary>
	bool IToggleConsumer.IsActive => IsVisible && defaultModeContainer.enabled;

	void IConsumer.Consume(IReusableData inputData) => Strategy.Consume(inputData, triggers);
	void IConsumer.Fill(Input2Log log)
	{
		log.Add("Top Toolbar");
		TriggerData.Fill(log, triggers, true);
	}

	void InitHotkeys()
	{
		triggers = new List<TriggerData>();
		triggers.Add(GetTrigger_2D());
		triggers.Add(GetTrigger_3D());
		triggers.Add(GetTrigger_IssueTracker());
		triggers.Add(GetTrigger_Docs());
		triggers.Add(GetTrigger_Import());
		triggers.Add(GetTrigger_OpenProject());
		triggers.Add(GetTrigger_Editor());
		triggers.Add(GetTrigger_Sheets());
	}

	/// <summary>
	/// Digits 2 to 5 switch between the 2D, 3D, issue-tracker and docs modes through their toggle
	/// buttons. The issue tracker also answers Ctrl+I.
	/// </summary>
	TriggerData GetTrigger_2D()
	{
		var hc = new HotKeyConfig(KeyCode.Alpha2, HotkeyOptions.PartialMatch_Blocker_Letter);
		return TriggerData.Generate(mode2d, hc);
	}

	TriggerData GetTrigger_3D()
	{
		var hc = new HotKeyConfig(KeyCode.Alpha3, HotkeyOptions.PartialMatch_Blocker_Letter);
		return TriggerData.Generate(mode3d, hc);
	}

	TriggerData GetTrigger_IssueTracker()
	{
		var hc1 = new HotKeyConfig(KeyCode.Alpha4, HotkeyOptions.PartialMatch_Blocker_Letter);
		var hc2 = new HotKeyConfig(KeyCode.I, KeyCode.LeftControl);
		return TriggerData.Generate(modeIssueTracker, hc1, hc2);
	}

	TriggerData GetTrigger_Docs()
	{
		var hc = new HotKeyConfig(KeyCode.Alpha5, HotkeyOptions.PartialMatch_Blocker_Letter);
		return TriggerData.Generate(modeDocs, hc);
	}

	/// <summary>
	/// Import uses Ctrl+Shift+O and fires only while the project menu allows it. Plain Ctrl+O opens
	/// the projects gallery.
	/// </summary>
	TriggerData GetTrigger_Import()
	{
		var hc = new HotKeyConfig(KeyCode.O, KeyCode.LeftControl, KeyCode.LeftShift);
		
		Func<bool> enabledGetter = () => projectMenuController.IsImportHotkeyInteractable;
		
		return new TriggerData("Import Project", projectMenuController.Import, enabledGetter, hc);
	}

	TriggerData GetTrigger_OpenProject()
	{
		var hc = new HotKeyConfig(KeyCode.O, KeyCode.LeftControl);
		return new TriggerData("Open Project", OpenProjectsGallery, hc);
	}

	/// <summary>
	/// Ctrl+Shift+E launches the editor, but only when lighting and materials can be edited. Plain
	/// Ctrl+E goes to the sheets gallery.
	/// </summary>
	TriggerData GetTrigger_Editor()
	{
		var hc = new HotKeyConfig(KeyCode.E, KeyCode.LeftControl, KeyCode.LeftShift);
		
		Func<bool> enabledGetter = () => editProjectMenuController.CanEditLightingAndMaterials;
		
		return new TriggerData("Lauch Editor", editProjectMenuController.HandleEditClick, enabledGetter, hc);
	}

	TriggerData GetTrigger_Sheets()
	{
		var hc = new HotKeyConfig(KeyCode.E, KeyCode.LeftControl);
		return new TriggerData("Go To Sheets", ShowSheetsGallery, hc);
	}
	
	#endregion
	
	private void OpenProjectsGallery()
	{
		Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
	}

	private void ShowSheetsGallery()
	{
		// In forced VR the sheets gallery is never opened, which matches the 2D toggle being
		// disabled in Start.
		if (VRManager.VRForced) return;
		Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
	}
	
	private void Start()
	{
		// Any change to a force-hide flag re-evaluates visibility.
		forceHideFlags.OnChanged += state => RefreshVisibility();

		if (VRManager.VRForced)
		{
			shareProjectElement.setEnabled(false);
			mode2d.setEnabled(false);
		}

		about.clickCallback += HandleAboutClick;

		shareProjectElement.clickCallback += HandleShareProjectClick;
		syncButton.clickCallback += ProjectHelper.SyncLoadedProject;

		mode2d.clickCallback += Handle2d;
		mode3d.clickCallback += Handle3d;
		modeIssueTracker.clickCallback += HandleIssueTracker;
		modeDocs.clickCallback += HandleDocs;

		preferences.clickCallback += HandlePreferencesClick;
		helpElement.clickCallback += UnityHelpers.ViewHelp;

		featuresController = Singleton<FeaturesController>.Instance;
		featuresController.CurrentStateChanged += ProcessStateChanging;

		// These subscriptions rerun Refresh whenever the toolbar is enabled or the project,
		// markers, viewer scene or issue tracker change.
		container.enableCallback += element => Refresh();

		Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += b => Refresh();

		LoadedProject.OnProjectAccessChanged += (from, to) => Refresh();
		LoadedProject.OnProjectPropertiesWereChanged += _ => Refresh();
		LoadedProject.OnProjectSyncActiveWasChanged += Refresh;
		LoadedProject.OnProjectUpdateActiveWasChanged += Refresh;

		Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
		Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
		Singleton<ProjectManager>.Instance.Prj4_ChangedViewerScene += Refresh;

		// Only on iPhone does sync availability depend on the link connection, so only there is it
		// watched.
		if (Application.platform == RuntimePlatform.IPhonePlayer)
		{
			Ipad2WindowsLink.OnConnectChanged += Refresh;
		}

		// A consolidated binary disables sync and share. A button that was already disabled stays
		// disabled.
		var isSolutionConsolidated = config.StartupSettings.IsBinaryConsolidated;
		syncButton.setEnabled(!isSolutionConsolidated && syncButton.enabled);
		shareProjectElement.setEnabled(!isSolutionConsolidated && shareProjectElement.enabled);

		// The issue-tracker toggle is lit when issue attachments are being viewed or the
		// issue-tracker screen is visible. The docs toggle is lit when docs are being viewed or
		// the gallery state is active.
		issueTrackerToggled = new AnyTrueProps(LSingleton<embedded_viewer.Controller>.Instance.IsViewingIssueAttachesProp,
			Singleton<IssueTrackerScreen>.Instance.VisibleProp);
		issueTrackerToggled.SetHandlerAndRefresh(val => modeIssueTracker.CurrentState = val ? 1 : 0);

		zenrovexDocsToggled = new AnyTrueProps(LSingleton<embedded_viewer.Controller>.Instance.IsViewingDocsProp,
			new StateObserver(ScreensEnum.ZENROVEX_GALLERY));
		zenrovexDocsToggled.SetHandlerAndRefresh(val => modeDocs.CurrentState = val ? 1 : 0);

		projectMenuController.Initialize();
		editProjectMenuController.Initialize();
	}

	void Update()
	{
		// While a modal, message box or modal box is up, the open-project check is skipped.
		if (featuresController.CurrentState == ScreensEnum.MODAL_SCREEN ||
		    featuresController.CurrentState == ScreensEnum.MEASSAGE_BOX ||
		    featuresController.CurrentState == ScreensEnum.MODAL_BOX)
			return;

		CheckToShowOpenProjectWindow();
	}

	/// <summary>
	/// Runs every frame. It waits until the platform is initialized, and it does nothing for a
	/// consolidated binary, on the listed screens, or once a project is loaded. With no user it
	/// shows login; otherwise it opens the projects gallery.
	/// </summary>
	private void CheckToShowOpenProjectWindow()
	{
		if (!Singleton<Platform>.Instance.Initialized) return;
		if (config.StartupSettings.IsBinaryConsolidated) return;
		if (featuresController.CurrentState == ScreensEnum.PROGRESS_SCREEN ||
		    featuresController.CurrentState == ScreensEnum.SETTINGS_SCREEN ||
		    featuresController.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN ||
		    featuresController.CurrentState == ScreensEnum.ABOUT_SCREEN ||
		    featuresController.CurrentState == ScreensEnum.PROJECT_REVISINS_SCREEN)
			return;
		if (LoadedProject.Instance != null) return;
		if (UserInfo.CurrentUser == null)
		{
			ShowLoginWindow();
			return;
		}

		ShowOpenProjectWindow();
	}

	private FeaturesController featuresController;

	private IGetEventedProperty<bool> issueTrackerToggled;
	private IGetEventedProperty<bool> zenrovexDocsToggled;

	protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		// Switching to a message or modal box leaves the toolbar exactly as it was behind the
		// dialog.
		if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX) return;

		RefreshVisibility();
		Refresh();
	}

	public bool IsVisible
	{
		get
		{
			var state = Singleton<FeaturesController>.Instance.CurrentState;
			// Hidden when any force-hide reason, the new-issue or screenshot flag is set, or the
			// current screen is one of those listed.
			return
				!(forceHideFlags.Value ||
				  forceHideOnNewIssue ||
				  forceHideOnScreenShot ||
				  state == ScreensEnum.INITIALIZATiON ||
				  state == ScreensEnum.OBSERVER_SCREEN ||
				  state == ScreensEnum.ABOUT_SCREEN ||
				  state == ScreensEnum.MODAL_SCREEN ||
				  state == ScreensEnum.PROGRESS_SCREEN ||
				  state == ScreensEnum.SHEETS_IMPORT_SCREEN ||
				  state == ScreensEnum.NEW_PROJECT_SCREEN ||
				  state == ScreensEnum.DOCUMENT_REVISIONS_SCREEN ||
				  state == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN) ;
		}
	}
	
	private void RefreshVisibility()
	{
		// While the screenshot or new-issue override is on, the container stays disabled and no
		// event is raised.
		if (forceHideOnScreenShot || forceHideOnNewIssue) return;
		container.setEnabled(IsVisible);
		OnVisibilityCouldOfChanged?.Invoke();
	}

	void Refresh()
	{
		// A hidden toolbar is not updated. It catches up through the enable callback or the next
		// event.
		if (!IsVisible) return;

		if (currentConnection != null && currentConnection.CustomMessageProvider != null)
		{
			defaultModeContainer.setEnabled(false);
			textModeElement.setEnabled(true);
			textModeElement.Title = currentConnection.CustomMessageProvider();
			return;
		}
		
		defaultModeContainer.setEnabled(true);
		textModeElement.setEnabled(false);

		var project = LoadedProject.Instance;

		var hasProject = project != null;
		var isEditable = !LoadedProject.AllChangeOperationsDisabled();
		var state = Singleton<FeaturesController>.Instance.CurrentState;

		//	SYNC MENU
		bool syncAvailable = hasProject;
		// On iPhone, a project in local storage can sync only while the link is connected.
		if (Application.platform == RuntimePlatform.IPhonePlayer && syncAvailable &&
		    project.GetProjectReference().IsLocalStorage)
		{
			syncAvailable = Ipad2WindowsLink.IsConnected;
		}

		// Sync is clickable only for an editable loaded project with a sync or update pending.
		syncButton.Interactable = hasProject && isEditable && syncAvailable &&
		                          (LoadedProject.IsProjectSyncActive || LoadedProject.IsProjectUpdateActive);
		// State 1 is used only when the button is active and the project is not local.
		syncButton.CurrentState = (syncButton.Active && project != null && !project.IsLocal) ? 1 : 0;

		//	SHARE PROJECT
		shareProjectElement.CurrentState =
			state == ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN ||
			state == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN ||
			state == ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN
				? 1
				: 0;
		// A local project can always be shared, since sharing uploads it. A remote project needs
		// the SHARE_PROJECT permission.
		shareProjectElement.Interactable = hasProject && isEditable &&
		                                   (project.IsLocal || project.IsEnable(Marker.OP.SHARE_PROJECT));

		var isIssueTrackerVisible = Singleton<IssueTrackerScreen>.Instance.Visible;

		modeDocs.Interactable = hasProject && !project.IsLocal;
		modeIssueTracker.Interactable = hasProject;
		mode2d.Interactable = hasProject;

		// Mode state is 0 outside the mode, 2 inside it, and 1 inside it with the issue tracker
		// showing. For example, a sheet full view with the tracker open gives 1. Handle2d and
		// Handle3d ignore clicks only at 2, so a click at 1 still acts.
		mode2d.CurrentState = state == ScreensEnum.SHEETS_GALLERY_SCREEN || state == ScreensEnum.SHEET_FULLVIEW_SCREEN
			? isIssueTrackerVisible ? 1 : 2
			: 0;
		bool hasAvailableScene = hasProject && project.Prj4_IsExistViewerScene();
		mode3d.Interactable = hasAvailableScene;
		mode3d.CurrentState = SceneBuilt()
			? isIssueTrackerVisible ? 1 : 2
			: 0;
		// The 3D mode counts as on only when a SceneBuilder exists and the screen is one of the
		// listed 3D screens.
		bool SceneBuilt() => (SceneBuilder.Instance != null) && (
			                     state == ScreensEnum.SCENE_SCREEN ||
			                     state == ScreensEnum.RULER_SCREEN ||
			                     state == ScreensEnum.MAP_SCREEN ||
			                     state == ScreensEnum.SECTION_CUT ||
			                     state == ScreensEnum.STAMPS_3D_SCREEN ||
			                     state == ScreensEnum.TRACK_VIEWER_SCREEN ||
			                     state == ScreensEnum.TRACK_RECORDER_SCREEN ||
			                     state == ScreensEnum.TRACKS_GALLERY_SCREEN ||
			                     state == ScreensEnum.TRACK_FULLVIEW_SCREEN
		                     );
		preferences.CurrentState = state == ScreensEnum.SETTINGS_SCREEN ? 1 : 0;

		// Redraws the badge from the last stored count, since no notification event may have
		// fired.
		UpdateMarkersNotifications(Singleton<Markers2>.Instance.lastNotificationsCount);

		projectMenuController.Refresh();
		editProjectMenuController.Refresh();
	}

	void OpenLastSheetOrGallery()
	{
		// With no last sheet remembered, the sheets gallery opens; otherwise that sheet reopens in
		// normal mode.
		if (string.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID))
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
		}
		else
		{
			var data = new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, SheetOpenData.Mode.NORMAL);
			LSingleton<SheetFullscreenLogic>.Instance.Open(data);
		}
	}

	void UpdateMarkersNotifications(int num)
	{
		notification.setEnabled(num > 0);
		// 0 or less hides the badge with an empty title. 42 shows "42". 150 shows the infinity
		// character, while the tooltip still shows "150".
		notification.Title = num <= 0 ? string.Empty : num > 99 ? UserText.InfinityChar : num.ToString();
		notification.Tooltip = num.ToString();
	}
	
	void HandleNewProject()
	{
		featuresController.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
	}

	private void ShowOpenProjectWindow()
	{
		featuresController.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
	}

	private void ShowLoginWindow()
	{
		Singleton<LoginScreen>.Instance.Minimized = false;
	}
	
	
	void HandleShareProjectClick()
	{
		var project = LoadedProject.Instance;
		if (project == null) return;
		
		// A local project cannot be shared while the host database is locked; an error is traced
		// instead.
		if (project.IsLocal && DorviLin.ViewerMaster.instance != null && DorviLin.ViewerMaster.instance.IsLockHostDB)
		{
			Trace.Error(UserText.ErrorProjectIsLocked);
			return;
		}
		
		if (project.IsLocal)
		{
			// A local project is handed to the new-project screen for upload. A remote one opens
			// the share settings.
			Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
		}
		else
		{
			featuresController.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
		}
	}

	void Handle2d()
	{
		// Already in 2D with no tracker over it, so nothing happens. Otherwise the tracker closes,
		// and a sheet opens only if the full-screen sheet isn't already visible.
		if (mode2d.CurrentState == 2) return;
		Singleton<IssueTrackerScreen>.Instance.CallCloseOnHandler();
		if (!LSingleton<SheetFullscreenLogic>.Instance.IsVisible)
		{
			OpenLastSheetOrGallery();
		}
	}

	void Handle3d()
	{
		if (mode3d.CurrentState == 2) return;
		SceneScreen.Load3d();
	}

	void HandleIssueTracker()
	{
		// A lit toggle is ignored. Otherwise the click is routed by the current screen: sheet
		// view, 3D scene, or a fallback that opens the selected issue's markup or markup mode in
		// the scene.
		if (modeIssueTracker.CurrentState == 1) return;
		if (Singleton<Markers2>.Instance.IsMarkersEnabledForView())
		{
			Singleton<IssueTrackerScreen>.Instance.guiMarkers.markersList.SortMarkers();

			bool isImported_2D_View = featuresController.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN;
			if (isImported_2D_View)
			{
				LSingleton<SheetFullscreenLogic>.Instance.HandleIssueTrackerBtn();
			}
			else if (featuresController.CurrentState == ScreensEnum.SCENE_SCREEN)
			{
				Singleton<SceneScreen>.Instance.HandleIssueTrackerBtn();
			}
			else
			{
				var screen = Singleton<IssueTrackerScreen>.Instance;
				if (screen.markersList.selectedIssue != null)
				{
					Markers2.OpenSelectedIssueMarkup();
				}
				else
				{
					screen.issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
					Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
				}
			}
		}
		else
		{
			// When markers are not enabled for this view, the locked message is shown instead.
			Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
		}
	}

	void HandleDocs()
	{
		// Already showing docs, so the click does nothing.
		if (modeDocs.CurrentState == 1)
		{
			return;
		}

		LSingleton<zenrovex.Gallery>.Instance.ShowHistoryOrDefault();
	}

	void HandleAboutClick()
	{
		featuresController.CurrentState = ScreensEnum.ABOUT_SCREEN;
	}

	private static readonly string urlTemplate = "http://help.evvirel.com/{0}";

	void HandleHelpClick()
	{
		// The dots in the help version become underscores, so "3.2" becomes "3_2" in the URL
		// template.
		var version = UserText.helpVersion;
		version = version.Replace('.', '_');
		UnityHelpers.OpenURL(string.Format(urlTemplate, version));
	}

	void HandlePreferencesClick()
	{
		featuresController.ChangeCurrentState(ScreensEnum.SETTINGS_SCREEN);
	}

	private Connection currentConnection;

	/// <summary>
	/// Replaces any current connection and updates at once, so the provider's text shows
	/// immediately.
	/// </summary>
	public void ConnectHandler(Connection connection)
	{
		currentConnection = connection;
		RefreshVisibility();
		Refresh();
	}

	public void DisconnectHandler(Connection connection)
	{
		// Only the connection currently held can disconnect. An older one is ignored, so it cannot
		// clear a newer handler.
		if (currentConnection != null && currentConnection == connection)
		{
			currentConnection = null;
			RefreshVisibility();
			Refresh();
		}
	}
}
