/*
 * Switches the main camera between the normal 3D view and an orthographic, slightly tilted
 * top-down map whenever the app enters or leaves the map screen. On entry it saves the camera
 * heights, rotations and far plane, then tilts and lifts the rig and clips the scene at the
 * current height; on exit it restores them, or moves to a double-clicked point. While the map
 * screen is current, LateUpdate handles drag panning, short clicks and double clicks, and the
 * wheel and zoom buttons change ZoomFarLevel. A MapModel created on each entry carries the level,
 * eye-offset and grid flags, whose change events move the clipping plane and the grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;
using input2;
using ui;
using ui.screens;
using ui5;
using UnityEngine;
using aux;
using settings;
using ui.common;
using LevelDef = vim.LevelDef;

namespace ui.controlls.minimap
{
	/// <summary>
	/// Also acts as an input consumer so the map screen's hotkeys are handled through Input2.
	/// </summary>
	[RequireComponent(typeof(Camera))]
	public class MinimapController : MonoBehaviour, IToggleConsumer, IConsumer
	{
		[SerializeField] private Transform InteractiveCamera;
		[SerializeField] private Transform headCamera;
		[SerializeField] private Camera MainCamera;

		/// <summary>
		/// These components are disabled while the map is shown and re-enabled on return to 3D.
		/// </summary>
		[SerializeField] private List<MonoBehaviour> controlsToSwitch;

		/// <summary>
		/// AdoptElevation adds this to every level or camera height used as a clipping height.
		/// </summary>
		[SerializeField] private float delta = 0.02f;
		
		private int minimapLayer;
		/// <summary>
		/// Squared pixel distances avoid a square root: 60 means about 7.7 px of movement before a
		/// drag pans, 1600 below means a 40 px double-click radius.
		/// </summary>
		private float dragThresholdSqr = 60;
		private Vector3 originMinimap = Vector3.zero;
		private Vector3 dragOrigin = Vector3.zero;
		private int dragButton = 1;
		private float doubleClickThresholdDistanceSqr = 1600;
		private float doubleClickInterval = 0.35f;
		private Vector3 doubleClickOrigin = Vector3.zero;
		private Vector2 clickPos = Vector2.zero;
		private float isometricAngle = 5;
		/// <summary>
		/// On entry the camera is raised by this amount in world Y, moving along its downward view
		/// axis.
		/// </summary>
		private float Camera2dHeight = 800;
		private float heightFar = 2000;
		/// <summary>
		/// Y component of the interactive camera's up axis after the tilt, about 0.992 for a 5
		/// degree tilt; it converts vertical distances into distances along the view.
		/// </summary>
		private float yCos = 1;
		private float mouseWheelSensitivity = 3;
		private float ORTOSIZE_MIN = 10;

		private bool wasDown;
		private float firstClickTime;

		/// <summary>
		/// Orthographic size grows quadratically: level 7 gives 10 + 2 * 49 = 108 and level 8 gives
		/// 138. Negative values clamp to 0, giving size 10, and the far plane is recomputed only
		/// while the map screen is current.
		/// </summary>
		public float ZoomFarLevel {
			get { return _zoomFar; }
			set {
				_zoomFar = Mathf.Max(0, value);
				MainCamera.orthographicSize = ORTOSIZE_MIN + 2 * _zoomFar * _zoomFar;
				if (FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN) {
					RecalculateFarClipPlane();
					DisableScreenshot.Call();
				}
			}
		}

		private float sinIso;
		private float lastLocalCameraHeight;
		private float lastIntercativeCameraHeight;
		private Quaternion lastCameraRotation;
		private Quaternion lastInteractiveCameraRotation;
		private float lastCameraFar;

		private List<input2.TriggerData> triggers = new List<TriggerData>();


		private SceneBuilder builder {
			get { return SceneBuilder.Instance; }
		}

		/// <summary>
		/// Sum of the two heights saved on entry, giving the eye height the map started from.
		/// </summary>
		public float LastCameraHeight()
		{
			return lastIntercativeCameraHeight + lastLocalCameraHeight;
		}

		public Quaternion LastInteractiveCameraRotation {
			get { return lastInteractiveCameraRotation; }
		}

		public float IsometricAngle {
			get { return isometricAngle; }
		}

		private bool returnedByReposition;
		private MapModel _model;
		private MapGrid grid;
		private IEnumerator routine;
		private float _zoomFar;

		private MapModel Model {
			get { return _model; }
			// Setting the same model again does nothing; otherwise the handlers move to the new
			// model and the map screen is given the same instance.
			set {
				if (_model == value) {
					return;
				}
				if (_model != null) {
					_model.SelectedLevel.OnChanged -= SelectedLevelChangedHandler;
					_model.IsEyeOffsetEnabled.OnChanged -= IsEyeOffsetEnabledChangedHandler;
					_model.IsGridEnabled.OnChanged -= IsGridEnabledChangedHandler;
				}
				_model = value;
				if (_model != null) {
					// Handlers are attached to each new model and detached from the old one.
					_model.SelectedLevel.OnChanged += SelectedLevelChangedHandler;
					_model.IsEyeOffsetEnabled.OnChanged += IsEyeOffsetEnabledChangedHandler;
					_model.IsGridEnabled.OnChanged += IsGridEnabledChangedHandler;
				}
				MapScreen.Instance.Model.Value = _model;
			}
		}

		private void SelectedLevelChangedHandler(LevelDef level)
		{
			SetClippingLevel(LevelElevation(level), true);
		}

		private void IsEyeOffsetEnabledChangedHandler(bool enabled)
		{
			// Recomputes only when a level is selected, adding delta on top of the value from
			// LevelElevation.
			if (_model.SelectedLevel.Value != null) {
				SetClippingLevel(LevelElevation(_model.SelectedLevel.Value) + delta, true);
			}
		}

		private void IsGridEnabledChangedHandler(bool enabled)
		{
			if (enabled) {
				// The grid is drawn 0.1 above the current clipping height.
				grid.Create(true, SceneBuilder.Instance.MapClippingLevel + 0.1f, 0);
			}
			else {
				grid.Clear();
			}
			DisableScreenshot.Call();
		}

		private void Awake()
		{
			grid = MapGrid.Instance;
		}

		private void Start()
		{
			// Bitmask for the minimap layer, OR-ed into the culling mask on entry and removed on
			// exit.
			minimapLayer = 1 << LayerMask.NameToLayer("minimap");
			
			ZoomFarLevel = 7;

			// About 0.0872 for the default 5 degrees; used by RecalculateFarClipPlane.
			sinIso = Mathf.Sin(isometricAngle * Mathf.PI / 180);

			SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
			
			Events.Subscribe<MouseWheel>(OnMouseWheel);

			MapScreen.Instance.OnCloseWasClicked += HandleCloseMap;

			MapScreen.Instance.OnZooomInWasClicked += OnZoomIn;
			MapScreen.Instance.OnZoomOutWasClicked += OnZoomOut;

			triggers.AddRange(MapScreen.Instance.Hotkeys);

			aux.Singleton<FeaturesController>.Instance.ChangeValidators += IsLogicStateChangeValid;
			aux.Singleton<FeaturesController>.Instance.CurrentStateChanged += LogicStateChanged;

			LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}

		private void HandleSceneLoaded()
		{
			if (builder != null) {
				builder.DisableClipping();
			}
			// Refreshes the grid whenever the scene's database reports a change.
			Scene.vimRoot.DBScenesManager.OnWasChanged += grid.FireUpdateRequest;
		}

		private void HandleCloseMap()
		{
			if (FeaturesController.Instance.CurrentState == ScreensEnum.MAP_SCREEN) {
				FeaturesController.Instance.RevertState();
			}
		}

		private void OnMouseWheel(MouseWheel ev)
		{
			if (FeaturesController.Instance.CurrentState != ScreensEnum.MAP_SCREEN) {
				return;
			}
			if (UIHelper.IsSomeInputFieldFocusedOrAnyElementHovered) {
				return;
			}
			// A positive wheel delta zooms in, centred on the cursor: a delta of 1 lowers
			// ZoomFarLevel by 3.
			ZoomBy(aux.UnityHelpers.camera3dMousePosition, -ev.delta * mouseWheelSensitivity);
		}

		private void OnZoomIn()
		{
			ZoomFarLevel -= 1;
		}

		private void OnZoomOut()
		{
			ZoomFarLevel += 1;
		}

		private Transform HeadCamera {
			get { return UnityHelpers.CameraHead; }
		}

		/// <summary>
		/// Keeps the world point under the cursor fixed. The cursor's offset from the view centre
		/// is turned into map units using the old half-sizes, with screen Y mapping to local Z, and
		/// the head's distance from that point is scaled by the new-to-old size ratio: from 108 to
		/// 138, a head 10 units away ends 12.78 away.
		/// </summary>
		public void ZoomBy(Vector2 posOnCameraScreen, float deltaZoom)
		{
			float aspect = (float)UnityHelpers.Width3d / UnityHelpers.Height3d;
			float previoudOrtoSizeY = MainCamera.orthographicSize;
			float previoudOrtoSizeX = aspect * MainCamera.orthographicSize;
			ZoomFarLevel += deltaZoom;
			float newOrtoSizeX = aspect * MainCamera.orthographicSize;
			float xonScreenRes = HeadCamera.localPosition.x + 2 * previoudOrtoSizeX * ((posOnCameraScreen.x - UnityHelpers.Width3d / 2f) / UnityHelpers.Width3d);
			float zonScreenRes = HeadCamera.localPosition.z + 2 * previoudOrtoSizeY * ((posOnCameraScreen.y - UnityHelpers.Height3d / 2f) / UnityHelpers.Height3d);
			float posx = newOrtoSizeX / previoudOrtoSizeX * (HeadCamera.localPosition.x - xonScreenRes) + xonScreenRes;
			float posz = MainCamera.orthographicSize / previoudOrtoSizeY * (HeadCamera.localPosition.z - zonScreenRes) + zonScreenRes;
			HeadCamera.localPosition = new Vector3(posx, HeadCamera.localPosition.y, posz);
		}

		/// <summary>
		/// Used on entry, so the clipping plane is set at once without animation.
		/// </summary>
		private void SelectCurrentCameraClippingLevel()
		{
			float currentHeight = LastCameraHeight();
			SetClippingLevel(AdoptElevation(currentHeight), false);
		}

		private void SetClippingLevel(float height, bool animate)
		{
			DisableScreenshot.Call();
			// Stopping the running animation first keeps two coroutines from writing the clipping
			// level at the same time; the grid moves at once while the clipping may still be
			// animating.
			if (routine != null) {
				StopCoroutine(routine);
			}
			if (builder != null) {
				if (animate) {
					routine = AnimateClipping(builder.MapClippingLevel, height);
					StartCoroutine(routine);
				}
				else {
					builder.SetMapClipping(height);
				}
			}
			grid.SetHeight(height + 0.1f, 0);
		}

		/// <summary>
		/// Linear over 0.4 s; the final set lands exactly on the target, since the last lerp step
		/// usually stops short of it.
		/// </summary>
		private IEnumerator AnimateClipping(float from, float to)
		{
			float time = 0.4f;
			float timeLeft = time;
			while (timeLeft > 0) {
				if (builder != null) {
					builder.SetMapClipping(Mathf.Lerp(from, to, 1 - timeLeft / time));
				}
				timeLeft -= Time.deltaTime;
				yield return null;
			}
			if (builder != null) {
				builder.SetMapClipping(to);
			}
		}

		/// <summary>
		/// Only entry to the map screen is restricted: it is allowed from a message box, or from
		/// the scene screen when a SceneBuilder exists. Leaving the map screen is always allowed.
		/// </summary>
		private bool IsLogicStateChangeValid(ScreensEnum from, ScreensEnum to)
		{
			if (to != ScreensEnum.MAP_SCREEN) {
				return true;
			}
			if (from == ScreensEnum.MEASSAGE_BOX) {
				return true;
			}
			if (to == ScreensEnum.MAP_SCREEN && from != ScreensEnum.SCENE_SCREEN) {
				return false;
			}
			if (SceneBuilder.Instance != null) {
				return true;
			}
			Debug.LogError("cant open minimap: SceneBuilder.Instance == null");
			return false;
		}

		private void LogicStateChanged(ScreensEnum from, ScreensEnum to)
		{
			// Modal and message boxes open over the map without changing the camera; any other
			// target restores 3D unless the map is already minimized.
			if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX) {
				return;
			}
			if (to == ScreensEnum.MAP_SCREEN) {
				RightPanel.Instance.Child = null;
				SwitchCameraTo2D();
			}
			else {
				if (MapScreen.Instance.IsMinimized == false) {
					SwitchCameraTo3D();
				}
			}
		}

		private void SwitchCameraTo2D()
		{
			Singleton<AdvancedCamera>.Instance.StopCameraFlyRoutine();
			Model = new MapModel();
			if (Model.IsGridEnabled.Value) {
				grid.Create(true, 0, 0);
			}
			MainCamera.cullingMask |= minimapLayer;
			SwitchControls(false);
			MainCamera.orthographic = true;
			// These values must be saved before the rotations and positions below overwrite them.
			lastIntercativeCameraHeight = InteractiveCamera.position.y;
			lastInteractiveCameraRotation = InteractiveCamera.rotation;
			lastLocalCameraHeight = headCamera.localPosition.y;
			lastCameraRotation = HeadCamera.localRotation;

			InteractiveCamera.rotation = Quaternion.Euler(new Vector3(-isometricAngle, 180, -isometricAngle));
			HeadCamera.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
			HeadCamera.localPosition = new Vector3(0, 0, 0);

			lastCameraFar = MainCamera.farClipPlane;

			// After the 90 degree pitch the head's forward points down, so k is negative and k *
			// forward raises the camera by 800 in Y along the line of sight.
			float k = (Camera2dHeight) / HeadCamera.forward.y;
			InteractiveCamera.position += k * HeadCamera.forward;

			Model.CurrentLevel.elevation = LastCameraHeight();
			SelectCurrentCameraClippingLevel();

			MainCamera.clearFlags = CameraClearFlags.SolidColor;
			MainCamera.backgroundColor = Color.white;
			// Read after the tilt is applied, and needed by RecalculateFarClipPlane below.
			yCos = InteractiveCamera.localToWorldMatrix[1, 1];

			RecalculateFarClipPlane();
			SettingsService.Instance.CurrentSettings.IsMiniMapActivated.Value = true;
			MapScreen.Instance.IsMinimized = false;
		}

		private void RecalculateFarClipPlane()
		{
			// Far plane is (2000 + 2 * size * sinIso * (1 + aspect)) / yCos; with size 108 and
			// aspect 16:9 that is (2000 + 52.3) / 0.992, about 2068.
			MainCamera.farClipPlane = (heightFar + 2 * MainCamera.orthographicSize * sinIso * (1 + ((float)UnityHelpers.ui3ScreenWidth) / UnityHelpers.ui3ScreenHeight)) / yCos;
		}

		private float LevelElevation(LevelDef level)
		{
			return AdoptElevation(level.elevation);
		}
		
		private float AdoptElevation(float elevation)
		{
			var eyeOffset = Model.IsEyeOffsetEnabled.Value ? SettingsService.Instance.CurrentSettings.CameraHeight : 0;
			return elevation + eyeOffset + delta;
		}

		private void SwitchCameraTo3D()
		{
			if (routine != null) {
				StopCoroutine(routine);
			}
			grid.Clear();
			MainCamera.cullingMask &= ~minimapLayer;
			headCamera.localPosition = new Vector3(0, lastLocalCameraHeight, 0);
			// After a double-click reposition with a selected level, the head lands at that
			// level's eye height, so the saved local head height is subtracted; otherwise the
			// saved height is kept.
			float camerInteractiveHeight = returnedByReposition && Model.SelectedLevel.Value != null ? LevelElevation(Model.SelectedLevel.Value) - lastLocalCameraHeight : lastIntercativeCameraHeight;
			// Must run while the camera is still orthographic, before it is switched to
			// perspective below, so the screen centre maps the same way as on the map.
			InteractiveCamera.position = GetWorldPositionByHeightFrom2D(camerInteractiveHeight, UnityHelpers.Width3d / 2f, UnityHelpers.Height3d / 2f);
			InteractiveCamera.rotation = lastInteractiveCameraRotation;
			headCamera.localRotation = lastCameraRotation;
			MainCamera.farClipPlane = lastCameraFar;

			MainCamera.orthographic = false;
			SwitchControls(true);
			MapScreen.Instance.IsMinimized = true;

			MainCamera.clearFlags = CameraClearFlags.Skybox;

			if (builder != null) {
				builder.DisableMapClipping();
			}
			// A reposition turns on fly mode, and the flag is cleared so the next exit starts
			// fresh.
			if (returnedByReposition) {
				FeaturesHlp.Instance.FlyMode = true;
			}
			returnedByReposition = false;

			SettingsService.Instance.CurrentSettings.IsMiniMapActivated.Value = false;
			// Clearing the model detaches its change handlers until the next entry.
			Model = null;
		}

		private void SwitchControls(bool enable)
		{
			controlsToSwitch.ForEach(control => control.enabled = enable);
		}

		private void LateUpdate()
		{
			if (FeaturesController.Instance.CurrentState != ScreensEnum.MAP_SCREEN) {
				return;
			}
			if (UIHelper.IsSomeInputFieldFocused) {
				return;
			}

			// A press that starts over UI is ignored for that frame, but a drag already in
			// progress continues.
			if ((Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) && UIHelper.IsAnyElementHovered) {
				return;
			}

			Drag();
			Click();
			DoubleClick();
			
			MapScreen.Instance.Repaint3d(MainCamera);
		}

		private void Drag()
		{
			// A multi-touch gesture cancels the drag, so the next single press starts from a new
			// origin.
			if (Input.touches.Length > 1) {
				wasDown = false;
				return;
			}

			if (Input.GetMouseButtonDown(dragButton) || Input.GetMouseButtonDown(0)) {
				wasDown = true;
				dragOrigin = UnityHelpers.ui3MousePosition;
				originMinimap = headCamera.localPosition;

				return;
			}

			if (Input.GetMouseButton(dragButton) || Input.GetMouseButton(0)) {
				if (wasDown) {
					Vector2 distance = UnityHelpers.ui3MousePosition - dragOrigin;
					if (distance.sqrMagnitude > dragThresholdSqr) {
						float beforeMove = headCamera.position.y;
						// The head moves against the mouse, scaled from pixels to units, so the
						// map follows the cursor.
						headCamera.localPosition = originMinimap - Pixel2Unit() * new Vector3(distance.x, 0, distance.y);
						// If the pan changed the world height, the camera is moved along its view
						// axis by that change over yCos; moving along the view axis leaves an
						// orthographic image unchanged.
						float deltaHeight = (headCamera.position.y - beforeMove) / yCos;
						headCamera.position += headCamera.forward * deltaHeight;
					}
					return;
				}
			}

			if (Input.GetMouseButtonUp(dragButton) || Input.GetMouseButtonUp(0)) {
				wasDown = false;
			}
		}

		/// <summary>
		/// A second press within 0.35 s and 40 px triggers a reposition; firstClickTime is reset so
		/// a third press starts a new pair.
		/// </summary>
		private void DoubleClick()
		{
			if (Input.GetMouseButtonDown(0)) {
				if (Time.time - firstClickTime > doubleClickInterval) {
					doubleClickOrigin = UnityHelpers.camera3dMousePosition;
					firstClickTime = Time.time;
				}
				else {
					firstClickTime = 0;
					if ((UnityHelpers.camera3dMousePosition - doubleClickOrigin).sqrMagnitude < doubleClickThresholdDistanceSqr) {
						RepositionByMouse();
					}
				}
			}
		}

		float mouseDownTime;
		bool holdingClick;

		/// <summary>
		/// A press and release shorter than 0.15 s, moving less than 10 px, interacts with the
		/// scene at the press position; Click and DoubleClick both see the same press.
		/// </summary>
		private void Click()
		{
			if (Input.GetMouseButtonDown(0)) {
				clickPos = UnityHelpers.camera3dMousePosition;
				mouseDownTime = Time.time;
				holdingClick = true;
			}
			if (holdingClick && Input.GetMouseButtonUp(0)) {
				if (Time.time - mouseDownTime < 0.15f) {
					if (((Vector2)UnityHelpers.camera3dMousePosition - clickPos).sqrMagnitude < 10 * 10) {
						var scene = Scene.vimRoot;
						if (scene != null) {
							scene.InteractWithScene(clickPos);
						}
					}
				}
				holdingClick = false;
				mouseDownTime = 0;
			}
		}

		private void RepositionByMouse()
		{
			Statistics.AddStat(vim.StatActionType.DoubleClick);
			Vector3 clickOnCameraScreen = UnityHelpers.camera3dMousePosition;
			InteractiveCamera.position = GetWorldPositionByHeightFrom2D(lastIntercativeCameraHeight, clickOnCameraScreen.x, clickOnCameraScreen.y);
			// SwitchCameraTo3D reads this flag to choose the landing height and to turn on fly
			// mode.
			returnedByReposition = true;
			FeaturesController.Instance.RevertState();
		}

		private float Pixel2Unit()
		{
			// Orthographic size is half the view height, so with size 108 and a 1080 px screen one
			// pixel is 0.2 units.
			return 2f * MainCamera.orthographicSize / UnityHelpers.ui3ScreenHeight;
		}


		private Vector3 GetWorldPositionByHeightFrom2D(float height, float screenX, float scrennY)
		{
			// Depth along the tilted view from the head down to the target height: a head at Y
			// 900, a height of 100 and yCos 0.992 give about 806.5; Y is then forced exactly to
			// the height.
			float zc = (headCamera.position.y - height) / yCos;
			Vector3 result = MainCamera.ScreenToWorldPoint(new Vector3(screenX, scrennY, zc));
			result.y = height;
			return result;
		}

		#region consumer
		void IConsumer.Consume(IReusableData inputData)
		{
			// The data is marked fully consumed whether or not any hotkey trigger matched.
			Strategy.Consume(inputData, triggers);
			inputData.ConsumeAllData();
		}

		void IConsumer.Fill(Input2Log log)
		{
			log.Add("Map");
			TriggerData.Fill(log, triggers);
		}
		#endregion

		public bool IsActive {
			get { return MapScreen.Instance != null && MapScreen.Instance.IsVisible; }
		}
	}

}
