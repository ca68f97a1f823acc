/*
 * Turns the attached camera on and off according to which screen or settings window is showing,
 * whether a movie export is running, and a settings toggle. Start subscribes to all of these
 * events. Every change goes through the IsCameraEnabled setter. That setter ignores the change
 * while VR is forced or when the value is the same, passes it on to the controller bridge, and
 * unloads unused assets when the camera turns off. Turning the camera off through the settings
 * window or a screen change waits 0.5 seconds in a coroutine held in disableEnumerator, and any
 * later enable cancels it.
 */
using UnityEngine;

using System.Collections;

[RequireComponent(typeof(Camera))]
public partial class CameraOptimizer : MonoBehaviour
{
	private Camera targetCamera;
	/// <summary>
	/// The pending delayed-disable coroutine, or null when none is running; callers stop it before
	/// starting a new one so only one can be pending.
	/// </summary>
	private System.Collections.IEnumerator disableEnumerator;
	private bool _isCameraEnabled;

	private void Start()
	{
		targetCamera = GetComponent<Camera>();

		aux.Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += OnStartMoviewExport;
		aux.Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += OnEndMoviewExport;

		aux.Singleton<ui.screens.SettingsWindow>.Instance.OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
		aux.Singleton<ui.screens.SettingsWindow>.Instance.CameraDisablingNeedWasChanged += OnCameraDisablingNeedWasChangedHandler;

		aux.Singleton<ProjectVisualsTab>.Instance.OnVisualStateWasChanged += () => {
			var tab = aux.Singleton<ProjectVisualsTab>.Instance;
			// The camera renders only while the visuals tab is visible and transparent; any other
			// state turns it off at once, without the 0.5 second delay.
			IsCameraEnabled = tab.IsVisible && tab.VisualState == ProjectVisualsTab.VisualStateEnum.Transparent;
		};

		aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (application.logic.ScreensEnum from, application.logic.ScreensEnum to) => {
			// Modal and message boxes lie over the current screen, so the camera keeps whatever
			// state it had.
			if (to == application.logic.ScreensEnum.MODAL_BOX || to == application.logic.ScreensEnum.MEASSAGE_BOX)
				return;

			switch (to)
			{
				case application.logic.ScreensEnum.SETTINGS_SCREEN:
					// On the settings screen the window's current state decides, so an opaque
					// window schedules a disable and any other state enables.
					OnWindowStateWasChangedHandler(aux.Singleton<ui.screens.SettingsWindow>.Instance.WindowState);
					break;
			    case application.logic.ScreensEnum.INITIALIZATiON:
			    case application.logic.ScreensEnum.PROGRESS_SCREEN:
			    case application.logic.ScreensEnum.MODAL_SCREEN:
			    case application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_REVISINS_SCREEN:
			    case application.logic.ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
			    case application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN:
			    case application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN:
			    case application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN:
			    case application.logic.ScreensEnum.EMBEDDED_VIEWER:
			    case application.logic.ScreensEnum.NEW_PROJECT_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN:
			    case application.logic.ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN:
			    case application.logic.ScreensEnum.TUTORIAL_SCREEN:
			    case application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN:
			    case application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN:
			    case application.logic.ScreensEnum.INTEGRATION_LIST_SCREEN:
			    case application.logic.ScreensEnum.ZENROVEX_GALLERY:
			    case application.logic.ScreensEnum.CONNECT_BOX_FOLDER_SCREEN:
			    case application.logic.ScreensEnum.PROCORE_INTEGRATION_SCREEN:
			    case application.logic.ScreensEnum.FORGE_INTEGRATION_SCREEN:
                {
			        // Cancel any pending disable first so the 0.5 second wait restarts instead of
			        // two coroutines running.
			        if (disableEnumerator != null)
			            StopCoroutine(disableEnumerator);
			        disableEnumerator = DisableCamera();
					StartCoroutine(disableEnumerator);
					break;
                }
				default:
					// Any screen not listed above enables the camera at once and cancels a pending
					// disable.
					EnableCamera();
					break;
			}
		};

		// Seeds the cached flag from the component so the setter's equality check starts from the
		// real camera state.
		_isCameraEnabled = targetCamera.enabled;
	}

	public bool IsCameraEnabled
	{
		get { return _isCameraEnabled; }
		private set
		{
			// While VR is forced the setter ignores every change, so the camera keeps its current
			// state.
			if (VRManager.VRForced) return;
			if (_isCameraEnabled == value) return;
			_isCameraEnabled = value;
			targetCamera.enabled = _isCameraEnabled;
			aux.Singleton<ViewerIglooControllerBridge>.Instance.SetEnableCameras(_isCameraEnabled);
			if (!_isCameraEnabled)
				Resources.UnloadUnusedAssets();
		}
	}

	public Camera GetCamera()
	{
		return targetCamera;
	}

	private void EnableCamera()
	{
		// Stopping the pending coroutine keeps an earlier disable request from turning the camera
		// off after this enable.
		if (disableEnumerator != null)
			StopCoroutine(disableEnumerator);
		IsCameraEnabled = true;
	}

	private System.Collections.IEnumerator DisableCamera()
	{
		// Delays the disable so a quick switch back to a viewing state can cancel it before the
		// camera goes dark.
		yield return new WaitForSeconds(0.5f);

		IsCameraEnabled = false;
		// Marks that no disable is pending any more.
		disableEnumerator = null;
	}

	private void OnStartMoviewExport()
	{
		// Export needs rendering, so the camera is forced on for its duration.
		if (!IsCameraEnabled)
			IsCameraEnabled = true;
	}

	private void OnEndMoviewExport(bool result, int exportCount, int errorCount)
	{
		// When export ends the camera is turned off whatever the result, and the counts are not
		// used.
		if (IsCameraEnabled)
			IsCameraEnabled = false;
	}

	private void OnWindowStateWasChangedHandler(ui.screens.SettingsWindow.WindowStateEnum state)
	{
		switch (state)
		{
			case ui.screens.SettingsWindow.WindowStateEnum.Opaque:
				{    
				    if (disableEnumerator != null)
				        StopCoroutine(disableEnumerator);
				    disableEnumerator = DisableCamera();
					StartCoroutine(disableEnumerator);
					break;
				}
			default:
				EnableCamera();
				break;
		}
	}

	private void OnCameraDisablingNeedWasChangedHandler(bool doesCameraNeed)
	{
		// Applies the settings toggle directly, with no delay.
		IsCameraEnabled = doesCameraNeed;
	}
}
