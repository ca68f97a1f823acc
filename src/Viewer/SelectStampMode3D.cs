/*
 * Runs the 3D-stamp selection mode: the constructor selects the requested issue, picks the
 * right-panel page, registers the right panel for hotkeys and subscribes to the marker list, right
 * panel, buttons, a global flag and Markers2. The selected issue is kept in
 * issueThatShouldBeSelected; SelectIssue moves the IsSelectedInStamp3d flag, asks Markers2 to
 * handle the click with a reposition mode, then refreshes once. A refresh shows the right panel
 * only while the marker list's current 3D-stamp selection is that same issue, and closes it
 * otherwise. Right-panel and button events are re-raised as this class's own events. Close must
 * run before the instance is dropped, since it removes every subscription.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static vim.Marker;
using vim.Stamps;

public class SelectStampMode3D : EmptyGestureHandler, IStampMode3D, input2.IConsumer {

	public bool IsSceneBlockClick => false;

	public bool IsSceneClickHandler => true;

	public bool IsNavigationAllowed => true;

	public bool IsGestureSystemActive => true;

	public bool UIShouldBeVisible => true;

	/// <summary>
	/// Returns the marker list's selection only when its selected data is a 3D stamp, so a selected
	/// non-stamp issue counts as no selection.
	/// </summary>
	private MarkerComponent GetCurrentSelectedStamp() {
		var current = markersList.selectedIssue;
		if (current != null && StampsHelper.IsStamp3D(current.selectedData)) {
			return current;
		}
		return null;
	}

	/// <summary>
	/// modeUI is fixed by the constructor, while specificData is filled through an object
	/// initializer by the caller.
	/// </summary>
	public class OpenData {

		public IStamp3DSelectUI modeUI { get; private set; }

		public SpecificOpenData specificData;

		public OpenData(IStamp3DSelectUI modeUI) {
			this.modeUI = modeUI;
		}

	}

	/// <summary>
	/// The default value (all null and false) selects nothing and forces no panel page.
	/// </summary>
	public struct SpecificOpenData {
		public MarkerComponent stampIssueToSelect;
		public IAttachId attachToFocus;
		public ChatMessageController.Data? chatInputData;
		public bool openChat;
		public bool openInfo;
		public bool isSceneJustLoaded;
	}

	/// <summary>
	/// Tracked separately from the marker list's selection so refreshes can compare the two; null
	/// when nothing or a non-3D-stamp was requested.
	/// </summary>
	private MarkerComponent issueThatShouldBeSelected;

	private IStamp3DSelectUI modeUI;
	private StampModeRightPanel rightPanel;

	private input2.ConsumersQueueAll queue;

	/// <summary>
	/// Order matters: the UI is shown, the issue selected (which refreshes or closes the right
	/// panel), a page forced, and only then are hotkeys and subscriptions set up, so events raised
	/// during the initial selection never reach this instance's handlers.
	/// </summary>
	public SelectStampMode3D(OpenData openData) {
		modeUI = openData.modeUI;
		rightPanel = modeUI.rightPanel;
		var specificData = openData.specificData;

		modeUI.ToggleVisible(true);

		bool byClickInScene = false;
		var stampIssueToSelect = specificData.stampIssueToSelect;
		bool isSceneJustLoaded = specificData.isSceneJustLoaded;
		// The panel is switched to chat before selecting, so the refresh at the end of SelectIssue
		// works on the chat page; the chat input is filled only after that refresh.
		if (stampIssueToSelect != null && specificData.chatInputData != null) {
			rightPanel.ChangeCurrentPanelToChat();
			SelectIssue(stampIssueToSelect, byClickInScene, isSceneJustLoaded);
			rightPanel.FillInputData(specificData.chatInputData.Value);
		} else if (stampIssueToSelect != null && specificData.attachToFocus != null) {
			rightPanel.ChangeCurrentPanelToChat();
			rightPanel.SetChatFocusAttach(specificData.attachToFocus);
			SelectIssue(specificData.stampIssueToSelect, byClickInScene, isSceneJustLoaded);
		} else {
			SelectIssue(stampIssueToSelect, byClickInScene, isSceneJustLoaded);
		}

		// openChat wins when both flags are set, and either one overrides the page left by the
		// selection above.
		if (specificData.openChat) {
			rightPanel.ChangeCurrentPanelToChat();
		} else if (specificData.openInfo) {
			rightPanel.ChangeCurrentPanelToInfo();
		}
		InitHotkeys();
		SubscribeOnEnter();
	}

	/// <summary>
	/// The right panel is the only consumer in this mode's queue; the two IConsumer methods below
	/// just forward to the queue.
	/// </summary>
	private void InitHotkeys() {
		queue = new input2.ConsumersQueueAll("Select Stamp Mode", true);
		queue.Register(rightPanel);
	}

	void input2.IConsumer.Consume(input2.IReusableData inputData) {
		queue.Consume(inputData);
	}

	void input2.IConsumer.Fill(input2.Input2Log log) {
		queue.Fill(log);
	}

	public event Action OnManage;
	public event Action OnCreateStampTemplate;
	public event Action OnClose;
	public event Action<MarkerComponent> OnEditMarkup;
	public event Action<GUIMarkerChat.AttachClick> OnAttachClicked;
	public event Action<GUIMarkerChat.ZenrovexAttachClick> OnZenrovexAttachClicked;
	public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
	public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnEditTextureInChat;

	/// <summary>
	/// A click in the scene selects with byIssueClickInScene true; a null or non-3D-stamp issue
	/// clears the selection and closes the right panel.
	/// </summary>
	public void HandleClick(MarkerComponent issue = null) {
		SelectIssue(issue, true, false);
	}

	/// <summary>
	/// Unsubscribing first keeps the clearing below from re-entering this mode's handlers.
	/// </summary>
	public void Close() {
		Unsubscribe();

		SelectIssue(null, false, false);
		modeUI.ToggleVisible(false);
	}

	/// <summary>
	/// Every subscription here has a matching removal in Unsubscribe; the manage-stamps flag is
	/// applied once right away so both buttons match its current value without waiting for a
	/// change.
	/// </summary>
	private void SubscribeOnEnter() {
		markersList.OnStateChanged += MarkersList_OnStateChanged;
		rightPanel.SetHandlerForEditMarkup(RightPanel_OnEditMarkup);
		rightPanel.OnAttachClicked += HandleAttachImageClicked;
		rightPanel.OnZenrovexAttachClicked += HandleZenrovexAttachImageClicked;
		rightPanel.OnMarkupsImageCommentClicked += HandleMarkupsImageCommentClicked;
		rightPanel.OnTexturePastedInChat += HandleTexturePastedInChat;
		rightPanel.OnEditTextureInChat += HandleEditTexture;
		modeUI.manageStamps.onClick.AddListener(ManageClick);
		modeUI.close.onClick.AddListener(CloseClick);
		modeUI.createStamp.onClick.AddListener(CreateStampTemplateClick);

		GlobalObservers.manageStampsInteractableFlags.OnChanged += RefreshManageStampsInteractable;
		RefreshManageStampsInteractable(GlobalObservers.manageStampsInteractableFlags.Value);
		aux.Singleton<Markers2>.Instance.OnMarkersChanged += HandleMarkersChanged;
	}

	private void Unsubscribe() {
		markersList.OnStateChanged -= MarkersList_OnStateChanged;
		rightPanel.SetHandlerForEditMarkup(null);
		rightPanel.OnAttachClicked -= HandleAttachImageClicked;
		rightPanel.OnZenrovexAttachClicked -= HandleZenrovexAttachImageClicked;
		rightPanel.OnMarkupsImageCommentClicked -= HandleMarkupsImageCommentClicked;
		rightPanel.OnTexturePastedInChat -= HandleTexturePastedInChat;
		rightPanel.OnEditTextureInChat -= HandleEditTexture;
		modeUI.manageStamps.onClick.RemoveListener(ManageClick);
		modeUI.close.onClick.RemoveListener(CloseClick);
		modeUI.createStamp.onClick.RemoveListener(CreateStampTemplateClick);

		GlobalObservers.manageStampsInteractableFlags.OnChanged -= RefreshManageStampsInteractable;
		aux.Singleton<Markers2>.Instance.OnMarkersChanged -= HandleMarkersChanged;
	}

	private void HandleMarkupsImageCommentClicked(MarkerComponent issue, MarkupsComment cmnt) {
		Markers2.OpenSelectedMarkupIn3D();
		aux.LSingleton<IssueInHistory>.Instance.SelectComment(issue, cmnt);
	}

	private void HandleAttachImageClicked(GUIMarkerChat.AttachClick obj) {
		OnAttachClicked?.Invoke(obj);
	}

	private void HandleZenrovexAttachImageClicked(GUIMarkerChat.ZenrovexAttachClick obj) {
		OnZenrovexAttachClicked?.Invoke(obj);
	}

	private void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData obj, ChatMessageController.Data inputData) {
		OnTexturePastedInChat?.Invoke(obj, inputData);
	}

	private void HandleEditTexture(GUIMarkerChat.PastedTextureData obj, ChatMessageController.Data inputData) {
		OnEditTextureInChat?.Invoke(obj, inputData);
	}

	/// <summary>
	/// One flag drives both the manage and the create buttons.
	/// </summary>
	private void RefreshManageStampsInteractable(bool value) {
		modeUI.manageStamps.interactable = value;
		modeUI.createStamp.interactable = value;
	}

	public bool IsListVisible => true;

	public bool IsFiltersVisible => true;

	private void CloseClick() {
		OnClose?.Invoke();
	}

	private void ManageClick() {
		OnManage?.Invoke();
	}

	private void CreateStampTemplateClick() {
		OnCreateStampTemplate?.Invoke();
	}

	private void RightPanel_OnEditMarkup(MarkerComponent issue) {
		OnEditMarkup?.Invoke(issue);
	}

	private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change) {
		RefreshSelectedIssue();
	}

	/// <summary>
	/// Two independent checks: if the tracked issue is still the list's selection and its scene
	/// view changed, the view is reset; if any change carries the tracked issue's GUID, the panel
	/// refreshes. A change list naming only other GUIDs triggers neither.
	/// </summary>
	private void HandleMarkersChanged(List<Markers2.IssueChange> changes) {
		if (
			issueThatShouldBeSelected != null &&
			CurrentIssueEqualsSelectedIssue() &&
			markers2.IsChangedSceneView(issueThatShouldBeSelected, changes)
		) {
			markers2.SetCurrentMarkerView(Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
		}

		if (
			issueThatShouldBeSelected != null &&
			changes.Exists(ch => ch.issue.data.GUID == issueThatShouldBeSelected.data.GUID)
		) {
			RefreshSelectedIssue();
		}
	}

	/// <summary>
	/// Suppressed while SelectIssue runs, so intermediate list state changes don't refresh or close
	/// the panel; SelectIssue refreshes once at its end.
	/// </summary>
	private void RefreshSelectedIssue() {
		if (blockRefreshSelectedIssue) {
			return;
		}

		if (issueThatShouldBeSelected != null && CurrentIssueEqualsSelectedIssue()) {
			rightPanel.RefreshCurrentPanel(issueThatShouldBeSelected);
		} else {
			rightPanel.Close();
		}
	}

	private bool CurrentIssueEqualsSelectedIssue() {
		var current = GetCurrentSelectedStamp();
		return issueThatShouldBeSelected == current;
	}

	private IssueTrackerScreen issueTracker { get { return aux.Singleton<IssueTrackerScreen>.Instance; } }
	private Markers2 markers2 { get { return aux.Singleton<Markers2>.Instance; } }
	private GUIMarkersList markersList { get { return issueTracker.markersList; } }

	private bool blockRefreshSelectedIssue;

	/// <summary>
	/// Reposition mode: a just-loaded scene always gives IMMEDIATELY; otherwise the click source
	/// decides. For example, HandleClick(stamp) gives IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_SCENE, while
	/// the constructor with isSceneJustLoaded false gives
	/// IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_ISSUE_LIST.
	/// </summary>
	private void SelectIssue(MarkerComponent issue, bool byIssueClickInScene, bool isSceneJustLoaded) {
		if (issue == null || !StampsHelper.IsStamp3D(issue.selectedData)) {
			issue = null;
		}
		// The block covers the flag changes and MarkerClicked, so list state changes they cause
		// are ignored until the single refresh below.
		blockRefreshSelectedIssue = true;
		// The selected flag is moved only when the issue actually changes, so reselecting the same
		// issue leaves it untouched but still re-runs MarkerClicked.
		if (issueThatShouldBeSelected != issue) {
			if (issueThatShouldBeSelected != null) {
				issueThatShouldBeSelected.IsSelectedInStamp3d.Value = false;
			}
			issueThatShouldBeSelected = issue;
			if (issueThatShouldBeSelected != null) {
				issueThatShouldBeSelected.IsSelectedInStamp3d.Value = true;
			}
		}
		if (issue != null) {
			Markers2.Reposition repositionMode;
			if (isSceneJustLoaded) {
				repositionMode = Markers2.Reposition.IMMEDIATELY;
			} else {
				repositionMode = byIssueClickInScene
					? Markers2.Reposition.IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_SCENE
					: Markers2.Reposition.IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_ISSUE_LIST;
			}

			markers2.MarkerClicked(
					new Markers2.IssueClick(issue, byIssueClickInScene),
					canOpenMarkup: true,
					repositionMode
				);
		}
		blockRefreshSelectedIssue = false;
		RefreshSelectedIssue();
	}
}
