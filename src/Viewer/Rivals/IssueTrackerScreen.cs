/*
 * MonoBehaviour that shows and hides the issue tracker panel and forwards UI events to at most one
 * linked ITHandler at a time. Open links a handler, restores the last full-screen or normal view
 * and refreshes the tools. ActualClose acts only for the handler that is currently linked. Awake
 * subscribes to marker list, chat, toolbar, mode toggle, screen-state and gamepad events. It also
 * tracks the selected markups and whether they should follow newly added comments, and
 * RefreshToolbarAndScreenshot recomputes the mode toggles and clash toolbar after most changes.
 */
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DorviLin;
using application.logic;
using aux;
using ui.screens;

public class IssueTrackerScreen : MonoBehaviour
{
    /// <summary>
    /// Singleton references, filled by the properties below on first access and fetched again
    /// whenever the cached reference compares equal to null.
    /// </summary>
    Markers2 _markers2;
    ClashToolbar _clashToolbar;
    GUIMarkers _guiMarkers;
    ToggleIssueModes _issueModes;

    private Markers2 markers2
    {
        get { if (_markers2 == null) { _markers2 = Singleton<Markers2>.Instance; } return _markers2; }
    }

    private ClashToolbar clashToolbar
    {
        get { if (_clashToolbar == null) { _clashToolbar = Singleton<ClashToolbar>.Instance; } return _clashToolbar; }
    }

    public GUIMarkers guiMarkers
    {
        get { if (_guiMarkers == null) { _guiMarkers = Singleton<GUIMarkers>.Instance; } return _guiMarkers; }
    }

    public ToggleIssueModes issueModes
    {
        get { if (_issueModes == null) { _issueModes = Singleton<ToggleIssueModes>.Instance; } return _issueModes; }
    }
    
    [SerializeField]
    private IssueTrackerToolbar toolbar;

	[SerializeField]
	private iGUIElement container;

	[SerializeField]
	public GUIGesturesHandler guiGestureBlocker;

	public SelectDocumentPanel selectDocumentPanel;

	/// <summary> Контейнер который помещается в ArticuleScreen
	/// все что не связано с модулем issue tracker должен находится на уровень ниже<summary>
	[SerializeField]
	private iGUIElement mainContainer;

	/// <summary>
	/// Receives the forwarded events; changed only through ChangeHandler.
	/// </summary>
	public ITHandler currentHandler
	{
		get;
		private set;
	}

	/// <summary>
	/// Reads the container's enabled state; setting it also switches the gesture blocker.
	/// </summary>
	public bool Visible
	{
		get
		{
			return container.enabled;
		}
		private set
		{
			container.enabled = value;
			guiGestureBlocker.IsEnabled = value;
		}
	}

	/// <summary>
	/// Starts as a no-op delegate so callers invoke it without a null check; Awake adds a listener
	/// to it.
	/// </summary>
	public Action<bool> OnVisibilityChanged = (a) => { };

	/// <summary>
	/// The last value given to ToggleFullScreen, which Open uses to choose the view for a newly
	/// linked handler.
	/// </summary>
	private bool lastFullScreenMode;

	public List<vim.Marker.Markup> selectedMarkups { get; private set; }

    /// <summary>
    /// While true, HandleMarkerCommentsAdded reselects the selected marker's current markups. A
    /// comment click turns it off when a later markups comment exists.
    /// </summary>
    private bool IsChangeMarkupOnNewCommnets = true;
    /// <summary>
    /// GUID of the markups comment whose markups are selected, used by SelectMarkup to detect a
    /// change.
    /// </summary>
    private Guid markupCommentGuid = Guid.Empty;
    /// <summary>
    /// The handler is notified when forceUpdate is set, or when the call is not silent and the
    /// comment GUID differs from the stored one. Silent marker switches never notify, while comment
    /// clicks force a notification even for the same comment. The GUID is stored after the check,
    /// so the next call compares against this one.
    /// </summary>
    void SelectMarkup(List<vim.Marker.Markup> mrkp,Guid commentGuid,bool changeMarkupOnNewComments, bool silent = false, bool forceUpdate = false)
    {
        selectedMarkups = mrkp;
        IsChangeMarkupOnNewCommnets = changeMarkupOnNewComments;
        if (currentHandler != null && (forceUpdate || (!silent && markupCommentGuid != commentGuid)))
        {
            currentHandler.HandleSelectedMarkupChanged();
        }
        markupCommentGuid = commentGuid;
    }

	public void SendNewMarkup(vim.Marker mrk, vim.Marker.MarkupsComment markupComment)
	{
        // Sending a markup turns following back on, so later comment additions reselect the
        // marker's markups.
        IsChangeMarkupOnNewCommnets = true;
        markers2.Send(mrk, new List<vim.Marker.Comment>() { markupComment });
	}

	/// <summary>
	/// OnVisibilityChanged fires only if the panel was hidden before. The right panel's child is
	/// cleared each time.
	/// </summary>
	public void Open (ITHandler handler)
	{
		var lastState = Visible;
		Visible = true;
        LinkHandler(handler);
        if (currentHandler != null)
        {
            if (lastFullScreenMode)
            {
                currentHandler.ShowFullScreenView();
            }
            else
            {
                currentHandler.ShowNormalView();
            }
        }
        RefreshToolbarAndScreenshot();
        Singleton<ui.screens.RightPanel>.Instance.Child = null;

		if (lastState != Visible)
		{
			OnVisibilityChanged(Visible);
		}
	}

	public void FireSelectedIssueChanged()
	{
		if (currentHandler != null)
		{
            currentHandler.HandleSelectedMarkerChanged (guiMarkers.selectedMarker);
		}
	}

	public void CallCloseOnHandler()
	{
		if (currentHandler != null)
		{
			currentHandler.CloseIssueTracker ();
		}
	}

	public void ActualClose (ITHandler handler)
	{ 
		// A handler that is not the current one can't close the tracker for another.
		if (currentHandler != handler)
		{
			return;
		}

		// Unlinking first makes the refresh below return at once, because no handler is linked any
		// more.
		UnlinkHandler ();
		RefreshToolbarAndScreenshot();
		var lastState = Visible;
		Visible = false;

		// Markers are cleaned and listeners told only on an actual hide.
		if (lastState != Visible)
		{
			guiMarkers.Clean();
			OnVisibilityChanged(Visible);
		}
	}

    /// <summary>
    /// With a marker selected, its markup is opened through Markers2. Otherwise the tool switches
    /// to markup mode and opens the scene screen with the tracker.
    /// </summary>
    public void OpenOnSelectedIssueOrEmptyView()
    {
        var markerElement = Singleton<GUIMarkers>.Instance.selectedMarker;
        if (markerElement != null) Singleton<Markers2>.Instance.OpenIssueMarkup(markerElement.markerComponent);
        else {
            Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);

            Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
        }
    }

    public void LinkHandler (ITHandler handler)
	{
		ChangeHandler (handler);
	}

	void UnlinkHandler ()
	{
		ChangeHandler (null);
	}

	/// <summary>
	/// The old handler is unsubscribed before the new one subscribes, so only one stays subscribed.
	/// Passing the current handler again re-subscribes it.
	/// </summary>
	void ChangeHandler (ITHandler handler)
	{
		if (currentHandler != null)
		{
			currentHandler.UnsubscribeFromIssueTracker ();
		}

		currentHandler = handler;

		if (currentHandler != null)
		{
			currentHandler.SubscribeForIssueTracker ();
		}
	}

	private void Awake()
	{
		Singleton<ToolTip>.Instance.OnClashModeChanged += Tooltip_OnClashModeChanged;
		Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
		guiMarkers.SetCurrentToolBar(toolbar);
        guiMarkers.markerChat.OnTexturePasted += OnTexturePastedinChat;
		toolbar.addNewMarkerButton.onCreateMarker += HandleOnCreateMarker;
		guiMarkers.OnOpenedPanelsCountChanged += HandleOpenedPanelsCountChanged;
		guiMarkers.OnCommentClicked += guiMarkers_OnCommentClicked;
		Singleton<GUIMarkerChat>.Instance.OnMarkupsImageCommentClicked += Instance_OnMarkupsImageCommentClicked;
		LoadedProject.OnProjectDidUnloaded += () => 
		{ 
			if (issueModes != null) 
			{ 
				issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup); 
			} 
		};
		guiMarkers.OnSelectedMarkerChanged += guiMarkers_OnSelectedMarkerChanged;

		// The arrow shows while the document panel is open and the lines while it is closed.
		selectDocumentPanel.OnVisibilityChanged += (visible) => 
		{ 
			issueModes.sheetsIndicatorArrow.setEnabled(visible); 
			issueModes.sheetsIndicatorLines.setEnabled(!visible); 
		};

		issueModes.OnModeClicked += (ToggleIssueModes.Mode m) =>
		{
			if (currentHandler != null)
			{
				currentHandler.HandleIssueModeClicked(m);
				RefreshToolbarAndScreenshot();
			}
		};

		markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
		Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);
		// Matches the selected marker's selection view in the scene to the panel's visibility.
		OnVisibilityChanged += (v)=> 
		{ 
			if (guiMarkers.selectedMarker != null) 
			{ 
				guiMarkers.selectedMarker.markerComponent.ToggleSelectViewOnGameObject(v); 
			} 
		};
	}

    private void OnTexturePastedinChat(ChatMessageController.PasteTextureData data)
    {
        if(currentHandler != null)
            currentHandler.HandleTexturePastedInChat(data);
    }

	void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
	{
		// Holding RB switches between full-screen and normal view. It is ignored while the panel
		// is hidden, or in forced VR with the GUI hidden.
		if (!Visible) return;
		if (VRManager.VRForced && !VRGUI.IsGUIVisible()) return;
		if(ev.buttons.Contains(GamepadButtons.RB))
		{
			if(currentHandler.IsFullscreen)
				currentHandler.ShowNormalView();
			else
				currentHandler.ShowFullScreenView();
		}
	}

	void Tooltip_OnClashModeChanged(bool isClashMode)
	{
        // Acts only when the visible tracker has a selected marker with a clash. Entering clash
        // mode goes full screen; leaving it returns to normal view and re-highlights the clash
        // selections.
        if (!Visible || currentHandler == null) return;
		vim.Marker mrkVim = guiMarkers.selectedVimMarker;
		if (mrkVim == null || !mrkVim.IsExistClash()) return;

		if (isClashMode)
		{
			currentHandler.ShowFullScreenView();
		}
		else
		{
			currentHandler.ShowNormalView ();
			markers2.TryHighlightSelections (mrkVim);
		}
	}

	private void guiMarkers_OnSelectedMarkerChanged(MarkerElement2 m)
	{
		if (selectDocumentPanel.Visible)
		{
			selectDocumentPanel.Visible = false;
		}

        // Silent, because the handler gets HandleSelectedMarkerChanged just below and would
        // otherwise hear of the markup change twice.
        bool silentSelecttion = true;
        if (m != null)
        {
            var markerVim = m.markerComponent.data;
            SelectMarkup(markerVim.Markups, markerVim.MarkupsCommentGUID, true,silentSelecttion);
        }
        else
        {
            SelectMarkup(null, Guid.Empty, true,silentSelecttion);
        }
		if (currentHandler != null)
		{
			currentHandler.HandleSelectedMarkerChanged(m);
			RefreshToolbarAndScreenshot();
		}
	}

	void Instance_OnMarkupsImageCommentClicked (MarkerComponent comp, vim.Marker.MarkupsComment cmnt)
	{
		// Outside markup mode, the handler is switched to markup mode before the comment's markups
		// are selected.
		if (issueModes.current != ToggleIssueModes.Mode.ModeMarkup && currentHandler != null)
		{
			currentHandler.HandleIssueModeClicked (ToggleIssueModes.Mode.ModeMarkup);
			guiMarkers_OnCommentClicked (cmnt);
			RefreshToolbarAndScreenshot();
		}
		else
		{
			guiMarkers_OnCommentClicked (cmnt);
		}
    }

    void guiMarkers_OnCommentClicked(vim.Marker.Comment cmnt)
    {
        vim.Marker markerVim = guiMarkers.selectedVimMarker;
        if(markerVim != null)  {
            var comments = markerVim.Comments;
            // Walks back from the last comment with the clicked GUID to the nearest markups
            // comment at or before it. With comments [M1, T1, M2, T2], clicking T1 selects M1's
            // markups and turns following off because M2 comes later. Clicking T2 selects M2's
            // markups and keeps following on.
            var commentIndx = comments.FindLastIndex(c => c.GUID == cmnt.GUID);
            if (commentIndx >= 0)
            {
                vim.Marker.MarkupsComment markupComment = null;
                for (int i = commentIndx; i >= 0; i--)
                {
                    markupComment = comments[i] as vim.Marker.MarkupsComment;
                    if (markupComment != null) break;
                }

                var autoSelect = !MarkupCommentExistsFromIndex(commentIndx + 1, comments);
                if (markupComment != null)
                {
                    SelectMarkup(markupComment.Markups, markupComment.GUID, autoSelect, false, true);
                }
                else {
                    SelectMarkup(null, Guid.Empty, autoSelect, false, true);
                }
            }
        }
    }

    /// <summary>
    /// An index past the end returns false.
    /// </summary>
    bool MarkupCommentExistsFromIndex(int indx,List<vim.Marker.Comment> cmnts)
    {
        for (int i = indx; i < cmnts.Count; i++)
        {
            if (cmnts[i] is vim.Marker.MarkupsComment) return true;
        }
        return false;
    }

    void HandleMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> newComments)
    {
        // The GUI is updated first. The reselection call is not silent, so the handler is notified
        // only if MarkupsCommentGUID changed.
        guiMarkers.HandleMarkerCommentsAdded(marker, newComments);
        if (IsChangeMarkupOnNewCommnets)
        {
            vim.Marker selectedVim = guiMarkers.selectedVimMarker;
            if (selectedVim != null && marker.data.GUID == selectedVim.GUID)
            {
                var markups = marker.data.Markups;
                if (markups != null)
                {
                    SelectMarkup(markups, marker.data.MarkupsCommentGUID, IsChangeMarkupOnNewCommnets);
                }
            }
        }
    }

    void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
	{
		// Message and modal boxes leave the tracker as it is, and the scene and full sheet view
		// screens keep it open. Any other screen resets the view to normal and asks the handler to
		// close.
		if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) return;
		switch (to)
		{
			case ScreensEnum.SCENE_SCREEN:
			case ScreensEnum.SHEET_FULLVIEW_SCREEN:
				break;
			default:
				if (currentHandler != null) currentHandler.ShowNormalView();
				CallCloseOnHandler(); 
				break;
		}
	}

	public void ToggleFullScreen(bool fullscreen)
	{
		lastFullScreenMode = fullscreen;
		// Full screen hides the main container holding the rest of the screen.
		mainContainer.setEnabled (!fullscreen);
		RefreshToolbarAndScreenshot();
	}

	void HandleOpenedPanelsCountChanged (int count)
	{
		RefreshToolbarAndScreenshot();
	}

	void HandleOnCreateMarker ()
	{
		// A marker returned from the CAD request takes priority; only when there is none does the
		// handler create an issue.
		vim.SMarker smarkerCreated = null;
		if (ViewerMaster.instance != null) {
			smarkerCreated = ViewerMaster.instance.RequestSMarkerFromCad ();
		}

		if (smarkerCreated != null) {
			ViewerMaster.CreateNewMarker (smarkerCreated);
		} else if (currentHandler != null) {
			currentHandler.HandleOnCreateNewIssue ();
		}
	}

	/// <summary> Этот метод скрывает/показывает кнопки <summary>
	public void RefreshToolbarAndScreenshot()
	{
		// With no handler linked, the toolbars are left as they were.
		if(currentHandler == null)
            return;

        MarkerComponent markerCmp = null;
        if (guiMarkers.selectedMarker != null) {
            markerCmp = guiMarkers.selectedMarker.markerComponent;
        }

        if (markerCmp == null) {
            clashToolbar.Visible = false;
            issueModes.Visible = false;
            clashToolbar.ActiveForHotkeys = false;
        }
        else {
            // Each visible panel is counted as 256 wide, and the tools show in normal view only if
            // more than 60 remain. With a 1280-wide screen, 4 panels leave 256, so the tools show;
            // 5 panels leave 0, so they hide unless in full screen.
            float clashTooolBarWidth = 256f;
            float availableManagerbarWidth = UnityHelpers.ui3ScreenWidth - guiMarkers.VisiblePanelsCount() * clashTooolBarWidth;
            var canShowCurrentHandlerToolsFullScreen = currentHandler.IsFullscreen || availableManagerbarWidth > 60f;
            issueModes.Visible = Visible && canShowCurrentHandlerToolsFullScreen && !Singleton<ToolTip>.Instance.IsClashMode;

            var sheetsOfMarker = markers2.GetPossibleMarkerSheets(markerCmp);

            // 2D mode needs at least one sheet, and the multi-sheet indicator needs more than one.
            bool can2dViewMode = sheetsOfMarker.Count > 0;
            issueModes.ToggleActive(ToggleIssueModes.Mode.Mode2D, can2dViewMode);
            issueModes.sheetsIndicator.setEnabled(sheetsOfMarker.Count > 1);

            var prj = (ralveto.Project)LoadedProject.Instance;
            // 3D mode needs a loaded project with a viewer scene and a camera stored on the
            // marker.
            var can3dViewMode = prj != null ? (prj).Prj4_IsExistViewerScene() && markerCmp.data.Camera != null : false;
            issueModes.ToggleActive(ToggleIssueModes.Mode.Mode3D, can3dViewMode);

            var clashExistsFlag = markerCmp != null ? markerCmp.data.clash != null : false;
            // Holds ToolTip's IsClashMode; the clash toolbar shows and takes hotkeys only while it
            // is false.
            var currentPageIsNotClashPage = Singleton<ToolTip>.Instance.IsClashMode;

            clashToolbar.Visible = canShowCurrentHandlerToolsFullScreen && Visible && clashExistsFlag && !currentPageIsNotClashPage;
            clashToolbar.ActiveForHotkeys = Visible && clashExistsFlag && !currentPageIsNotClashPage;
            // Clash toolbar rendering is resumed whenever the panel is hidden or the marker has no
            // clash.
            if (!Visible || !clashExistsFlag) Singleton<ClashToolbar>.Instance.ResumeRendering();
        }
    }
}
