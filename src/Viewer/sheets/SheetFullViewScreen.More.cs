/*
 * Builds the main and compare sheet presenters on first use from their serialized UIs, and follows
 * the main presenter's loaded content so that only the loaded sheet view raises double clicks and
 * feeds sheet moves to the markups control. The sheet's screen rect is passed to the pins,
 * viewport buttons and both markup managers. Issue markups are split into an opaque manager and a
 * transparent one, and the view can be centred on the opaque ones. Toolbar areas are wired to icon
 * button presenters. ITHandler calls go to the current issue tracker mode of SheetFullscreenLogic,
 * and the ISheetViewTest members report what is visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The view side SheetFullscreenLogic drives: the presenters of the sheet and of its compare sheet, the
/// overlays (pins, links, viewports, markups), the toolbars and their connections.
/// </summary>
public partial class SheetFullViewScreen : ISheetViewTest
{
    /// <summary>A toolbar button: when it shows, when it can be clicked, what it does.</summary>
    public class BtnPropConfig : IconButtonConnection
    {
        /// <summary>
        /// Adds nothing to IconButtonConnection; it gives the import buttons a named config type
        /// for InitImport.
        /// </summary>
        public BtnPropConfig(IGetEventedProperty<bool> visible, IGetEventedProperty<bool> interactable, Action click)
            : base(visible, interactable, click)
        {
        }
    }

    [SerializeField] public AnySheetPresenterUI presenterUI;
    [SerializeField] public AnySheetPresenterUI comparePresenterUI;
    [SerializeField] public SheetCompareControlsUI compareControlsUI;
    [SerializeField] public AlignToCompareUI alignToCompareUI;
    [SerializeField] public SheetIssuePins issuePins;
    [SerializeField] public Sheet2SheetLinks sheet2sheetLinks;
    [SerializeField] public MarkupManager markupsOpaqueView5;
    [SerializeField] public MarkupManager markupsTransparentView5;
    [SerializeField] public GUIGesturesHandler overlayButtons;
    [SerializeField] public GestureTargetHandler5 guiBlockers5;
    [SerializeField] public ui.common.Element back;
    [SerializeField] public ui.common.Element forward;
    [SerializeField] public ui.common.Element ruler2d;
    [SerializeField] public AddMarkerButton stampsBtn;
    [SerializeField] public SheetRuler sheetRuler;
    [SerializeField] public ui.common.Area refreshBtn;
    [SerializeField] public ui.common.Area detachZenrovexBtn;
    [SerializeField] public ui.common.Area exportBtn;
    [SerializeField] public ui.common.Area importBtn;
    [SerializeField] public ui.common.Area importFileBtn;
    [SerializeField] public ui.common.Area goToZenrovexBtn;
    [SerializeField] public ui.common.Element offlineLabel;

    public readonly MainBottomToolbar.Connection toolbarConnection = new MainBottomToolbar.Connection();

    public event Action OnUpdate;
    public event Action OnCurrentViewDoubleClick;

    AnySheetPresenter _presenter;
    AnySheetPresenter _comparePresenter;
    /// <summary>
    /// The view that holds the double-click subscription and the markups control; kept so they can
    /// be detached from that same view after GetView starts returning another.
    /// </summary>
    ISheetView doubleClickSource;
    readonly List<IGUIConnection.IconBtnPresenter> buttonPresenters = new List<IGUIConnection.IconBtnPresenter>();
    IGUIConnection.IconBtnPresenter goToZenrovexPresenter;
    ISheetPositionReciever markupsControl;
    /// <summary>
    /// Remembered so that RefreshViewportShields applies the last ToggleViewports choice to freshly
    /// refreshed buttons.
    /// </summary>
    bool viewportsVisible;
    bool linksVisible;
    bool compareToFront;
    /// <summary>
    /// The last rect given to SetImageRect; ShowMarkupsOnSheet falls back to it when no view is
    /// loaded.
    /// </summary>
    Rect imageRect;

    public AnySheetPresenter presenter
    {
        get
        {
            // Built once, so the HasContent handler is subscribed once. The compare presenter gets
            // no such handler, so double clicks and position updates follow only the main sheet.
            if (_presenter == null)
            {
                _presenter = new AnySheetPresenter(presenterUI, VectorDocumentProcessor.DocumentTextureType.Default);
                _presenter.HasContent.OnChanged += HandlePresenterContentChanged;
            }
            return _presenter;
        }
    }

    public AnySheetPresenter comparePresenter
    {
        get
        {
            if (_comparePresenter == null)
                _comparePresenter = new AnySheetPresenter(comparePresenterUI, VectorDocumentProcessor.DocumentTextureType.Compare);
            return _comparePresenter;
        }
    }

    /// <summary>The view showing the sheet; null while none is loaded.</summary>
    public ISheetView GetView()
    {
        // Going through the presenter property means the first call also builds the main
        // presenter.
        return presenter.sheetView;
    }

    /// <summary>The gestures of the sheet itself (pan, zoom).</summary>
    public IGestureHandler sheethandler { get { return GetView(); } }

    /// <summary>
    /// Detaches from the previous view before attaching to the new one, so a reload does not leave
    /// a second double-click handler on a view.
    /// </summary>
    void HandlePresenterContentChanged(bool loaded)
    {
        if (doubleClickSource != null)
        {
            doubleClickSource.OnDoubleClick -= HandleCurrentViewDoubleClick;
            doubleClickSource.PopPositionReciever(markupsControl);
        }
        doubleClickSource = loaded ? GetView() : null;
        if (doubleClickSource != null)
        {
            doubleClickSource.OnDoubleClick += HandleCurrentViewDoubleClick;
            // The markups control may still be null if SetMarkupsControlForSheetView has not run
            // yet; it is attached to the view later, when it is set.
            if (markupsControl != null)
                doubleClickSource.AddPositionReciever(markupsControl);
        }
    }

    void HandleCurrentViewDoubleClick()
    {
        if (OnCurrentViewDoubleClick != null)
            OnCurrentViewDoubleClick();
    }

    void LateUpdate()
    {
        if (OnUpdate != null)
            OnUpdate();
    }

    /// <summary>The logic told when the sheet moves (it lays the overlays out again).</summary>
    public void SetMarkupsControlForSheetView(ISheetPositionReciever control)
    {
        // The old control is popped from the current view before the new one is added, so only the
        // newest control follows the sheet.
        var v = GetView();
        if (v != null && markupsControl != null)
            v.PopPositionReciever(markupsControl);
        markupsControl = control;
        if (v != null && markupsControl != null)
            v.AddPositionReciever(markupsControl);
    }

    public void ToggleProgress(bool visible)
    {
        isLoadingSheet = visible;
        if (progressContainer != null)
            progressContainer.setEnabled(visible);
    }

    public void ClearView()
    {
        SetView(null);
    }

    public void SetLegacyView(string sheetPath, MySheetTiles tiles, Rect? pos, RectOffset margins)
    {
        // Tiles are refreshed before the view becomes current; with no pos the sheet is fitted to
        // the screen, otherwise the view focuses on pos at factor 1.
        legacyView.Refresh(sheetPath, tiles);
        SetView(legacyView);
        legacyView.SetMargins(margins);
        if (pos.HasValue)
            legacyView.FocusOnRect(pos.Value, 1f);
        else
            legacyView.FitToScreen();
    }

    /// <summary>
    /// Only loads the PDF page and reports through onOpened; SetPdfView is the separate step that
    /// makes pdvfView the current view.
    /// </summary>
    public void RefreshPdfView(string sheetPath, int pageIdx, float zoom, Vector2 offset, int rotation, Action<bool> onOpened)
    {
        pdvfView.Refresh(sheetPath, pageIdx, zoom, offset, rotation, onOpened);
    }

    public void SetPdfView(Rect? pos, RectOffset margins)
    {
        SetView(pdvfView);
        pdvfView.SetMargins(margins);
        if (pos.HasValue)
            pdvfView.FocusOnRect(pos.Value, 1f);
        else
            pdvfView.FitToScreen();
    }

    /// <summary>
    /// Empties and hides the PDF view without calling SetView.
    /// </summary>
    public void ClearPdfView()
    {
        pdvfView.Clear();
        pdvfView.Visible = false;
    }

    /// <summary>
    /// The right margin goes to the second toolbar and the large preview only; sheet view margins
    /// are set through SetSheetViewMargins.
    /// </summary>
    public void SetRightMargin(int right)
    {
        var offset = new RectOffset(0, right, 0, 0);
        toolbar2.setMargin(offset);
        markerLargePreview.SetMarginFromRight(right);
    }

    public void SetSheetViewMargins(RectOffset margins)
    {
        // Views that are not a PDVFSheetViewBase keep their margins.
        var v = GetView() as PDVFSheetViewBase;
        if (v != null)
            v.SetMargins(margins);
    }

    public void SetImageRect(Rect rect)
    {
        imageRect = rect;
        issuePins.SetImageRect(rect);
        // Viewport buttons take the rect only while visible; RefreshViewportShields gives them the
        // view's document rect again when they are shown.
        if (viewport2SceneButtons.Visible)
            viewport2SceneButtons.SetImageRect(rect);
        markupsOpaqueView5.SetImageRect(rect);
        markupsTransparentView5.SetImageRect(rect);
    }

    public void MoveSheetToMarkerPos(Vector2 pos, RectOffset margins)
    {
        var v = GetView();
        // With no view loaded, nothing changes, margins included.
        if (v == null)
            return;
        SetSheetViewMargins(margins);
        v.MoveToPosition(pos);
    }

    public void RefreshViewportShields(ralveto.Project.Sheet sheetDoc, ISheetView sheetView)
    {
        // A missing sheet or view clears and hides the shields instead of refreshing them.
        if (sheetDoc == null || sheetView == null)
        {
            ClearViewportShields();
            return;
        }
        viewport2SceneButtons.Refresh(sheetDoc, sheetView);
        viewport2SceneButtons.Visible = viewportsVisible;
        if (viewportsVisible)
            viewport2SceneButtons.SetImageRect(sheetView.GetDocumentRect());
    }

    public void ClearViewportShields()
    {
        viewport2SceneButtons.Clear();
        viewport2SceneButtons.Visible = false;
    }

    public void ToggleViewports(bool visible)
    {
        viewportsVisible = visible;
        // Only visibility changes here; the buttons' rect is set by SetImageRect or
        // RefreshViewportShields.
        viewport2SceneButtons.Visible = visible;
    }

    public void ToggleLinks(bool visible)
    {
        linksVisible = visible;
        sheet2sheetLinks.Visible = visible;
    }

    public void ToggleEditMarkupVisibe(bool visible)
    {
        editMarkup.setEnabled(visible);
        // Both are set so that, when hidden, the button also takes no room in the layout.
        editMarkupLayoutElement.IgnoreLayout = !visible;
    }

    public void SetSecondToolbarEnabled(bool enabled)
    {
        toolbar2.setEnabled(enabled);
    }

    public void SetGesturesActive(bool active)
    {
        gestureSystem.SetActive(active);
    }

    /// <summary>The markups of the current issue over the sheet, those of the others transparent behind them.</summary>
    public void ShowMarkupsOnSheet(List<SheetModeBase.IssueMarkups> opaque, List<SheetModeBase.IssueMarkups> transparent, bool animateTransparent, bool focusOnMarkups)
    {
        CloseSnapshotMarkups();
        var v = GetView();
        // Without a view, the last stored rect and a points width of 1 are used. With width 1, a
        // sheet point's x is scaled by the full rect width: in an 800-pixel-wide rect, x 0.5 lands
        // 400 pixels from the rect's left.
        var rect = v != null ? v.GetDocumentRect() : imageRect;
        var width = v != null ? v.WidthInPoints : 1f;
        // Show hides a manager that ends up with no markups, so an empty list also hides its
        // layer.
        markupsOpaqueView5.Show(opaque, false, rect, width);
        markupsTransparentView5.Show(transparent, animateTransparent, rect, width);
        // Only the opaque markups are framed. With screen rects (0,0,10,10) and (20,5,10,10) the
        // union runs from (0,0) to (30,15), so the view moves to (15,7.5).
        if (focusOnMarkups && v != null && markupsOpaqueView5.Markups.Count > 0)
        {
            var bounds = markupsOpaqueView5.ScreenRect(markupsOpaqueView5.Markups[0].markup);
            foreach (var m in markupsOpaqueView5.Markups)
            {
                var r = markupsOpaqueView5.ScreenRect(m.markup);
                bounds = Rect.MinMaxRect(Mathf.Min(bounds.xMin, r.xMin), Mathf.Min(bounds.yMin, r.yMin), Mathf.Max(bounds.xMax, r.xMax), Mathf.Max(bounds.yMax, r.yMax));
            }
            v.MoveToPosition(bounds.center);
        }
    }

    public void ShowMarkupOnSnapshot(MarkerComponent issue, List<vim.Marker.Markup> markups, vim.Marker.Comment comment)
    {
        // Clear empties both lists but leaves their Visible flags, so the visible-count properties
        // read zero while the snapshot shows.
        markupsOpaqueView5.Clear();
        markupsTransparentView5.Clear();
        ShowMarkupOnSnapshot(issue.data, markups);
    }

    /// <summary>Brings the compare sheet over the current one, or puts it back behind.</summary>
    public void HandleCompareOrderChange(bool compareInFront)
    {
        compareToFront = compareInFront;
        // Both presenters are told the same order, so each knows whether the compare sheet is in
        // front.
        presenter.SetCompareOrder(compareInFront);
        comparePresenter.SetCompareOrder(compareInFront);
    }

    public void RefreshToggleIssuesButton(bool state, string title)
    {
        toggleIssues.Title = title;
        // The toggle's state is 1 for on and 0 for off.
        toggleIssues.CurrentState = state ? 1 : 0;
    }

    void Connect(ui.common.Area btn, IIconButtonConnection connection)
    {
        // Missing areas are skipped. Each call makes a new presenter, and the list keeps every
        // presenter referenced.
        if (btn == null)
            return;
        var p = new IGUIConnection.IconBtnPresenter(btn);
        p.Connect(connection);
        buttonPresenters.Add(p);
    }

    public void InitRefreshConnection(IIconButtonConnection connection) { Connect(refreshBtn, connection); }
    public void InitDetachZenrovexConnection(IIconButtonConnection connection) { Connect(detachZenrovexBtn, connection); }
    public void InitExportConnection(IIconButtonConnection connection) { Connect(exportBtn, connection); }

    public void InitImport(BtnPropConfig importConfig, BtnPropConfig importFileConfig)
    {
        Connect(importBtn, importConfig);
        Connect(importFileBtn, importFileConfig);
    }

    /// <summary>The offline line: shown while the sheet comes from the cache, with the time of its last sync.</summary>
    public void InitOfflineToolbar(IGetEventedProperty<bool> isOffline, IGetEventedProperty<DateTime?> syncDate)
    {
        Action refresh = () =>
        {
            if (offlineLabel == null)
                return;
            offlineLabel.setEnabled(isOffline.Value);
            // The sync time is shown in local time with the current culture's short date and time
            // pattern; no sync date gives an empty title.
            offlineLabel.Title = syncDate.Value.HasValue ? syncDate.Value.Value.ToLocalTime().ToString("g") : "";
        };
        isOffline.OnChanged += v => refresh();
        syncDate.OnChanged += v => refresh();
        // Run once now so the label matches the properties before either one changes.
        refresh();
    }

    public void ConnectGoToZenrovexGallery(IIconButtonConnection connection)
    {
        if (goToZenrovexBtn == null)
            return;
        // Unlike Connect, the presenter is made once and reconnected on later calls.
        if (goToZenrovexPresenter == null)
            goToZenrovexPresenter = new IGUIConnection.IconBtnPresenter(goToZenrovexBtn);
        goToZenrovexPresenter.Connect(connection);
    }

    public void EnterCreateViewPortMode(ISheetView sheetView, ralveto.Project.Sheet sheetDoc, Action<Rect, Vector2> onDone, Action onCancel, Action onRemoveAllPorts)
    {
        createSheetPortManager.Show(sheetView, sheetDoc, onDone, onCancel, onRemoveAllPorts);
        // The create-port manager gets the view's document rect right after it is shown.
        createSheetPortManager.SetImageRect(sheetView.GetDocumentRect());
    }

    public void CloseCreateViewPortMode()
    {
        createSheetPortManager.Close();
    }

    // IZoomButtonsHandler
    public void ZoomIn() { ZoomInHandler(); }
    public void ZoomOut() { ZoomOutHandler(); }
    public void Fit() { FitHandler(); }

    // ITHandler: the issue tracker talks to the sheet's issue tracker mode.
    ITHandler TrackerMode { get { return SheetFullscreenLogic.Instance.CurrentIssueTrackerHandler; } }

    /// <summary>
    /// TrackerMode is read at each call, so calls reach whichever tracker mode is current and are
    /// dropped when there is none.
    /// </summary>
    void ITHandler.HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        var t = TrackerMode;
        if (t != null) t.HandleTexturePastedInChat(data, inputData);
    }

    void ITHandler.HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        var t = TrackerMode;
        if (t != null) t.HandleTextureEdit(data, inputData);
    }

    void ITHandler.HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change)
    {
        var t = TrackerMode;
        if (t != null) t.HandleIssueListSelectionChanged(change);
    }

    void ITHandler.HandleCreateNewIssue()
    {
        // Creating an issue is handled by the screen itself, not by the tracker mode.
        HandleOnCreateNewIssue();
    }

    void ITHandler.HandleEnterStampMode()
    {
        var t = TrackerMode;
        if (t != null) t.HandleEnterStampMode();
    }

    /// <summary>
    /// One shared false property, returned when there is no tracker mode, so the export and stamp
    /// buttons read as not interactable.
    /// </summary>
    static readonly EventedProperty<bool> noTracker = new EventedProperty<bool>(false);

    IGetEventedProperty<bool> ITHandler.IsExportButtonInteractable
    {
        get { var t = TrackerMode; return t != null ? t.IsExportButtonInteractable : noTracker; }
    }

    IGetEventedProperty<bool> ITHandler.IsStampButtonInteractable
    {
        get { var t = TrackerMode; return t != null ? t.IsStampButtonInteractable : noTracker; }
    }

    IconButtonConnection ITHandler.ExportToPdfButtonConnection
    {
        // Without a tracker mode there is no export connection.
        get { var t = TrackerMode; return t != null ? t.ExportToPdfButtonConnection : null; }
    }

    // ISheetViewTest
    public bool IsMarkupsVisible { get { return markupsOpaqueView5.Visible || markupsTransparentView5.Visible; } }
    public bool IsPinsVisible { get { return issuePins.Visible; } }
    /// <summary>
    /// Links and viewports count as visible only when both the stored flag and the component are
    /// on.
    /// </summary>
    public bool IsLinksVisible { get { return linksVisible && sheet2sheetLinks.Visible; } }
    public bool IsViewportsVisible { get { return viewportsVisible && viewport2SceneButtons.Visible; } }
    /// <summary>
    /// A hidden manager counts zero, even if its list still holds markups.
    /// </summary>
    public int GetVisibleOpaqueMarkupsCount { get { return markupsOpaqueView5.Visible ? markupsOpaqueView5.Markups.Count : 0; } }
    public int GetVisibleTransparentMarkupsCount { get { return markupsTransparentView5.Visible ? markupsTransparentView5.Markups.Count : 0; } }
    public int GetVisibleMarkupsCount { get { return GetVisibleOpaqueMarkupsCount + GetVisibleTransparentMarkupsCount; } }

    /// <summary>The markups of the issue selected in the tracker as shown (over its picture or over the sheet); null without one.</summary>
    List<vim.Marker.Markup> SelectedIssueMarkups
    {
        get
        {
            var issue = issueTracker.markersList.selectedIssue;
            if (issue == null)
                return null;
            // The markups over the issue's picture come first, then those over the sheet are
            // appended.
            var markups = SheetModeBase.UnpackForSave(issue.selectedMarkups.markupsOverTexture);
            markups.AddRange(SheetModeBase.UnpackForSave(issue.selectedMarkups.markupsOverSheet));
            return markups;
        }
    }
}
