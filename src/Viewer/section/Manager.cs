/*
 * Owns the section cut feature and switches it between modes: minimized, regular and issue-edit
 * variants of box and plane cuts, and a three-step sheet flow (pick a plane, position a viewport,
 * set box bounds). Each getter builds a new mode and wires its events back to Manager methods.
 * ChangeCurrentMode closes the old mode, builds the new one, refreshes the toolbar and then
 * activates it. Screen changes from FeaturesController drive opening and minimizing, SceneBuilder
 * clipping events are passed to the current mode, and hotkey input runs through a private consumer
 * queue.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;
using input2;

namespace section
{
	public class Manager : IToggleConsumer, IConsumer
	{
		Context context;
		/// <summary>
		/// Null only until the constructor's first ChangeCurrentMode; several members call into it
		/// without a null check.
		/// </summary>
		IMode currentMode;
		public bool IsVisible =>
			currentMode != null &&
			currentMode.IsVisible;

		/// <summary>
		/// Holds only the section view; Consume and Fill are forwarded to it.
		/// </summary>
		ConsumersQueueAll queue;

		bool IToggleConsumer.IsActive => IsVisible;

		/// <summary>
		/// Objects paired with highlight colors; a null or empty dictionary counts as having no
		/// objects.
		/// </summary>
		public class BoxOverObjectsData
		{
			public Dictionary<SceneBuilder.Obj, ObjectHighlighter.HighlightColor> objects;
			public bool HasObjects()
			{
				return objects != null && objects.Count > 0;
			}
		}



		public void OpenWithBoxCut(BoxOverObjectsData putBoxOverObjectsData)
		{
			// If setting SECTION_CUT raises ProcessStateChanging, that handler finds the mode
			// already visible and leaves it alone.
			ChangeCurrentMode(() => SectionBoxModeRegular_Getter(putBoxOverObjectsData));
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SECTION_CUT;
		}

		public void ClearCut()
		{
			currentMode.ClearCut();
		}

		public void OpenForIssueEdit(NN<MarkerComponent> issue)
		{
			// A clash issue with no box cut present gets its box set from the issue data first. So
			// a clash issue always opens in box mode, and a non-clash issue uses the box only when
			// a box cut already exists.
			bool backupIsClash = MarkersHelper.HasClashes(issue.nn.data);

			if (backupIsClash && !SceneBuilder.IsBoxCutPresentProp.Value)
				context.box.SetSectionBox(issue.nn.data);

			if (SceneBuilder.IsBoxCutPresentProp.Value || backupIsClash)
				OpenBoxWithIssue(issue);
			else
				OpenPlaneWithIssue(issue);

			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SECTION_CUT;
		}



		public void PlaceThisSheetIn3D(SheetEditInput inputData)
		{
			// With a sheet document the viewport flow starts; without one it falls back to the
			// regular plane mode.
			if (inputData.sheetDoc != null)
				ChangeCurrentMode(() => SectionPlaneModeViewportInit_Getter(inputData));
			else
				EnterPlaneRegularMode();

			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SECTION_CUT;
		}



		public Manager()
		{
			// The context is filled before the first ChangeCurrentMode, since the minimized mode
			// and ChangeCurrentMode read the view, box and toolbar connection.
			context = new Context();
			var toolbarConnection = new MainBottomToolbar.Connection();
			toolbarConnection.visible = true;
			toolbarConnection.walkVisible = true;
			toolbarConnection.gyroscopeVisible = true;
			toolbarConnection.viewpointVisible = true;
			toolbarConnection.cameraButtonsVisible = true;
			var viewBlock = new MainBottomToolbar.ViewBlock();
			viewBlock.SetSceneButtonsVisible();
			viewBlock.showIssueBubblesToggle3D = true;
			viewBlock.toolbar3d = true;
			toolbarConnection.viewBlock = viewBlock;
			toolbarConnection.OnCreateViewpoint += AddViewpoint;
			context.toolbarConnection = toolbarConnection;
			context.view = aux.Singleton<SectionUI>.Instance;
			context.box = aux.Singleton<SectionBoxModel>.Instance;
			context.plane = aux.Singleton<SectionPlaneModel>.Instance;
			ChangeCurrentMode(MinimizedMode_Getter);

			SceneBuilder.ClippingModeChanged += SceneBuilder_ClippingModeChanged;
			SceneBuilder.ClippingChanging += SceneBuilder_ClippingChanging;

			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;

			// On project unload, section clipping is turned off if a scene builder still exists.
			LoadedProject.OnProjectWillUnloaded += (project, b) =>
			{
				if (SceneBuilder.Instance != null)
					SceneBuilder.Instance.DisableSectionClipping(false);
			};

			InitHotkeys();
		}

		private void InitHotkeys()
		{
			context.view.InitHotkeys();
			queue = new ConsumersQueueAll("Section Cut", true);
			queue.Register(context.view);
			// Manager registers itself as main logic, so input reaches the section view only
			// through its Consume and Fill.
			aux.LSingleton<Input2>.Instance.RegisterMainLogic(this);
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			queue.Consume(inputData);
		}

		void IConsumer.Fill(Input2Log log)
		{
			queue.Fill(log);
		}

		private void SceneBuilder_ClippingChanging(bool clipping)
		{
			// The plane model's sheet is dropped once no plane cut remains, unless the current
			// mode allows a sheet without one.
			if (!currentMode.AllowsSheetApartFromPlaneCut && !SceneBuilder.IsPlaneCutPresentProp.Value)
				context.plane.ClearSheet();
		}

		ModeMinimized MinimizedMode_Getter()
		{
			return new ModeMinimized(context);
		}

		private void EnterBoxRegularMode()
		{
			ChangeCurrentMode(SectionBoxModeRegular_Getter);
		}

		BoxModeRegular SectionBoxModeRegular_Getter()
		{
			return SectionBoxModeRegular_Getter(null);
		}

		private BoxModeRegular SectionBoxModeRegular_Getter(BoxOverObjectsData putBoxOverObjectsData)
		{
			// The regular box and plane modes point their toggle and switched-away events at each
			// other, so the user can flip between the two cut types.
			var mode = new BoxModeRegular(context, putBoxOverObjectsData);
			mode.OnClose += CloseButton;
			mode.OnCreateMarker += HandleOnCreateNewIssue;
			mode.OnTogglePlaneCube += EnterPlaneRegularMode;
			mode.OnSomeoneSwitchedToPlaneCut += EnterPlaneRegularMode;
			return mode;
		}



		private void OpenBoxWithIssue(NN<MarkerComponent> issue)
		{
			ChangeCurrentMode(() => SectionBoxModeEditIssue_Getter(issue));
		}

		BoxModeEditIssue SectionBoxModeEditIssue_Getter(NN<MarkerComponent> issue)
		{
			// The issue is captured in lambdas, so toggling between box and plane keeps editing
			// the same issue; done and cancel both lead back to the issue tracker.
			var mode = new BoxModeEditIssue(context, MarkersHelper.HasClashes(issue.nn.data));
			mode.OnCancel += CancelIssueEdit;
			mode.OnDone += () => UpdateIssue3DWithSection(issue);
			mode.OnTogglePlaneCube += () => OpenPlaneWithIssue(issue);
			mode.OnSomeoneSwitchedToPlaneCut += () => OpenPlaneWithIssue(issue);
			return mode;
		}



		private void EnterPlaneRegularMode()
		{
			ChangeCurrentMode(SectionPlaneModeRegular_Getter);
		}

		private PlaneModeRegular SectionPlaneModeRegular_Getter()
		{
			var mode = new PlaneModeRegular(context);
			mode.OnClose += CloseButton;
			mode.OnCreateMarker += HandleOnCreateNewIssue;
			mode.OnTogglePlaneCube += EnterBoxRegularMode;
			mode.OnSomeoneSwitchedToBoxCut += EnterBoxRegularMode;
			return mode;
		}

		private void OpenPlaneWithIssue(NN<MarkerComponent> issue)
		{
			ChangeCurrentMode(() => SectionPlaneModeEditIssue_Getter(issue));
		}

		PlaneModeEditIssue SectionPlaneModeEditIssue_Getter(NN<MarkerComponent> issue)
		{
			var mode = new PlaneModeEditIssue(context);
			mode.OnCancel += CancelIssueEdit;
			mode.OnDone += () => UpdateIssue3DWithSection(issue);
			mode.OnTogglePlaneCube += () => OpenBoxWithIssue(issue);
			mode.OnSomeoneSwitchedToBoxCut += () => OpenBoxWithIssue(issue);
			return mode;
		}



		private PlaneModeViewportInit SectionPlaneModeViewportInit_Getter(SheetEditInput inputData)
		{
			var mode = new PlaneModeViewportInit(context);
			mode.OnCancel += CancelViewportInit;
			// Picking a plane moves the flow on to positioning the viewport from that plane.
			mode.OnDone += (plane) => DoneViewportInit(inputData, plane);
			return mode;
		}

		private void DoneViewportInit(SheetEditInput inputData, Plane plane)
		{
			ChangeCurrentMode(() => SectionPlaneModeViewportPositiont_Getter(inputData, plane));
		}

		private void CancelViewportInit()
		{
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
		}

		/// <summary>
		/// This overload rebuilds positioning from an existing viewport when bounds editing is
		/// cancelled; the Plane overload below starts it from the picked cut plane.
		/// </summary>
		PlaneModeViewportPosition SectionPlaneModeViewportPositiont_Getter(SheetEditInput inputData, SViewPort viewport)
		{
			var mode = new PlaneModeViewportPosition(context, inputData, viewport);
			InitMode(mode);
			return mode;
		}

		PlaneModeViewportPosition SectionPlaneModeViewportPositiont_Getter(SheetEditInput inputData, Plane cutPlane)
		{
			var mode = new PlaneModeViewportPosition(context, inputData, cutPlane);
			InitMode(mode);
			return mode;
		}

		void InitMode(PlaneModeViewportPosition mode)
		{
			// Cancelling positioning restarts through PlaceThisSheetIn3D with the same input,
			// which goes back to plane selection because a sheet is present.
			mode.OnCancel += PlaceThisSheetIn3D;
			mode.OnDone += ViewportPosition_OnDone;
		}

		private void ViewportPosition_OnDone(SheetEditInput inputData, SViewPort newViewport, Marker.Bind3d bind)
		{
			ChangeCurrentMode(() => SectionBoxModeEditViewportBounds_Getter(inputData, newViewport, bind));
		}

		BoxModeEditViewportBounds SectionBoxModeEditViewportBounds_Getter(SheetEditInput inputData, SViewPort viewport, Marker.Bind3d bind)
		{
			var mode = new BoxModeEditViewportBounds(context, inputData, viewport);
			mode.OnDone += (upper, lower) => CompleteSheetCreation(inputData, viewport, bind, upper, lower);
			// Cancelling bounds returns to positioning with the viewport made in the previous
			// step, not with the original plane.
			mode.OnCancel += () => ChangeCurrentMode(() => SectionPlaneModeViewportPositiont_Getter(inputData, viewport));
			return mode;
		}

		private void CompleteSheetCreation(SheetEditInput inputData, SViewPort newViewport, Marker.Bind3d bind, float upper, float lower)
		{
			// sheetDoc is dereferenced without a check; this path is reached only through the
			// viewport flow, which PlaceThisSheetIn3D starts only when a sheet exists.
			var theSheet = inputData.sheetDoc;

			if (theSheet.sheet.viewPorts == null)
				theSheet.sheet.viewPorts = new List<SViewPort>();

			// upper and lower become finite top and bottom cut offsets of the new viewport's view
			// range.
			newViewport.userViewRange = new UserViewRange
			{
				LevelTop = new UserRangeData { CutOffset = upper, isUnlimited = false },
				LevelBottom = new UserRangeData { CutOffset = lower, isUnlimited = false }
			};

			theSheet.sheet.viewPorts.Add(newViewport);
			theSheet.UpdateSSheet(theSheet.sheet);

			// A null bind leaves the sheet's binding untouched.
			if (bind != null)
				theSheet.SetBinding(bind.SceneId);

			aux.Singleton<Markers2>.Instance.HandleNewPortAddedToTheSheet(theSheet);
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
		}



		/// <summary>
		/// Detects reentrant mode changes; a nested call is only logged and still proceeds.
		/// </summary>
		bool IsChangingState = false;

		private void ChangeCurrentMode(System.Func<IMode> modeGetter)
		{
			// Visibility before the switch is kept so that statistics sending is toggled only when
			// it flips, for example from minimized (false) to a box mode (true).
			bool backupIsVisible = IsVisible;

			if (IsChangingState)
				Debug.LogError("Change ISectionMode recursive");

			IsChangingState = true;

			// The old mode is closed before the new one is built because every mode subscribes to
			// the same shared view and models.
			if (currentMode != null)
				currentMode.Close();

			currentMode = modeGetter();

			if (IsVisible != backupIsVisible)
			{
				context.box.ToggleSendStatOnAction(IsVisible);
				context.plane.ToggleSendStatOnAction(IsVisible);
			}

			// The clear-section flag follows the new mode, the block is written back, and
			// CallChange pushes it to the toolbar.
			var block = context.toolbarConnection.viewBlock;
			block.clearSection = currentMode.IsClearSectionVisible;
			context.toolbarConnection.viewBlock = block;
			context.toolbarConnection.CallChange();
			// The flag is cleared before Activate, so a mode switch started during activation is
			// not logged as recursive.
			IsChangingState = false;
			currentMode.Activate();
		}

		protected void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			// Message and modal boxes sit over the current screen and leave the section mode as it
			// is.
			if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
				return;

			bool shouldBeOn = to == application.logic.ScreensEnum.SECTION_CUT;

			// A switch happens only when visibility disagrees with the target screen. Entering
			// SECTION_CUT picks box or plane by whether a box cut exists, and leaving it
			// minimizes.
			if (IsVisible != shouldBeOn)
				if (shouldBeOn)
				{
					if (SceneBuilder.IsBoxCutPresentProp.Value)
						ChangeCurrentMode(SectionBoxModeRegular_Getter);
					else
						ChangeCurrentMode(SectionPlaneModeRegular_Getter);
				}
				else
					ChangeCurrentMode(MinimizedMode_Getter);
		}

		private void HandleOnCreateNewIssue()
		{
			// If issue creation is skipped, the screen returns to SECTION_CUT.
			System.Action onSkip = () =>
			{
				aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SECTION_CUT;
			};

			ui.screens.SceneScreen.CreateNewIssue(null, onSkip);
		}

		public void AddViewpoint()
		{
			Statistics.AddStat(StatActionType.AddViewpoint, "initiator", "section_cut");
			aux.DocumentHelper.CreateNewViewpoint();
		}

		private void SceneBuilder_ClippingModeChanged()
		{
			currentMode.HandleClippingModeChanged();
		}

		private void CancelIssueEdit()
		{
			aux.Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();
			aux.Singleton<Markers2>.Instance.SetCurrentMarkerView(Markers2.Reposition.DONT);
		}

		private void UpdateIssue3DWithSection(NN<MarkerComponent> issue)
		{
			aux.Singleton<ui.screens.SceneScreen>.Instance.OpenWithIssueTracker();
			aux.Singleton<ui.screens.SceneScreen>.Instance.EditIssue3d(issue.nn);
		}

		void CloseButton()
		{
			// If this state change raises ProcessStateChanging, the section feature is minimized
			// there.
			aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SCENE_SCREEN;
		}
	}
}
