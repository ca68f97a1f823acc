/*
 * Shows and hides the issue tracker UI and passes its UI events to the ITHandler that is currently
 * linked. Those events are toolbar clicks, list selection changes, chat texture pastes, mode
 * clicks, gamepad holds and clash mode switches. Open makes the screen visible, links the handler
 * and restores the last fullscreen or normal layout. ActualClose undoes this, but only for the
 * handler that is linked. Selection and marker state live in shared singletons (Markers2,
 * GUIMarkers, GUIMarkersList, ToggleIssueModes, IssueInHistory). RefreshModesToolbar recomputes
 * the mode toolbar after any change that affects it. Hotkey input is forwarded to a queue holding
 * guiMarkers and the toolbar.
 */
using amazon.lib;
using application.logic;
using aux;
using input2;
using System;
using ui.common;
using ui.screens;
using UnityEngine;
using vim;

public class IssueTrackerScreen : MonoBehaviour, IToggleConsumer, IConsumer
{
    public static IssueTrackerScreen Instance { get { return aux.Singleton<IssueTrackerScreen>.Instance; } }
    /// <summary>
    /// Current issue tracker handler.
    /// </summary>
    public ITHandler currentHandler { get; private set; }

    /// <summary>
    /// Visibility is read from container.enabled. The setter does nothing unless the value actually
    /// changes. It does not update _VisibleProp, so Open and ActualClose assign that afterwards;
    /// OnVisibilityChanged listeners are notified only through them.
    /// </summary>
    public bool Visible
    {
        get { return container.enabled; }
        private set
        {
            if (Visible != value)
            {
                container.enabled = value;
                guiGestureBlocker.IsEnabled = value;
                // Hiding resets the cursor and cleans the markers GUI.
                if (value == false)
                {
                    CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
                    guiMarkers.Clean();
                }

                // Slot 0 of the two-slot flag set records visibility, and slot 1 records
                // fullscreen (see ToggleFullScreen). The combined state drives
                // SuperTopToolbar.forceHideOnFullScreen through the handler registered in Awake.
                falgsIsVisibleAndFullscreen.Set(0, value);

                // Isolation follows the selected issue only while the screen is shown; hiding or
                // having no selection clears it with null.
                if (value && markersList.selectedIssue != null)
                    markers2.ApplyIssueIsolateState(markersList.selectedIssue.data);
                else
                    markers2.ApplyIssueIsolateState(null);
            }
        }
    }

    /// <summary>
    /// Backing property for VisibleProp and OnVisibilityChanged. It is also passed to guiMarkers in
    /// Awake as the first input of its chat visibility.
    /// </summary>
    EventedProperty<bool> _VisibleProp = new EventedProperty<bool>(false);

    public event Action<bool> OnVisibilityChanged
    {
        add { _VisibleProp.OnChanged += value; }
        remove { _VisibleProp.OnChanged -= value; }
    }

    public IGetEventedProperty<bool> VisibleProp
    {
        get { return this._VisibleProp; }
    }

    void Awake()
    {
        ToolTip.Instance.OnClashModeChanged += Tooltip_OnClashModeChanged;

        markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;
        markers2.OnMarkersChanged += Markers2_OnMarkerChanged;

        guiMarkers.chatIsVisibleOnScreen.SetFirst(_VisibleProp);

        guiMarkers.SetCurrentToolBar(toolbar);
        guiMarkers.markerChat.OnTexturePasted += OnTexturePastedInChat;
        guiMarkers.markerChat.OnTextureEdit += OnTextureEdit;
        guiMarkers.OnOpenedPanelsCountChanged += HandleOpenedPanelsCountChanged;
        guiMarkers.OnListStateChanged += guiMarkers_OnListStateChanged;
        guiMarkers.OnCommentClicked += SelectCommentInHistory;
        guiMarkers.OnMarkupsImageCommentClicked += guiMarkers_OnMarkupsImageCommentClicked;

        toolbar.OnCreateIssue += HandleOnCreateMarker;
        toolbar.OnCreateStamp += HandleOnCreateStamp;

        LoadedProject.OnProjectDidUnloaded += LoadedProject_OnProjectDidUnloaded;
        selectDocumentPanel.OnVisibilityChanged += SelectDocumentPanel_OnVisibilityChanged;
        issueModes.OnModeClicked += IssueModes_OnModeClicked;

        Events.Subscribe<GamepadButtonsHolded>(OnGamepadButtonsHolded);

        // Created here, so the Visible setter and ToggleFullScreen, which both write to it, depend
        // on Awake having run first.
        falgsIsVisibleAndFullscreen = new FlagsAllTrue(2);
        falgsIsVisibleAndFullscreen.OnChanged += (state) =>
        {
            SuperTopToolbar.Instance.forceHideOnFullScreen = state;
        };
        
        InitHotkeys();
    }

    /// <summary>
    /// Visible is set before linking, and the view mode is applied after it, reusing
    /// lastFullScreenMode so a reopened tracker keeps its previous layout. RefreshModesToolbar
    /// returns early without a handler, so it has to run after LinkHandler.
    /// </summary>
    public void Open(ITHandler handler)
    {
        Visible = true;
        LinkHandler(handler);
        
        if (currentHandler != null)
        {
            if (lastFullScreenMode)
                currentHandler.ShowFullScreenView(true);
            else
                currentHandler.ShowNormalView(true);
        }

        RefreshModesToolbar();
        RightPanel.Instance.Child = null;

        _VisibleProp.Value = Visible;
    }

    /// <summary>
    /// Only asks the handler to close; the screen itself is hidden in ActualClose.
    /// </summary>
    public void CallCloseOnHandler()
    {
        if (currentHandler != null)
            currentHandler.CloseIssueTracker();
    }

    /// <summary>
    /// Calls from a handler other than the linked one are ignored, so one handler cannot close a
    /// view another handler owns.
    /// </summary>
    public void ActualClose(ITHandler handler)
    {
        if (this.currentHandler != handler)
            return;

        UnlinkHandler();

        RefreshModesToolbar();
        Visible = false;

        _VisibleProp.Value = Visible;
    }

    /// <summary>
    /// Open or focus issue or empty view
    /// </summary>
    public void OpenOnSelectedIssueOrEmptyView()
    {
        // Select current issue
        if (markersList.selectedIssueElem != null)
            Markers2.OpenSelectedIssueMarkup();
        else
        {
            // With no issue selected, markup mode is switched on and the scene screen opens with
            // the tracker.
            ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            SceneScreen.Instance.OpenWithIssueTracker();
        }
    }

    /// <summary>
    /// Re-sends the current list selection and clash id to the handler, so it can react as if the
    /// list selection had changed.
    /// </summary>
    public void FireSelectedIssueChanged()
    {
        if (currentHandler != null)
        {
            currentHandler.HandleIssueListSelectionChanged(
                new GUIMarkersList.ChangeData(this.markersList.selectedIssueElem, markersList.selectedClashId,
                    true, false, false, false, false, false));
        }
    }

    void LinkHandler(ITHandler handler)
    {
        ChangeHandler(handler);
    }

    void UnlinkHandler()
    {
        ChangeHandler(null);
    }

    /// <summary>
    /// Order matters here. The old handler is detached first, both its own tracker subscription and
    /// this screen's listeners on its properties. Button states are then applied from the new
    /// handler's current values before subscribing to their changes. With a null handler, only the
    /// PDF export button is refreshed, with a null connection.
    /// </summary>
    void ChangeHandler(ITHandler handler)
    {
        if (currentHandler != null)
        {
            currentHandler.UnsubscribeFromIssueTracker();
            UnsubscribeFromHandler(currentHandler);
        }

        this.currentHandler = handler;
        ApplyCurrentHandlerVisuals();

        SubscribeForHandler(currentHandler);

        if (currentHandler != null)
        {
            currentHandler.SubscribeForIssueTracker();
        }
    }

    void ApplyCurrentHandlerVisuals()
    {
        if (currentHandler != null)
        {
            RefreshExportButtonInteractable(currentHandler.IsExportButtonInteractable.Value);
            RefreshStampButtonInteractable(currentHandler.IsStampButtonInteractable.Value);
        }

        RefreshExportToPdfButton(currentHandler?.ExportToPdfButtonConnection);
    }

    void SubscribeForHandler(ITHandler handler)
    {
        // Removing first means that linking the same handler twice does not register the callbacks
        // twice; removing a delegate that is not present does nothing.
        UnsubscribeFromHandler(handler);

        if (handler != null)
        {
            handler.IsExportButtonInteractable.OnChanged += RefreshExportButtonInteractable;
            handler.IsStampButtonInteractable.OnChanged += RefreshStampButtonInteractable;
        }
    }

    void UnsubscribeFromHandler(ITHandler handler)
    {
        if (handler != null)
        {
            handler.IsExportButtonInteractable.OnChanged -= RefreshExportButtonInteractable;
            handler.IsStampButtonInteractable.OnChanged -= RefreshStampButtonInteractable;
        }
    }

    void RefreshExportToPdfButton(IconButtonConnection connection)
    {
        toolbar.RefreshExportToPdfButton(connection);
    }

    void RefreshExportButtonInteractable(bool val)
    {
        toolbar.ToggleExportPDFButtonInteractable(val);
    }

    void RefreshStampButtonInteractable(bool val)
    {
        toolbar.RefreshStampButtonInteractable(val);
    }

    /// <summary>
    /// List.Find returns null when the selected issue is not among the changes. The toolbar is
    /// refreshed only when that issue's position changed.
    /// </summary>
    void Markers2_OnMarkerChanged(System.Collections.Generic.List<Markers2.IssueChange> changes)
    {
        var curissue = markersList.selectedIssue;
        if (curissue != null)
        {
            var change = changes.Find((ch) => ch.issue == curissue);
            if (change != null && change.positionChanged)
                RefreshModesToolbar();
        }
    }

    void IssueModes_OnModeClicked(ToggleIssueModes.Mode mode)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(mode);
            RefreshModesToolbar();
        }
    }

    void SelectDocumentPanel_OnVisibilityChanged(bool visible)
    {
        // The arrow and the lines are shown in turn: the arrow while the document panel is open,
        // the lines otherwise.
        issueModes.sheetsIndicatorArrow.setEnabled(visible);
        issueModes.sheetsIndicatorLines.setEnabled(!visible);
    }

    /// <summary>
    /// After a project unloads, the modes are reset to markup so the next project starts there.
    /// </summary>
    void LoadedProject_OnProjectDidUnloaded()
    {
        if (issueModes != null)
        {
            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        }
    }

    void OnTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (currentHandler != null)
        {
            currentHandler.HandleTexturePastedInChat(data, inputData);
        }
    }

    void OnTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        currentHandler?.HandleTextureEdit(data, inputData);
    }

    /// <summary>
    /// Holding RB switches the handler between fullscreen and normal view. It is ignored while the
    /// tracker is hidden, or in forced VR while the VR GUI is hidden.
    /// </summary>
    void OnGamepadButtonsHolded(GamepadButtonsHolded ev)
    {
        if (!Visible)
            return;

        if (VRManager.VRForced && !VRGUI.IsGUIVisible())
            return;

        if (ev.buttons.Contains(GamepadButtons.RB))
        {
            if (currentHandler.IsFullscreen)
                currentHandler.ShowNormalView(true);
            else
                currentHandler.ShowFullScreenView(true);
        }
    }

    /// <summary>
    /// Acts only when the tracker is visible, a handler is linked and the selected issue has a
    /// clash. Entering clash mode goes fullscreen. Leaving it returns to normal view and highlights
    /// the selected clash again.
    /// </summary>
    void Tooltip_OnClashModeChanged(bool isClashMode)
    {
        if (!Visible)
            return;

        if (currentHandler == null)
            return;

        var issue = markersList.selectedIssue;
        if (issue == null || !issue.selectedData.IsExistClash())
            return;

        if (isClashMode)
        {
            currentHandler.ShowFullScreenView(true);
        }
        else
        {
            currentHandler.ShowNormalView(true);
            this.markers2.TryHighlightSelections(issue.selectedData, this.markersList.selectedClashId);
        }
    }

    void guiMarkers_OnListStateChanged(GUIMarkersList.ChangeData change)
    {
        // Any list change closes the document selection panel.
        if (selectDocumentPanel.Visible == true)
        {
            selectDocumentPanel.Visible = false;
        }

        // History returns to the current state when a new issue is selected, or when the same
        // issue is clicked again.
        if (change.selectedIssueChanged)
        {
            issueHistory.ReturnToCurrentState(markersList.selectedIssue);
        }
        else if (change.sameIssueClicked && change.issue != null)
        {
            issueHistory.ReturnToCurrentState(change.issue.markerComponent);
        }

        if (currentHandler != null)
        {
            currentHandler.HandleIssueListSelectionChanged(change);

            // The modes toolbar is refreshed only when the selection changed, not on every list
            // event.
            if (change.SelectedChanged)
            {
                RefreshModesToolbar();
            }
        }
    }

    /// <summary>
    /// When not already in markup mode, the handler is switched to markup before the comment is
    /// selected, so the markup view shows it. Without a handler, only the comment is selected.
    /// </summary>
    void guiMarkers_OnMarkupsImageCommentClicked(vim.Marker.MarkupsComment cmnt)
    {

        if(issueModes.current != ToggleIssueModes.Mode.ModeMarkup
            && this.currentHandler != null)
        {
            currentHandler.HandleIssueModeClicked(ToggleIssueModes.Mode.ModeMarkup);
            SelectCommentInHistory(cmnt);
            RefreshModesToolbar();
        }
        else
        {
            SelectCommentInHistory(cmnt);
        }
    }

    void SelectCommentInHistory(Marker.Comment cmnt)
    {
        issueHistory.SelectComment(markersList.selectedIssue, cmnt);
    }

    /// <summary>
    /// New comments go to both the markers GUI and the history, so both stay in step.
    /// </summary>
    void HandleMarkerCommentsAdded(MarkerComponent marker, System.Collections.Generic.List<vim.Marker.Comment> newComments)
    {
        guiMarkers.HandleMarkerCommentsAdded(marker, newComments);
        issueHistory.HandleMarkerCommentsAdded(marker);
    }

    IssueInHistory issueHistory
    {
        get { return LSingleton<IssueInHistory>.Instance; }
    }

    /// <summary>
    /// Kept across close and reopen, and read by Open to pick the view.
    /// </summary>
    bool lastFullScreenMode;

    public void ToggleFullScreen(bool fullscreen)
    {
        lastFullScreenMode = fullscreen;
        // Fullscreen hides the main container. The modes toolbar is refreshed because its width
        // check no longer applies in fullscreen.
        mainContainer.setEnabled(!fullscreen);

        RefreshModesToolbar();
        falgsIsVisibleAndFullscreen.Set(1, fullscreen);
    }

    void HandleOpenedPanelsCountChanged(int count)
    {
        RefreshModesToolbar();
    }

    void HandleOnCreateMarker()
    {
        if (currentHandler != null)
        {
            currentHandler.HandleCreateNewIssue();
        }
    }

    void HandleOnCreateStamp()
    {
        if (currentHandler != null)
        {
            currentHandler.HandleEnterStampMode();
        }
    }

    [SerializeField]
    IssueTrackerToolbar toolbar;

    [SerializeField]
    iGUI.iGUIElement container;

    [SerializeField]
    iGUI.iGUIElement mainContainer;

    [SerializeField]
    public GUIGesturesHandler guiGestureBlocker;

    public SelectDocumentPanel selectDocumentPanel;

    /// <summary>
    /// Input toggling sees this consumer as active only while the tracker is visible.
    /// </summary>
    bool IToggleConsumer.IsActive
    {
        get
        {
            return Visible;
        }
    }

    private FlagsAllTrue falgsIsVisibleAndFullscreen;
 
    ConsumersQueueAll queue;
    /// <summary>
    /// Hotkey input is offered to guiMarkers and the toolbar through this queue; Consume and Fill
    /// below only forward to it.
    /// </summary>
    void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Issue Tracker", true);
        queue.Register(guiMarkers);
        queue.Register(this.toolbar);
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        this.queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        this.queue.Fill(log);
    }

    /// <summary>
    /// Does nothing without a handler, and hides the modes when no issue is selected.
    /// </summary>
    public void RefreshModesToolbar()
    {
        if (currentHandler == null)
            return;

        var currentIssue = markersList.selectedIssue;

        if (currentIssue == null)
            issueModes.Visible = false;
        else
        {
            // Each visible panel takes 256 units of screen width. For example, with a width of
            // 1100 and 4 panels, 1100 − 1024 = 76, which is above 60, so the modes can show; with
            // 5 panels the result is −180, and they show only in fullscreen. They are also hidden
            // while the screen is hidden or in clash mode.
            float visibleNameTabsWidth = aux.UnityHelpers.ui3ScreenWidth - guiMarkers.VisiblePanelsCount() * 256;
            bool isAvailableToShow = currentHandler.IsFullscreen || visibleNameTabsWidth > 60;
            issueModes.Visible = Visible && isAvailableToShow && !ToolTip.Instance.IsClashMode;

            // 2D mode is enabled when there is at least one sheet, and the sheets indicator is
            // shown when there is more than one.
            var sheetsCount = markers2.GetPossibleMarkerSheets(currentIssue, markersList.selectedClashId).Count;
            
            bool are2DIconsEnabled = sheetsCount > 0;

            issueModes.ToggleActive(ToggleIssueModes.Mode.Mode2D, are2DIconsEnabled);
            issueModes.sheetsIndicator.setEnabled(sheetsCount > 1);

            ralveto.Project project = LoadedProject.Instance;
            // 3D mode needs a loaded project with a viewer scene and a camera on the issue's
            // selected data.
            bool are3DIconsEnabled = (project != null) && (project.Prj4_IsExistViewerScene()) && (currentIssue.selectedData.Camera != null);
            issueModes.ToggleActive(ToggleIssueModes.Mode.Mode3D, are3DIconsEnabled);
        }
    }

    /// <summary>
    /// The singleton lookup is cached on first access; the properties below do the same.
    /// </summary>
    Markers2 _markers2;
    Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
                _markers2 = Singleton<Markers2>.Instance;
            return _markers2;
        }
    }
    
    ClashToolbar _clashToolbar;
    ClashToolbar clashToolbar
    {
        get
        {
            if (_clashToolbar == null)
                _clashToolbar = Singleton<ClashToolbar>.Instance;
            return _clashToolbar;
        }
    }

    GUIMarkers _guiMarkers;
    public GUIMarkers guiMarkers
    {
        get
        {
            if (_guiMarkers == null)
                _guiMarkers = GUIMarkers.Instance;
            return _guiMarkers;
        }
    }

    GUIMarkersList _markersList;
    public GUIMarkersList markersList
    {
        get
        {
            if (_markersList == null)
                _markersList = Singleton<GUIMarkersList>.Instance;
            return _markersList;
        }
    }

    ToggleIssueModes _issueModes;
    public ToggleIssueModes issueModes
    {
        get
        {
            if (_issueModes == null)
                _issueModes = ToggleIssueModes.Instance;
            return _issueModes;
        }
    }
}
