/*
 * Drives the 3D stamps screen: it owns one current IStampMode3D and swaps it through SetMode,
 * which closes the old mode, builds the new one and applies its flags to the list, the filters
 * dropdown, the gesture system and the stamps UI. FeaturesController state changes trigger Enter
 * and Exit, and gesture calls and input are passed on to the current mode. Modes built by the
 * getter methods have their events wired back here. Finishing a placement takes a screenshot,
 * creates the issue, then either selects it or starts placing the same stamp again. Texture
 * editing switches to a drawing mode and returns to selection when the markup editor finishes or
 * cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static vim.Marker;
using vim.Stamps;

public class StampsMode3D : IGestureHandler, input2.IToggleConsumer {
	/// <summary>
	/// Passed to ManageStampsLogic so it knows which screen to return to.
	/// </summary>
	const ManageStampsUI.ReturnMode mode = ManageStampsUI.ReturnMode.STAMPS_3D;
	/// <summary>
	/// Passed with chat returns and attachment viewers so they can come back to this screen's chat.
	/// </summary>
	const Markers2.eGoBackToChatModes chatMode = Markers2.eGoBackToChatModes.Stamps3D;

	public IGetEventedProperty<bool> VisibleProp { get { return isVisible; } }

	/// <summary>
	/// Starts as an empty mode so SetMode can call Close on it; every getter passed to SetMode here
	/// returns a new, non-null mode.
	/// </summary>
	private IStampMode3D currentMode = new EmptyStamp3DMode();


	private StampsMode3DUI stampsUI;
	private StampsListUI stampsList;

	application.logic.ScreensEnum thisScreenEnum = application.logic.ScreensEnum.STAMPS_3D_SCREEN;
	private EventedProperty<bool> isVisible = new EventedProperty<bool>();

	/// <summary>
	/// Makes the list-mode statistic go out at most once for this instance, even across repeated
	/// entries.
	/// </summary>
	private bool sentListModeEventThisLaunch;
	/// <summary>
	/// Created on first use and reused by every later creating mode.
	/// </summary>
	private SceneStampPositionningGO bubble;

    private input2.ConsumersQueueAll queue;

    /// <summary>
    /// The list event subscriptions made here are never removed, so they stay active whether or not
    /// the screen is visible.
    /// </summary>
    public StampsMode3D() {
		var featuresController = aux.Singleton<application.logic.FeaturesController>.Instance;
		featuresController.CurrentStateChanged += ProcessStateChanging;

		stampsUI = aux.Singleton<StampsMode3DUI>.Instance;
		stampsList = stampsUI.list;

		var guiSystem = stampsUI.gestureSystem;
		guiSystem.Refresh(new List<IGestureHandler>() { this, stampsUI.guiBlockers, stampsUI.guiBlockers5, IGUIMessageGestureBlocker.Instance });

		stampsList.OnStampClickedForCreation += List_OnStampClicked;
		stampsList.OnCreateStamp += OpenManageStampsAndCreateNewTemplate;
		stampsList.OnManageStamps += OpenManageStamps;
		stampsList.OnAddDemoStamps += AddDemoStamps;

		InitHotkeys();
	}

    /// <summary>
    /// Input reaches this consumer only while the screen is visible.
    /// </summary>
    bool input2.IToggleConsumer.IsActive {
        get {
			return isVisible.Value;
		}
    }

    /// <summary>
    /// The queue holds one consumer that looks up currentMode at consume time, so swapping modes
    /// needs no re-registration.
    /// </summary>
    private void InitHotkeys() {
		queue = new input2.ConsumersQueueAll("Stamp Mode 3d", true);
		queue.Register(GenerateCurrentModeConsumer());

		aux.LSingleton<input2.Input2>.Instance.RegisterMainLogic(this);
    }

	private input2.IToggleConsumer GenerateCurrentModeConsumer() {
		return new input2.CutomConsumer(null, ConsumeByCurrentMode, null);
	}

	private void ConsumeByCurrentMode(input2.IReusableData inputData) {
		if (currentMode != null)
			currentMode.Consume(inputData);
	}

    void input2.IConsumer.Consume(input2.IReusableData inputData) {
		queue.Consume(inputData);
    }

    /// <summary>
    /// Fill is answered by the stamps UI, not by the queue.
    /// </summary>
    void input2.IConsumer.Fill(input2.Input2Log log) {
		stampsUI.Fill(log);
	}

    /// <summary>
    /// Navigation is blocked only while visible and only if the current mode disallows it.
    /// </summary>
    public bool BlocksNavigation() {
		return isVisible.Value && !currentMode.IsNavigationAllowed;
	}

    public bool IsSceneBlockClick() {
		return isVisible.Value && currentMode.IsSceneBlockClick;
	}

	public bool IsSceneClickHandler() {
		return isVisible.Value && currentMode.IsSceneClickHandler;
	}

	public void HandleClickInScene(MarkerComponent issue = null) {
		currentMode.HandleClick(issue);
	}

    /// <summary>
    /// Entering with default data opens selection mode with nothing selected.
    /// </summary>
    public void Enter() {
		Enter(default(SelectStampMode3D.SpecificOpenData));
	}

	/// <summary>
	/// isVisible is set before CurrentState is assigned, so if that assignment calls back into
	/// ProcessStateChanging, the states already match and Enter does not run twice.
	/// </summary>
	public void Enter(SelectStampMode3D.SpecificOpenData data) {
		SetThisScreenState();
		SetMode(() => SelectionModeGetter(data));
		SubscribeOnEnter();

		Statistics.AddStat(vim.StatActionType.S3DMODEL_ENTER, null);

		aux.Singleton<IssueFiltersPanel>.Instance.Toggle3dStampsOnlyFilter(true);
		TogglePresetFiltersActive(true);

		if (!sentListModeEventThisLaunch) {
			sentListModeEventThisLaunch = true;
			SendUsingListMode();
		}
		aux.Singleton<TouchControllerBorderModificator>.Instance.ToggleBorderShift(true);
	}

    /// <summary>
    /// Swapping to the empty mode closes the selection or creation mode and applies the empty
    /// mode's UI flags before the filters are detached.
    /// </summary>
    private void Exit() {
		Unsubscribe();
		SetMode(EmptyModeGetter);
		TogglePresetFiltersActive(false);
		isVisible.Value = false;
		aux.Singleton<IssueFiltersPanel>.Instance.Toggle3dStampsOnlyFilter(false);

		aux.Singleton<TouchControllerBorderModificator>.Instance.ToggleBorderShift(false);
	}

    /// <summary>
    /// Acts only on a change: leaving STAMPS_3D_SCREEN for another screen calls Exit, and entering
    /// it from another screen calls Enter.
    /// </summary>
    private void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) {
		if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX)
			return;  //we assume that messages do not changed the issue view
		var toIsVisible = to == thisScreenEnum;
		if (toIsVisible != isVisible.Value) {
			if (toIsVisible) {
				Enter();
			} else {
				Exit();
			}
		}
	}

	private void SetThisScreenState() {
		isVisible.Value = true;
		aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = thisScreenEnum;
	}

	/// <summary>
	/// The old mode is closed before the new one is built, so it has unsubscribed and cleared its
	/// selection before the new constructor selects anything.
	/// </summary>
	private void SetMode(Func<IStampMode3D> modeCreator) {
		currentMode.Close();
		currentMode = modeCreator();
		stampsList.ToggleVisible(currentMode.IsListVisible);
		stampsUI.bottomToolbar.SetVisibleDropDown(currentMode.IsFiltersVisible);
		stampsUI.gestureSystem.SetActive(currentMode.IsGestureSystemActive, true);
		if (currentMode.UIShouldBeVisible) {
			stampsUI.Open();
		} else {
			stampsUI.Close();
		}
	}

	/// <summary>
	/// COLLAPSED maps to the extended-mode statistic and FULL_GRID to the expert one; any other
	/// list mode keeps the default.
	/// </summary>
	private void SendUsingListMode() {
		var mode = stampsList.GetCurrentMode();
		vim.StatActionType statType = vim.StatActionType.LS_3DMODEL_DEFAULT_MODE;
		switch (mode) {
			case StampsListUI.ListMode.COLLAPSED:
				statType = vim.StatActionType.LS_3DMODEL_EXTENDED_MODE;
				break;
			case StampsListUI.ListMode.FULL_GRID:
				statType = vim.StatActionType.LS_3DMODEL_EXPERT_MODE;
				break;
		}
		Statistics.AddStat(statType, null);
	}

	private void TogglePresetFiltersActive(bool active) {
		var drop = stampsUI.bottomToolbar.presetsDropDown;
		if (active) {
			drop.AttachToFiltersAndRefresh();
		} else {
			drop.DetachFromFiltersAndClear();
		}
	}

	private void SubscribeOnEnter() {
		Unsubscribe();
	}

	private void Unsubscribe() {
	}

	/// <summary>
	/// On finish, selection mode is restored with nothing requested, and Markers2 then handles the
	/// return into chat.
	/// </summary>
	public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData) {
		Action<markup.create.ReturnData> onFinish = returnData => {
			SetMode(SelectionModeGetter);
			Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, chatMode);
		};

		OpenTextureEditWindow(pasteData, inputData, onFinish);
	}

	public void HandleEditTextureInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData) {
		Action<markup.create.ReturnData> onFinish = returnData => {
			SetMode(SelectionModeGetter);
			Markers2.CameBackFromEditionTexture(pasteData, inputData, returnData, chatMode);
		};

		OpenTextureEditWindow(pasteData, inputData, onFinish);
	}

	/// <summary>
	/// Drawing mode is set before the editor opens. Cancelling restores selection and reopens the
	/// pasted texture marker's chat with the same input data; the texture goes in with an UNKNOWN
	/// background type.
	/// </summary>
	private void OpenTextureEditWindow(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, Action<markup.create.ReturnData> onFinish) {
		SetMode(() => new DrawPastedTextureMarkupStamp3DMode());

		Action onCancel = () => {
			SetMode(SelectionModeGetter);
			aux.Singleton<Markers2>.Instance.OpenIssueChat(pasteData.marker, inputData, chatMode);
		};

		markup.create.OpenData openData = new markup.create.OpenData(
			markup.create.OpenData.Mode.eEDIT, onFinish, onCancel
		);
		openData.SetTexturePart(new issue.TextureInfo(pasteData.texture, issue.BackgroundType.UNKNOWN), null, null, true);
		aux.LSingleton<MarkupEditor>.Instance.Open(openData);
	}

	/// <summary>
	/// A list click starts a placement that ends on click (finishByCtrlUp false) and selects
	/// nothing on cancel.
	/// </summary>
	private void List_OnStampClicked(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType) {
		SetMode(() => NewStampModeGetter(stamp, addToRecent, categoryType, false, null));
	}

	private EmptyStamp3DMode EmptyModeGetter() {
		return new EmptyStamp3DMode();
	}

	/// <summary>
	/// A non-3D-stamp issue leaves the current mode as it is.
	/// </summary>
	private void SelectIssue(MarkerComponent stampIssue) {
		if (StampsHelper.IsStamp3D(stampIssue.selectedData)) {
			SetMode(() => SelectionModeGetter(stampIssue));
		}
	}

	/// <summary>
	/// Opens selection with the attachment to focus, which makes the new mode switch the right
	/// panel to chat and focus that attachment.
	/// </summary>
	private void ScrollToAttach(MarkerComponent stampIssue, IAttachId attach) {
		if (StampsHelper.IsStamp3D(stampIssue.selectedData)) {
			SetMode(() => {
				var openData = new SelectStampMode3D.SpecificOpenData() {
					stampIssueToSelect = stampIssue,
					attachToFocus = attach,
				};
				return SelectionModeGetter(openData);
			});
		}
	}

	private SelectStampMode3D SelectionModeGetter() {
		return SelectionModeGetter(default(SelectStampMode3D.SpecificOpenData));
	}

	private SelectStampMode3D SelectionModeGetter(MarkerComponent issueToSelect) {
		return SelectionModeGetter(new SelectStampMode3D.SpecificOpenData() {
			stampIssueToSelect = issueToSelect,
		});
	}

	/// <summary>
	/// Each call builds a fresh mode bound to stampsUI and wires its events here; its close button
	/// opens the scene screen.
	/// </summary>
	private SelectStampMode3D SelectionModeGetter(SelectStampMode3D.SpecificOpenData specificData) {
		var modeData = new SelectStampMode3D.OpenData(stampsUI) {
			specificData = specificData,
		};
		SelectStampMode3D mode = new SelectStampMode3D(modeData);

		mode.OnClose += () => aux.Singleton<ui.screens.SceneScreen>.Instance.Open(false);

		mode.OnEditMarkup += Mode_OnEditMarkup;
		mode.OnAttachClicked += Chat_OnAttachClicked;
		mode.OnZenrovexAttachClicked += Chat_OnZenrovexAttachClicked;
		mode.OnTexturePastedInChat += HandleTexturePastedInChat;
		mode.OnEditTextureInChat += HandleEditTextureInChat;
		mode.OnCreateStampTemplate += OpenManageStampsAndCreateNewTemplate;
		mode.OnManage += OpenManageStamps;
		return mode;
	}

	/// <summary>
	/// Both callbacks re-enter this screen with the edited issue selected; going back by chat also
	/// sets openChat.
	/// </summary>
	private void Mode_OnEditMarkup(MarkerComponent stampIssue) {
		if (stampIssue != null) {
			var markerData = new SelectStampMode3D.SpecificOpenData() { stampIssueToSelect = stampIssue };
			Action onOpenAndCancel = () => aux.LSingleton<StampsMode3D>.Instance.Enter(markerData);

			Action onOpenAndGoBackByChat = () => {
				markerData.openChat = true;
				aux.LSingleton<StampsMode3D>.Instance.Enter(markerData);
			};

			ui.screens.SceneScreen.OpenSceneAndEditIssueMarkup(
				stampIssue,
				onOpenAndGoBackByChat,
				onOpenAndCancel,
				null,
				false
			);
		}
	}

	/// <summary>
	/// The bubble is shared, and the OnCreate handler captures this creating mode and its category
	/// so the finish step knows both.
	/// </summary>
	private CreatingStamp3DMode NewStampModeGetter(IStampDataForCreation stamp, StampType addToRecent, StampCategoryType categoryType, bool finishByCtrlUp, MarkerComponent selectOnCancel) {
		IStamp3DCreateUI ui = stampsUI;
		if (bubble == null) {
			bubble = GameObject.Instantiate(ui.stampPrefab);
		}
		var creatingMode = new CreatingStamp3DMode(stampsUI, bubble, stamp, addToRecent, finishByCtrlUp, selectOnCancel);
		creatingMode.OnCreate += (pos => CreatingMode_OnFinish(creatingMode, pos, categoryType));
		creatingMode.OnCancel += CreatingMode_OnCancel;
		return creatingMode;
	}

	/// <summary>
	/// The template, camera transform, highlighted objects and Ctrl state are read before the
	/// screenshot is requested, so onFinish uses values from the moment of placement.
	/// </summary>
	private void CreatingMode_OnFinish(CreatingStamp3DMode mode, Vector3 pos, StampCategoryType categoryType) {
		stampsList.ClearSelection();

		var stampData = mode.stamp;
		var templateData = stampData.CreateIssueTemplate(null);

		var camPos = aux.Singleton<Markers2>.Instance.GetCameraTransformForIssue();
		var selections = aux.Singleton<Markers2>.Instance.GetHighlghtedObjects();

		// Recent maps to RECENT and Copy to COPY; every other category gives NONE.
		var createdByHelper = Markers2.CreatedByHelper.NONE;
		if (categoryType == StampCategoryType.Recent) {
			createdByHelper = Markers2.CreatedByHelper.RECENT;
		} else if (categoryType == StampCategoryType.Copy) {
			createdByHelper = Markers2.CreatedByHelper.COPY;
		}

		bool ctrlClick = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

		Action<Texture2D> onFinish = (texture) => {
			mode.HideBubble();

			// The screenshot is scaled down if it is larger than the issue size limit, then shared
			// by the preview and the issue texture.
			aux.LocalTexture localTexture = new aux.LocalTexture(aux.TextureOperations.Scale2FitIfLargerForIssue(texture));
			var preview = new aux.SnapshotAndPreview(localTexture, true);
			var textureInfo = new issue.TextureInfo(localTexture, issue.BackgroundType.EVVIREL_SCENE_3D_WITH_ISSUE_PIN);

			var stampIssue = aux.Singleton<Markers2>.Instance.UserFinishedMarkerCreation(
				templateData, 
				preview, 
				pos, 
				null, 
				textureInfo,
				null,
				null,
				null,
				camPos, 
				selections,
				createdByHelper
			);
			// A null addToRecent means the placement came from a Ctrl repeat, so the stamp isn't
			// added to recent stamps again.
			if (mode.addToRecent != null) {
				aux.LSingleton<Stamps>.Instance.AddToRecent(mode.addToRecent);
			}

			// Without Ctrl, the new issue is selected with the info page open. With Ctrl held,
			// placing the same stamp starts again; it ends on Ctrl release and selects the new
			// issue if cancelled.
			if (!ctrlClick) {
				var data = new SelectStampMode3D.SpecificOpenData() { stampIssueToSelect = stampIssue, openInfo = true };
				SetMode(() => SelectionModeGetter(data));
			} else {
				SetMode(() => NewStampModeGetter(stampData, null, categoryType, true, stampIssue));
			}
		};

		aux.Singleton<ScreenBaker>.Instance.CreateScreenShot(onFinish);
	}

	/// <summary>
	/// toSelect may be null, which opens selection with nothing selected.
	/// </summary>
	private void CreatingMode_OnCancel(MarkerComponent toSelect) {
		stampsList.ClearSelection();
		SetMode(() => SelectionModeGetter(toSelect));
	}

	private void AddDemoStamps() {
		StampsHelper.ImportDefaultStampsIntoProject_WithMessage();
	}

	private void OpenManageStamps() {
		aux.LSingleton<ManageStampsLogic>.Instance.Open(mode, false);
	}

	/// <summary>
	/// Same as OpenManageStamps, with true to start creating a new template.
	/// </summary>
	private void OpenManageStampsAndCreateNewTemplate() {
		aux.LSingleton<ManageStampsLogic>.Instance.Open(mode, true);
	}

	/// <summary>
	/// The chat state records chatMode so the viewer can return to this screen's chat.
	/// </summary>
	private void Chat_OnAttachClicked(GUIMarkerChat.AttachClick clickData) {
		GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(
			clickData, IssueChatState.Create(clickData, chatMode)
		);
	}

	private void Chat_OnZenrovexAttachClicked(GUIMarkerChat.ZenrovexAttachClick clickData) {
		GUIMarkerChat.ShowZenrovexAttachmentInEmbeddedOrExternalViewer(
			clickData, IssueChatState.Create(clickData, chatMode)
		);
	}

    /// <summary>
    /// Every gesture call below is passed straight to the current mode, which decides whether it is
    /// consumed.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) {
		return currentMode.BlockMouseDown(mouse);
	}

	public bool Click(Vector2 mouse) {
		return currentMode.Click(mouse);
	}

	public bool DoubleClick(Vector2 mouse) {
		return currentMode.DoubleClick(mouse);
	}

	public bool Press(Vector2 mouse) {
		return currentMode.Press(mouse);
	}

	public bool Hover(Vector2 mouse) {
		return currentMode.Hover(mouse);
	}

	public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
		return currentMode.DragStart(mouseFrom, delta);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta) {
		currentMode.Drag(mouseFrom, delta);
	}

	public void FinishDrag() {
		currentMode.FinishDrag();
	}

	public bool Wheel(Vector2 center, float value) {
		return currentMode.Wheel(center, value);
	}

	public bool ZoomGesture(Vector2 center, float value) {
		return currentMode.ZoomGesture(center, value);
	}

}
