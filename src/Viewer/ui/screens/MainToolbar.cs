/*
 * Runs the viewer's main toolbar: each button's click callback opens a screen or toggles a panel
 * in the shared right panel, and most of the same actions are bound to keyboard triggers that
 * Consume matches input against. Start subscribes Repaint to scene load and project change events,
 * and subscribes RefreshToggleButtons to the right panel's child changes. As a result, the passive
 * flags follow what the loaded scene and project offer, and the toggle highlights follow which
 * panel is open. Start must run before Consume or Fill, since it builds the trigger list.
 */
using amazon.lib;
using application.logic;
using application.rendering;
using application.settings;
using collaboration;
using iGUI;
using input2;
using IglooEditor;
using layers;
using measure.logic;
using section;
using sharing;
using System;
using System.Collections.Generic;
using UnityEngine;
using ralveto;
using vim;
using vim4;

using vr_manager;
using aux;
using ui5;
using ui.common;

namespace ui.screens
{
	public class MainToolbar : MonoBehaviour, IToggleConsumer, IConsumer
	{
		#region UI items

		[SerializeField] private AddMarkerButton addMarker;
		[SerializeField] private AddMarkerButton stampsBtn;
		[SerializeField] private Area rullerMode;
		[SerializeField] private Area mapMode;
		[SerializeField] private Area sectionCut;
		[SerializeField] private ToggleButton viewPoints;
		[SerializeField] private ToggleButton rooms;
		[SerializeField] private ToggleButton objects;
		[SerializeField] private ToggleButton phases;
		[SerializeField] private ToggleButton cameraShare;
		[SerializeField] private Area video;

		#endregion

		/// <summary>
		/// Every panel toggle below goes through this one Child slot, so opening a panel puts it in
		/// place of whatever the slot held.
		/// </summary>
		private RightPanel rightPanel { get { return Singleton<RightPanel>.Instance; } }

		#region Event Handlers

		public iGUIElement Holder { get; private set; }
		public bool IsVisible { get { return Holder.IsVisible(); } }

		protected virtual void Start() {

			// Holder must be set first, because IsVisible and IToggleConsumer.IsActive read it.
			Holder = GetComponent<iGUIElement>();

			// On macOS players the video button is made passive, while its Ctrl+T trigger is still
			// created in InitHotkeys.
			if (UnityEngine.Application.platform == RuntimePlatform.OSXPlayer) {
				video.Passive = true;
			}


			viewPoints.clickCallback += ToggleViewPoints;
			rullerMode.clickCallback += SwitchOnRullerMode;
			mapMode.clickCallback += SwitchOnMapMode;
			sectionCut.clickCallback += SwitchOnSectionCut;
			objects.clickCallback += ToggleCategories;
			phases.clickCallback += TogglePhases;
			rooms.clickCallback += ToggleRooms;
			video.clickCallback += ShowTrackerRecorder;
			cameraShare.clickCallback += ToggleCameraShare;

			addMarker.onCreateMarker += OnCreateIssue;
			stampsBtn.onCreateMarker += OnCreateStamp;


			if (VRManager.VRForced) {
				mapMode.setEnabled(false);
				sectionCut.setEnabled(false);
			}

			// Repaint runs on scene load and on any project switch or property change, because the
			// passive flags depend on the scene contents and on whether the project is local.
			SceneLoader.Instance.SceneLoaded += Repaint;

			LoadedProject.OnProjectWasChanged += delegate(Project from, Project to) { Repaint(); };
			LoadedProject.OnProjectPropertiesWereChanged += delegate(Project project) { Repaint(); };

			// Only the toggle highlights depend on the right panel's child, so panel changes call
			// the lighter RefreshToggleButtons instead of Repaint.
			rightPanel.ChildChanged += HandleRightPanelChildChanged;
			Repaint();

			// Triggers are built last; until this call the triggers field is null.
			InitHotkeys();
		}

		/// <summary>
		/// Reports the toolbar as active only while its holder element is visible.
		/// </summary>
		bool IToggleConsumer.IsActive {
			get {
				return IsVisible;
			}
		}

		void IConsumer.Consume(IReusableData inputData) {
			Strategy.Consume(inputData, triggers);
		}

		void IConsumer.Fill(Input2Log log) {
			log.Add("Toolbar");
			TriggerData.Fill(log, triggers, true);
		}
		#endregion

		#region InputLogic
		List<TriggerData> triggers;
		/// <summary>
		/// The Ctrl+G toggle trigger comes first, then one trigger per toolbar area; phases and
		/// cameraShare get no hotkey.
		/// </summary>
		void InitHotkeys() {

			triggers = new List<TriggerData>();
			triggers.Add(GetTrigger_Igloo());

			// Dictionary.Add throws on a duplicate key, so every area must be distinct, including
			// the ones returned by the two marker buttons. Example: Ctrl+M opens the ruler while
			// plain M opens the map.
			var actionHotKeys = new Dictionary<Area, HotKeyConfig>();
			actionHotKeys.Add(addMarker.GetAreaForHotKey(), Input2.createIssueConfig);
			actionHotKeys.Add(stampsBtn.GetAreaForHotKey(), Input2.createStampConfig);
			actionHotKeys.Add(rullerMode, new HotKeyConfig(KeyCode.M, KeyCode.LeftControl));
			actionHotKeys.Add(mapMode, new HotKeyConfig(KeyCode.M));
			actionHotKeys.Add(sectionCut, new HotKeyConfig(KeyCode.X, KeyCode.LeftControl));
			actionHotKeys.Add(video, new HotKeyConfig(KeyCode.T, KeyCode.LeftControl));
			actionHotKeys.Add(viewPoints, new HotKeyConfig(KeyCode.W, KeyCode.LeftControl));
			actionHotKeys.Add(objects, new HotKeyConfig(KeyCode.B, KeyCode.LeftControl));
			actionHotKeys.Add(rooms, new HotKeyConfig(KeyCode.R, KeyCode.LeftControl));

			foreach(var kvHot in actionHotKeys) {
				triggers.Add(
					TriggerData.Generate(kvHot.Key, kvHot.Value)
				);
			}

		}

		TriggerData GetTrigger_Igloo() {
			var igloo_On = new HotKeyConfig(KeyCode.G, KeyCode.LeftControl);
			return new TriggerData("Toggle Igloo", ToggleIgloo, igloo_On);
		}
		#region ile_igloo
		/// <summary>
		/// Calls SwitchIglooController only when the controller exists and iglooModeIsActive is
		/// already set; otherwise Ctrl+G does nothing.
		/// </summary>
		void ToggleIgloo() {
			var iglooControler = Singleton<ViewerIglooControllerBridge>.Instance;
			if (iglooControler != null && iglooControler.iglooModeIsActive)
				iglooControler.SwitchIglooController();
		}
		#endregion

		#endregion

		void HandleRightPanelChildChanged(IPanelChild arg1, IPanelChild arg2) {
			RefreshToggleButtons();
		}

		void Repaint() {
			// A button goes passive when the scene lacks that content, and stays active while
			// there is no SceneBuilder yet. Example: a scene with collisions but no rooms leaves
			// objects active and makes rooms passive.
			rooms.Passive = SceneBuilder.Instance != null ? !SceneBuilder.Instance.IsExistRooms : false;
			phases.Passive = SceneBuilder.Instance != null ? !SceneBuilder.Instance.IsExistPhases : false;
			objects.Passive = SceneBuilder.Instance != null ? !SceneBuilder.Instance.IsExistCollisions : false;
			// Camera sharing needs a live connection and a loaded project that is not local;
			// failing any one of these makes the button passive.
			cameraShare.Passive = !Web.LastConnected || LoadedProject.Instance == null || LoadedProject.Instance.IsLocal;
			RefreshToggleButtons();
		}

		void RefreshToggleButtons() {
			viewPoints.CurrentState = ViewpointsTreePanel.Instance.IsVisible ? 1 : 0;
			// Rooms shows as on while either the rooms window or the layer items window is
			// visible.
			rooms.CurrentState = Singleton<RoomsWindow>.Instance.Visible || Singleton<LayerItemsWindow>.Instance.Visible ? 1 : 0;
			objects.CurrentState = SceneObjectTreePanel.Instance.IsVisible ? 1 : 0;
			cameraShare.CurrentState = Singleton<CollaborationListOfUsers>.Instance.Visible ? 1 : 0;
			phases.CurrentState = PhasesPanel.Instance.IsVisible ? 1 : 0;
		}

		/// <summary>
		/// A second click closes the window through FireClosed instead of clearing Child. Opening
		/// it also starts object loading, switches the layer items window to rooms view and records
		/// a statistic.
		/// </summary>
		void ToggleRooms() {
			if (rightPanel.Child == Singleton<RoomsWindow>.Instance) {
				rightPanel.Child.FireClosed();
				return;
			}
			rightPanel.Child = Singleton<RoomsWindow>.Instance;
			Singleton<RoomsWindow>.Instance.StartLoadingObjects();
			Singleton<LayerItemsWindow>.Instance.SetMode(LayerItemsWindow.Mode.RoomsView);
			Statistics.AddStat(StatActionType.ROOMS_BUTTON_CLICK);
		}

		void ToggleCategories() {
			// Categories and phases close by clearing Child directly; opening the object tree
			// first un-minimizes it.
			if (rightPanel.Child == SceneObjectTreePanel.Instance.ui3Panel) {
				rightPanel.Child = null;
				return;
			}
			SceneObjectTreePanel.Instance.IsMinimized = false;
			rightPanel.Child = SceneObjectTreePanel.Instance.ui3Panel;
		}

		void TogglePhases() {
			if (rightPanel.Child == PhasesPanel.Instance.ui3Panel) {
				rightPanel.Child = null;
				return;
			}
			rightPanel.Child = PhasesPanel.Instance.ui3Panel;
		}

		void ToggleCameraShare() {
			if (rightPanel.Child == Singleton<CollaborationListOfUsers>.Instance) {
				rightPanel.Child.FireClosed();
				return;
			}
			rightPanel.Child = Singleton<CollaborationListOfUsers>.Instance;
		}

		void ToggleViewPoints() {
			if (rightPanel.Child == ViewpointsTreePanel.Instance.ui3Panel) {
				rightPanel.Child.FireClosed();
				return;
			}
			rightPanel.Child = ViewpointsTreePanel.Instance.ui3Panel;
		}

		void OnCreateIssue() {
			Singleton<SceneScreen>.Instance.CreateNewIssue();
		}

		void OnCreateStamp() {
			// Entering stamp mode is wrapped so the highlight selection is saved and restored
			// around it.
			SaveTooltipSelectionOnAction(() => {
				Singleton<SceneScreen>.Instance.HandleEnterStampMode(false);
			});
		}

		void ShowTrackerRecorder() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.TRACK_RECORDER_SCREEN;
		}

		void SwitchOnRullerMode() {
			// Measuring needs collisions; without them the user gets a warning and the current
			// screen stays.
			if (Singleton<FeaturesHlp>.Instance.AreCollisionsPresent)
				Singleton<FeaturesController>.Instance.ChangeCurrentState(ScreensEnum.RULER_SCREEN);
			else
				Trace.Warning(UserText.theCollisionsForThisProjectWereTurnedOffInTheEditorForOptimizationPurposesSoItIsNotPossibleToMeasureAnyDistance);
		}

		void SwitchOnMapMode() {
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.MAP_SCREEN;
		}

		void SwitchOnSectionCut() {
			SaveTooltipSelectionOnAction(()=> {
				// The highlighted objects are copied before acting, so the box cut gets its own
				// dictionary. With three highlighted objects, a box cut over those three opens;
				// with none, the plain section cut screen is shown.
				var objects = new Dictionary<SceneBuilder.Obj, ObjectHighlighter.HighlightColor>(Singleton<ObjectHighlighter>.Instance.CurrentHighlightedObjects);
				if (objects.Count > 0) {
					LSingleton<Manager>.Instance.OpenWithBoxCut(new Manager.BoxOverObjectsData() { objects = objects });
				} else
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SECTION_CUT;

			});

		}

		/// <summary>
		/// Saves the highlighter's selection only if a tooltip is active or the object tree is
		/// visible, runs act, then restores the saved selection. A null act is skipped, but the
		/// save and restore still happen.
		/// </summary>
		public static void SaveTooltipSelectionOnAction (Action act) {

			var highlighter = Singleton<ObjectHighlighter>.Instance;
			bool savedOrientation = false;
			
			if (Singleton<ToolTip>.Instance.IsActive || SceneObjectTreePanel.Instance.IsVisible) {
				savedOrientation = true;
				highlighter.SaveCurrentSelection();
			}

			act?.Invoke();

			if (savedOrientation)
				highlighter.RestoreSavedSelection();

		}

		void ChangeUser() {
			Singleton<ProfileScreen>.Instance.Minimized = false;
		}
	}
}
