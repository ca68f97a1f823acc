using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using zenrovex.messageBox;
using gui;
using iGUI;
using loader;
using UnityEngine;
using ralveto;
using static ralveto.Project;
using vim;
using application.logic;
using zenrovex;
using Object = UnityEngine.Object;
using ralveto.db;
using input2;
using _GUIDraw_;
using vim.types;
using vim2;
using amazon.lib;
using issue;
using markup;
using markup.create;
using ui.screens;
using FilterMode = UnityEngine.FilterMode;

#if false // second copy of ISheetLogicTest; the one built is ISheetLogicTest.cs
public interface ISheetLogicTest
{
    void ClearHistory();
    int GetHistoryStackCount();
    void SimulateMarkupClick(MarkerComponent issue);
    SheetModeBase.SheetMarkupsData GetCurrentMarkupsOnSheet();
}
#endif

public partial class SheetFullscreenLogic : IZoomButtonsHandler, ISheetPositionReciever, ISheetLogicTest, IToggleConsumer
{
    public static SheetFullscreenLogic Instance { get { return aux.LSingleton<SheetFullscreenLogic>.Instance; } }
    /// <summary>
    /// OVERLAY_MODE and SINGLE_MODE are opposite values of one flag, so passing false selects
    /// overlay and true selects single.
    /// </summary>
    public const bool OVERLAY_MODE = false;
    public const bool SINGLE_MODE = true;

    /// <summary>
    /// State shared by the controller and every sheet mode: the current sheet revision, the compare
    /// revision and compare settings, offline status and the derived visibility flags. Modes get
    /// this object, not the controller.
    /// </summary>
    public class SharedData
    {
        public readonly SheetFullViewScreen view;
        public SheetRevision sheetData { get; private set; }

        public ralveto.Project.Sheet sheetDoc
        {
            get
            {
                var value = sheetData;
                return value != null ? value.sheetDoc.nn : null;
            }
        }

        public readonly EventedProperty<bool> isOffline = new EventedProperty<bool>();
        public readonly EventedProperty<DateTime?> offlineSyncDate = new EventedProperty<DateTime?>(null);

        public readonly EventedProperty<SheetRevision> comparingSheetProp = new EventedProperty<SheetRevision>();
        public readonly IGetEventedProperty<bool> isComparing;
        public readonly EventedProperty<Vector2> compareOffsetPoints;

        public readonly IGetEventedProperty<bool> hasContentProp;
        public readonly IGetEventedProperty<bool> compare_hasContentProp;

        public readonly IGetEventedProperty<bool> CompareSheetLoadNotFinished;

        private readonly EventedProperty<SheetCompare.ModeSettings> _compareSettingsProp =
            new EventedProperty<SheetCompare.ModeSettings>();

        public IGetEventedProperty<SheetCompare.ModeSettings> compareSettingsProp => _compareSettingsProp;

        public SheetCompare.Colors lastCompare_Colors { get; private set; }
        public SheetCompare.MODE_SINGLE lastCompare_first { get; private set; }

        public SharedData(SheetFullViewScreen view)
        {
            this.view = view;

            // isComparing follows comparingSheetProp, so it turns true as soon as a compare
            // revision is assigned, before that revision has any loaded content.
            isComparing = new PropertyNot(new EventedPropObserver<SheetRevision>(null, comparingSheetProp, null));

            hasContentProp = view.presenter.HasContent;
            compare_hasContentProp = view.comparePresenter.HasContent;

            // True in the gap where the main sheet is loaded but the compare sheet is not yet.
            // Overlays, markups and mode switches check this flag so they don't act on a
            // half-built compare view.
            CompareSheetLoadNotFinished = new AllTrueProps(isComparing, hasContentProp, new PropertyNot(compare_hasContentProp));

            // The remembered colors and single-sheet choice start at a both-sheets colors blend
            // and the first sheet. The toggles below flip between these remembered values.
            lastCompare_Colors = SheetCompare.Colors.A_100_100_B;
            lastCompare_first = SheetCompare.MODE_SINGLE.FIRST_SHEET;

            SetCompareSettings(new SheetCompare.ModeSettings(lastCompare_Colors));
            // The offset is created after SetCompareSettings because that call only touches the
            // settings property. Keep any new code that reads compareOffsetPoints below this line.
            compareOffsetPoints = new EventedProperty<Vector2>(Vector2.zero);
        }

        public void SetSheet(SheetRevision sheetData)
        {
            this.sheetData = sheetData;
        }

        public SheetCompare.AllData? GetCompareData()
        {
            return SheetsHelper.GetCompareData(comparingSheetProp.Value, _compareSettingsProp.Value, compareOffsetPoints.Value);
        }

        /// <summary>
        /// A ModeSettings carries either colors or a single-sheet choice. Only the part that is
        /// present updates its remembered value, so the other mode's last choice survives a round
        /// trip. The property is always replaced, which notifies subscribers even if nothing
        /// changed.
        /// </summary>
        public void SetCompareSettings(SheetCompare.ModeSettings settings)
        {
            if (settings.colors.HasValue)
                lastCompare_Colors = settings.colors.Value;

            if (settings.single.HasValue)
                lastCompare_first = settings.single.Value;

            _compareSettingsProp.Value = settings;
        }

        public void Compare_SwitchColors()
        {
            SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Helper.Switch(lastCompare_Colors)));
        }
        
        public void Compare_SetColors(SheetCompare.Colors colors)
        {
            SetCompareSettings(new SheetCompare.ModeSettings(colors));
        }

        public void Compare_SwitchSingle()
        {
            var settings = new SheetCompare.ModeSettings(lastCompare_first == SheetCompare.MODE_SINGLE.FIRST_SHEET
                ? SheetCompare.MODE_SINGLE.SECOND_SHEET
                : SheetCompare.MODE_SINGLE.FIRST_SHEET);
            SetCompareSettings(settings);
        }

        /// <summary>
        /// Going to single mode shows whichever sheet the last colors favoured. If
        /// IsFirstMoreOrEqual holds for the last colors, the first sheet is shown.
        /// </summary>
        public void Compare_SetSingleMode()
        {
            var settings = new SheetCompare.ModeSettings(SheetCompare.Helper.IsFirstMoreOrEqual(lastCompare_Colors)
                ? SheetCompare.MODE_SINGLE.FIRST_SHEET
                : SheetCompare.MODE_SINGLE.SECOND_SHEET);
            SetCompareSettings(settings);
        }

        /// <summary>
        /// Going back to colors mode shows only the sheet that was visible in single mode, at full
        /// strength. FIRST_SHEET maps to A_100_0_B and SECOND_SHEET to A_0_100_B.
        /// </summary>
        public void Compare_SetColorsMode()
        {
            var settings = new SheetCompare.ModeSettings(lastCompare_first == SheetCompare.MODE_SINGLE.FIRST_SHEET
                ? SheetCompare.Colors.A_100_0_B
                : SheetCompare.Colors.A_0_100_B);
            SetCompareSettings(settings);
        }

        /// <summary>
        /// Clicking a sheet keeps the current compare kind. In colors mode it isolates that sheet's
        /// colors, otherwise it selects that sheet in single mode.
        /// </summary>
        public void Compare_FirstSheetClicked()
        {
            var cur = _compareSettingsProp.Value;
            if (cur.colors.HasValue)
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_0_B));
            else
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.MODE_SINGLE.FIRST_SHEET));
        }

        public void Compare_SecondSheetClicked()
        {
            var cur = _compareSettingsProp.Value;
            if (cur.colors.HasValue)
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_0_100_B));
            else
                SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.MODE_SINGLE.SECOND_SHEET));
        }
    }

    private SharedData shared;
    private SheetFullViewScreen view { get { return shared.view; } }
    public ralveto.Project.Sheet sheetDocument { get { return shared.sheetDoc; } }
    public bool IsVisible => currentMode.IsVisible;
    public bool IsLoaded => IsVisible && (view.GetView() != null);

    public static string lastSheetUUID = String.Empty;
    public static SheetOpenData.Mode lastModeType = SheetOpenData.Mode.NORMAL;

    private EventedProperty<bool> isOffline { get { return shared.isOffline; } }
    private EventedProperty<DateTime?> offlineSyncDate { get { return shared.offlineSyncDate; } }

    private EventedProperty<SheetRevision> comparingSheetProp { get { return shared.comparingSheetProp; } }
    private IGetEventedProperty<SheetCompare.ModeSettings> compareSettingsProp { get { return shared.compareSettingsProp; } }
    private IGetEventedProperty<bool> isComparing { get { return shared.isComparing; } }

    private IGetEventedProperty<bool> hasContentProp { get { return shared.hasContentProp; } }
    private IGetEventedProperty<bool> CompareSheetLoadNotFinished { get { return shared.CompareSheetLoadNotFinished; } }
    private EventedProperty<Vector2> compareOffsetPoints { get { return shared.compareOffsetPoints; } }

    private MarkupsSheetClickHandler markupsClickHandler;
    private SheetClusterClickHandler sheetClusterClickHandler;

    private ISheetMode currentMode;
    private IEventedProperty<bool> CurrentModeAllows_IssuesShields;
    private AllTrueProps IsIssuesShieldsVisible;
    private IEventedProperty<bool> CurrentModeAllows_Viewports;
    private AllTrueProps IsViewportsVisible;
    private EventedProperty<bool> IsChangingMode;
    private IEventedProperty<bool> CurrentModeAllows_Links;
    private AllTrueProps IsLinksVisible;
    private EventedProperty<bool> hasEditRights;
    private AllTrueProps linkSheetsForCompare;
    private AllTrueProps compareControlsVisible;
    private AllTrueProps halftoneControlVisible;
    private AllTrueProps shouldUseHalftone;
    private IconButtonConnection exportToPdfConnection;
    private EventedProperty<bool> CurrentModeAllows_CompareControls;
    private LinkedProps<bool> CurrentModeAllows_CompareControlsLink;
    private EventedProperty<bool> CurrentModeAllows_Halftone;
    private const bool useMulipagedViewer = false;

    /// <summary>
    /// Build order matters. The shared data and the derived properties must exist before
    /// SetMinimizedMode, because the first mode reads them. Handlers are attached with
    /// SetHandlerAndRefresh, so each one runs once right away against the minimized mode.
    /// </summary>
    public SheetFullscreenLogic()
    {
        shared = new SharedData(SheetFullViewScreen.Instance);

        IsChangingMode = new EventedProperty<bool>();

        CurrentModeAllows_IssuesShields = new EventedProperty<bool>();
        CurrentModeAllows_Viewports = new EventedProperty<bool>();
        CurrentModeAllows_Links = new EventedProperty<bool>();
        CurrentModeAllows_CompareControls = new EventedProperty<bool>();
        CurrentModeAllows_CompareControlsLink = new LinkedProps<bool>(null, CurrentModeAllows_CompareControls, false);
        CurrentModeAllows_Halftone = new EventedProperty<bool>();

        // Viewports, issue pins and links are hidden while the compare sheet is still loading.
        // Links are also hidden during a mode switch, since IsChangingMode is true only inside
        // SetMode.
        IsViewportsVisible = new AllTrueProps(hasContentProp, CurrentModeAllows_Viewports, new PropertyNot(CompareSheetLoadNotFinished));
        IsIssuesShieldsVisible = new AllTrueProps(hasContentProp, CurrentModeAllows_IssuesShields, new PropertyNot(CompareSheetLoadNotFinished));
        IsLinksVisible = new AllTrueProps(hasContentProp, CurrentModeAllows_Links, new PropertyNot(CompareSheetLoadNotFinished), new PropertyNot(IsChangingMode));

        sheetClusterClickHandler = new SheetClusterClickHandler(() => { view.moveSheetOnMarkerSelect = false; });
        markupsClickHandler = new MarkupsSheetClickHandler(view.markupsOpaqueView5, view.markupsTransparentView5);

        hasEditRights = new EventedProperty<bool>(false);
        exportToPdfConnection = new IconButtonConnection(GlobalObservers.IsPC_Standalone, new AllTrueProps(Markers2.exportToPdfIneractable, hasContentProp), HandleExportPDF);

        // Sheets are linked for compare only once both presenters have content. Dropping either
        // one unlinks them through HandleLinkCompareSheetsChange.
        linkSheetsForCompare = new AllTrueProps(isComparing, hasContentProp, shared.compare_hasContentProp);
        compareControlsVisible = new AllTrueProps(isComparing, CurrentModeAllows_CompareControls);
        // Halftone is offered only outside compare. shouldUseHalftone also requires the user
        // setting, so turning compare on forces halftone off in the presenter.
        halftoneControlVisible = new AllTrueProps(hasContentProp, CurrentModeAllows_Halftone, new PropertyNot(isComparing));
        shouldUseHalftone = new AllTrueProps(halftoneControlVisible, SettingsService.Instance.CurrentSettings.Halftone2dMode);

        view.comparePresenter.SetExtraAction(new MessageComponent.ButtonConfig("Exit compare", ExitCompare));
        // A mode must exist before the handlers below run, because several of them dereference
        // currentMode.
        SetMinimizedMode();

        IsIssuesShieldsVisible.SetHandlerAndRefresh(val => { view.ToggleIssuesSheilds(val); });
        IsViewportsVisible.SetHandlerAndRefresh(val => { view.ToggleViewports(val); });
        IsLinksVisible.SetHandlerAndRefresh(val => { view.ToggleLinks(val); });
        hasContentProp.SetHandlerAndRefresh(HandleLoadedChanged);
        CompareSheetLoadNotFinished.SetHandlerAndRefresh(HandleCompareOrderChange);
        linkSheetsForCompare.SetHandlerAndRefresh((HandleLinkCompareSheetsChange));
        compareControlsVisible.SetHandlerAndRefresh(HandleCompareControlsStateChanged);
        halftoneControlVisible.SetHandlerAndRefresh(HandleHalftoneControlsVisibleChanged);
        shouldUseHalftone.SetHandlerAndRefresh(HandleShouldUseHalftoneChange);

        markupsClickHandler.OnMarkerMarkupClicked += MarkupsClickHandler_OnMarkerMarkupClicked;
        filtersPanel.OnSelectedSheetsChanged += HandleOnSelectedSheetsChanged;
        FeaturesController.Instance.CurrentStateChanged += ProcessStateChanging;

        markers2.OnMarkersAdded += Markers2_OnMarkersAdded;
        markers2.OnMarkersDeleted += Markers2_OnMarkersDeleted;
        markers2.OnPermissionsChanged += RefreshAccess;
        markers2.OnLoadedProjectChanged += Markers2_OnLoadedProjectChanged;
        markers2.OnMarkersChanged += markers2_OnMarkerChanged;
        markersList.OnStateChanged += MarkersList_OnStateChanged;

        // Any project switch forgets the last sheet, so returning to this screen goes back to the
        // gallery instead of reopening a sheet from the previous project.
        LoadedProject.OnProjectWasChanged += (from, to) => { lastSheetUUID = string.Empty; };
        ProjectOpener.Instance.AfterLoad += AfterProjectLoaded;
        ProjectManager.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        ProjectManager.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        issueTracker.OnVisibilityChanged += HandleIssueTrackerVisibilityChanged;

        view.backToGallery.clickCallback += () => BackToGallery();
        view.toggleIssues.clickCallback += HandleXIssuesToggleCallback;
        view.back.clickCallback += HistoryBack;
        view.forward.clickCallback += HistoryForward;
        view.prev.clickCallback += OpenPrevSheet;
        view.next.clickCallback += OpenNextSheet;

        view.issuePins.OnClusterClicked += View_issuesSheilds_OnClusterClicked;
        view.issuePins.OnClusterDoubleClicked += View_issuesSheilds_OnClusterDoubleClicked;
        view.zoomIn.clickCallback += ZoomIn;
        view.fitToScreen.clickCallback += Fit;
        view.zoomOut.clickCallback += ZoomOut;

        view.fullscreenToolbar.zoomIn.clickCallback += ZoomIn;
        view.fullscreenToolbar.fitToScreen.clickCallback += Fit;
        view.fullscreenToolbar.zoomOut.clickCallback += ZoomOut;

        view.ruler2d.clickCallback += Ruler2d_clickCallback;
        view.jumpTo3d.clickCallback += View_jumpTo3d_clickCallback;
        view.addMarker.onCreateMarker += HandleOnCreateNewIssue;
        view.stampsBtn.onCreateMarker += HandleClickEnterStampsMode;
        view.positionOn3d.clickCallback += View_positionOn3d_clickCallback;

        view.OnUpdate += HandleUpdate;
        view.compareControlsUI.OnSetColorsMode += CompareControlsUI_OnSetColorsMode;
        view.compareControlsUI.OnSetSingleMode += CompareControlsUI_OnSetSingleMode;
        view.compareControlsUI.OnColorsChange += CompareControlsUI_OnColorsChange;
        view.compareControlsUI.OnSwitchColors += CompareControlsUI_OnSwitchColors;
        view.compareControlsUI.OnSheetCurrentClick += CompareControlsUI_OnSheetCurrentClick;
        view.compareControlsUI.OnSheetCompareClick += CompareControlsUI_OnSheetCompareClick;
        view.compareControlsUI.OnSwitchSingle += CompareControlsUI_OnSwitchSingle;
        view.compareControlsUI.OnAlign += AlignSheet_clickCallback;
        view.compareControlsUI.OnClose += CompareControlsUI_OnClose;

        isComparing.OnChanged += IsComparing_OnChanged;
        // The compare settings and offset handlers are attached last, so their first refresh
        // pushes the initial values to the presenter and the compare controls.
        compareSettingsProp.SetHandlerAndRefresh(HandleCompareSettingsChanged);
        compareOffsetPoints.SetHandlerAndRefresh(HandleCompareOffsetChanged);

        // ZENROVEX for sheet
        hasZenrovexProp = new EventedProperty<bool>(false);
        // hasZenrovexLink re-points hasZenrovexProp to each opened revision's ZENROVEX-link property. With a null
        // source the value stays false.
        hasZenrovexLink = new LinkedProps<bool>(null, hasZenrovexProp, false);
        view.InitRefreshConnection(new IconButtonConnection(hasZenrovexProp, TypeHelper.CreateTrueProp(), HandleZenrovexRefresh));

        view.InitDetachZenrovexConnection(new IconButtonConnection(new AllTrueProps(hasZenrovexProp, hasEditRights), TypeHelper.CreateTrueProp(), HandleZenrovexDetach));
        view.InitOfflineToolbar(isOffline, offlineSyncDate);

        view.InitExportConnection(exportToPdfConnection);

        // Importing from the file system is offered only on standalone builds and only for sheets
        // without a ZENROVEX link. Both import buttons also require edit rights.
        var importBtnProp = new AllTrueProps(new PropertyNot(hasZenrovexProp), GlobalObservers.Is_Standalone);
        var importBtnConfig = new SheetFullViewScreen.BtnPropConfig(importBtnProp, hasEditRights, HandleUpdateWithFile);
        var importFileBtnProp = new PropertyNot(hasZenrovexProp);
        var importFileBtnConfig = new SheetFullViewScreen.BtnPropConfig(importFileBtnProp, hasEditRights, HandleUpdateWithDoc);
        view.InitImport(importBtnConfig, importFileBtnConfig);

        view.toolbarConnection.resetClusterCanBeVisible = true;
        view.toolbarConnection.CallChange();
        view.SetMarkupsControlForSheetView(this);
        view.ToggleEditMarkupVisibe(false);
        InitHotkeys();
    }

    private void AlignSheet_clickCallback()
    {
        TrySetAlignMode();
    }

    EventedProperty<bool> hasZenrovexProp;
    LinkedProps<bool> hasZenrovexLink;

    /// <summary>
    /// The popup callback re-reads sheetDocument when the user confirms, not when the popup is
    /// opened.
    /// </summary>
    private void HandleZenrovexDetach()
    {
        if (sheetDocument != null)
        {
            DetachingSheetsPopup.Instance.Show(DetachingSheetsPopup.DetachedSheetContentEnum.Cached, () =>
            {
                HandleDetachChoise(sheetDocument);
            });
        }
    }

    private void HandleDetachChoise(Sheet sheetDoc)
    {
        Statistics.AddStat(StatActionType.DETACH_SHEETS);
        
        // The user's choice is read from the popup singleton after it closes. Only the Latest
        // choice requests the newest content.
        var latest = DetachingSheetsPopup.Instance.DetachedSheetContent == DetachingSheetsPopup.DetachedSheetContentEnum.Latest;
        ProgressScreenController.Instance.QueueProcess(new DetachSheetsProcess(new List<Sheet> { sheetDoc }, latest));
    }
    
    /// <summary>
    /// A reload reopens the same sheet in its last mode with forceReload set. It keeps the
    /// this-sheet-only issue filter if that filter was active.
    /// </summary>
    private void HandleZenrovexRefresh()
    {
        var sheetDoc = sheetDocument;
        if (sheetDoc != null)
        {
            var openData = new SheetOpenData(((IDocument) sheetDoc).UUID, lastModeType);
            openData.forceFilter = IssueFiltersPanel.Instance.SelectedOnlyThisSheetFilter(sheetDoc);
            openData.forceReload = true;
            Open(openData);
        }
    }


    bool IToggleConsumer.IsActive => IsVisible;
    private ConsumersQueueAll queue;
    bool nextInteractable;
    bool prevInteracfable;

    /// <summary>
    /// Consumers are registered in priority order: the current mode first, then the compare
    /// controls, then the common hotkeys. A mode can therefore claim a key such as Escape before it
    /// reaches the back-to-gallery trigger.
    /// </summary>
    private void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Sheet Full View", true);
        queue.Register(GenerateCurrentModeConsumer());
        queue.Register(view.compareControlsUI);
        queue.Register(GenerateCommonConsumer());

        LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    private IToggleConsumer GenerateCommonConsumer()
    {
        var triggers = new List<TriggerData>
        {
            TriggerData.Generate(view.addMarker.GetAreaForHotKey(), Input2.createIssueConfig),
            TriggerData.Generate(view.stampsBtn.GetAreaForHotKey(), Input2.createStampConfig),
            TriggerData.Generate(view.backToGallery,
                new HotKeyConfig(KeyCode.Escape),
                new HotKeyConfig(KeyCode.Backspace)),
        };

        return new TriggersContainer("Common", triggers);
    }

    private IToggleConsumer GenerateCurrentModeConsumer()
    {
        return new CutomConsumer(null,
            ConsumeByCurrentMode,
            LogAllModes
        );
    }

    private void ConsumeByCurrentMode(IReusableData inputData)
    {
        currentMode.Consume(inputData);
    }

    private void LogAllModes(Input2Log log)
    {
    }

    private void HandleExportPDF()
    {
        int highlightPresetIndex;
        var presets = IssueFiltersPanel.Instance.GetCopyOfCurrentPresets(out highlightPresetIndex);
        ExportToPdfMessage.Instance.Open(presets, highlightPresetIndex, false, HandleExport);
    }

    private void HandleUpdateWithFile()
    {
        var doc = sheetDocument;
        SheetsImport.Instance.SelectFilesFromFileSystemAndImport(new List<string>(), doc);
    }

    private void HandleUpdateWithDoc()
    {
        var doc = sheetDocument;
        var gallery = LSingleton<Gallery>.Instance;
        gallery.ShowHistoryOrDefault();
        gallery.StartToSheet2DOperation(StatActionType.ADD_FILE_TO_SHEET, doc);
    }

    /// <summary>
    /// Export runs only when the sheet view exists. It is skipped when there is no sheet, unless a
    /// compare load is still pending, and then it goes ahead with a null sheet.
    /// </summary>
    private void HandleExport(ExportToPdfOptions options)
    {
        if (!IsLoaded)
        {
            return;
        }

        if (sheetDocument == null && !CompareSheetLoadNotFinished.Value)
        {
            return;
        }

        var exporter = new SheetExportToPDFHandler();
        exporter.Export(sheetDocument, options);
    }

    private void View_issuesSheilds_OnClusterDoubleClicked(IssueCluster cluster, Vector2 pos)
    {
        sheetClusterClickHandler.IssuesSheilds_OnClusterDoubleClicked(cluster, pos);
    }

    private void View_issuesSheilds_OnClusterClicked(IssueCluster cluster, Vector2 pos)
    {
        sheetClusterClickHandler.IssuesSheilds_OnClusterClicked(cluster, pos, HandleClusterClicked);
    }

    private void HandleClusterClicked()
    {
        SetIssueTrackerModeWithCheck();
    }

    /// <summary>
    /// The issue is selected with the tracker reported as closed and default repositioning. The
    /// view is stopped from moving the sheet to the pin before selection, so a click on a markup
    /// doesn't scroll the sheet away.
    /// </summary>
    private void MarkupsClickHandler_OnMarkerMarkupClicked(MarkerComponent issue)
    {
        if (issue == null)
            return;
        view.moveSheetOnMarkerSelect = false;
        var trackerIsOpen = false;
        markers2.MarkerClicked(new Markers2.IssueClick(issue, false), trackerIsOpen, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);

        SetIssueTrackerModeWithCheck();
    }

    public bool HasTexture()
    {
        return view.markerLargePreview.Visible;
    }

    /// <summary>
    /// Content load or unload changes what markups can be drawn, which gesture handlers apply and
    /// the document rect the mode lays out against.
    /// </summary>
    private void HandleLoadedChanged(bool obj)
    {
        RefreshMarkups();
        RefreshGestureSystem();
        OnSheetPositionUpdated();
    }

    /// <summary>
    /// The document rect is pushed only while the screen is visible and the sheet view exists. Both
    /// the mode and the view need the same rect, or overlays drift from the sheet.
    /// </summary>
    public void OnSheetPositionUpdated()
    {
        var v = view.GetView();
        if (IsVisible && v != null)
        {
            var documentRect = v.GetDocumentRect();
            currentMode.SetImageRect(documentRect);
            view.SetImageRect(documentRect);
        }
    }

    /// <summary>
    /// The cached flags are kept so ApplyCurrentModeVisuals can pass them to a freshly created mode
    /// without querying the gallery again.
    /// </summary>
    public void RefreshNextPrevState()
    {
        var sheetDoc = sheetDocument;
        nextInteractable = false;
        prevInteracfable = false;
        if (sheetDoc != null)
        {
            nextInteractable = DocumentsGallery.Instance.FindNextFile(sheetDoc) != null;
            prevInteracfable = DocumentsGallery.Instance.FindPreviousFile(sheetDoc) != null;
        }

        view.next.Interactable = nextInteractable;
        view.prev.Interactable = prevInteracfable;

        currentMode.RefreshNextPrevState(nextInteractable, prevInteracfable);
    }

    /// <summary>
    /// Opens or refreshes a sheet. The revision is rebuilt when the document changed, when
    /// forceReload is set, or when the body differs from the current one. A full presenter load,
    /// with a history push, happens only on reload. Otherwise the view moves to openData.Rect and
    /// the ready handler runs at once. An unknown UUID returns to the gallery and clears
    /// lastSheetUUID.
    /// </summary>
    public void Open(SheetOpenData openData)
    {
        if (openData == null)
        {
            Debug.LogError("not supported");
            return;
        }

        var prj = LoadedProject.Instance;
        if (prj == null)
        {
            Debug.LogError("project not loaded");
            return;
        }

        var sheetUuid = openData.sheetUUID;
        // lastSheetUUID is set before the lookup, so even a failed open is remembered until
        // BackToGallery(true) clears it.
        lastSheetUUID = sheetUuid;

        var newSheetDoc = prj.GetSheet(sheetUuid) as ralveto.Project.Sheet;
        var sheetDocChanged = newSheetDoc != sheetDocument;
        var reloadSheet = sheetDocChanged || openData.forceReload;

        // A same-document open can still rebuild the revision when the body changed. reloadSheet
        // stays false then, so no presenter load or history entry follows.
        if (reloadSheet || !SheetsHelper.IsSameBody(newSheetDoc, sheetDocument))
        {
            SheetRevision sheetRevision = null;
            var nnSheet = GeneralHelper.CreateNN(newSheetDoc);
            if (nnSheet != null)
                sheetRevision = SheetRevision.GenerateLastVersion(nnSheet.Value).nn;
            SetCurrentSheet(sheetRevision);
        }

        hasEditRights.Value = shared.sheetDoc != null &&
                              SheetsHelper.HasEditRights(shared.sheetDoc);
        view.ConnectGoToZenrovexGallery(shared.sheetData?.openInZenrovexConnection);

        hasZenrovexLink.ChangeSource(shared.sheetData?.IsRevisionWithZenrovexLinkProp);

        view.issuePins.Refresh(sheetDocument, reloadSheet, false, currentMode.IssuesShieldsMode.Value);

        // Switching documents always leaves compare, because the compare revision belongs to the
        // previous sheet.
        if (sheetDocChanged)
        {
            ExitCompare();
            filtersPanel.HandleCurrentSheetChanged(sheetDocument);
        }

        ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);

        view.title.Title = sheetDocument != null ? DocumentHelper.GetFullName(sheetDocument) : "";

        if (openData.forceFilter)
            filtersPanel.SetFilterByCurrentSheet();
        if (reloadSheet)
            IssueFiltersPanel.Instance.ClearCustomClusterFilter();

        RefreshToggleIssuesButton(sheetDocument);

        RefreshHistoryBackForward();
        RefreshNextPrevState();

        if (sheetDocument != null)
        {
            // The mode is set before loading, so toolbars and gestures match the request at once.
            // On a reload with a non-persistent mode, SetNormalMode below replaces it and
            // setModeFromOpenData is cleared, so the requested mode is applied again when the
            // sheet is ready.
            SetMode(openData);

            FeaturesController.Instance.CurrentState = ScreensEnum.SHEET_FULLVIEW_SCREEN;
            bool setModeFromOpenData = true;

            // Runs when the sheet content is ready: right away when nothing was reloaded, or from
            // the load success handler otherwise. res is null in the first case, so offline status
            // is left unchanged.
            Action<SheetFileLoadResult?> handleSheetReady = res =>
            {
                view.jumpTo3d.Interactable = sheetDocument != null && SheetsHelper.SheetHasViewports(sheetDocument) && LoadedProject.Instance.Prj4_IsExistViewerScene();
                view.ruler2d.Interactable = sheetDocument != null && SheetsHelper.SheetHasViewports(sheetDocument);
                RefreshCreateOverlayAccess();

                if (!setModeFromOpenData) SetMode(openData);

                if (reloadSheet)
                    currentMode.HandleSheetReload();

                view.sheet2sheetLinks.Open(sheetDocument, view.GetView());
                view.RefreshViewportShields(sheetDocument, view.GetView());

                if (res != null)
                {
                    var fileRes = res.Value.file;
                    isOffline.Value = fileRes.isOffline;
                    offlineSyncDate.Value = fileRes.syncDate;
                    if (hasZenrovexProp.Value)
                    {
                        Statistics.AddStat(StatActionType.OPEN_SHEET_PUBLIC);
                    }
                }

                if (openData.whenSheetLoadedArg != null)
                    openData.whenSheetLoadedArg();
            };

            if (reloadSheet)
            {
                if (!currentMode.Persistent)
                {
                    SetNormalMode();
                    setModeFromOpenData = false;
                }

                // The history push happens only on reload. HistoryNavigate sets IgnorePush around
                // its Open call so that going back or forward doesn't add an entry.
                history.Push(sheetUuid, openData.Rect);
                RefreshHistoryBackForward();

                SheetSuccessHandler successHandler = new SheetSuccessHandler(openData.Rect, () => { return currentMode.GetMargins(); });
                successHandler.AddSuccessHandler((fileRes) => { handleSheetReady(fileRes); });

                // The offline status is reset before the load, and the load result sets it again.
                isOffline.Value = false;
                offlineSyncDate.Value = null;

                Load(shared.sheetData, view.presenter, successHandler);
            }
            else
            {
                if (openData.Rect != null)
                    view.MoveSheetToMarkerPos(openData.Rect.Value.center, currentMode.GetMargins());

                handleSheetReady(null);
            }
        }
        else
        {
            Debug.LogWarning("Can't find sheet with guid: " + sheetUuid);
            BackToGallery(true);
        }
    }

    /// <summary>
    /// ZENROVEX-linked revisions load through their ZENROVEX object. Others load the sheet document straight
    /// into the presenter. The positional flags of SheetLoadInPresenterData2 are passed on
    /// unchanged.
    /// </summary>
    private void Load(SheetRevision sheetRevision, AnySheetPresenter presenter, ISheetSuccessHandler successHandler)
    {
        var page = SheetsHelper.GetPage(sheetRevision.evvirelRevSheet.nn);
        var loadData = new SheetLoadInPresenterData2(presenter, false, page, false, false, true, successHandler);
        if (sheetRevision.zenrovex != null)
            sheetRevision.zenrovex.Load(loadData);
        else
        {
            var input = new SheetLoadInputG<ralveto.Project.Sheet>(sheetRevision.evvirelRevSheet.nn, loadData.useMulipagedViewer, loadData.page, loadData.tryLoadFirstPage, loadData.handler);
            loadData.presenter.Load(input);
        }
    }

    private SheetOpenData.Mode GetCurrentModeType(SheetOpenData.Mode defaultMode = SheetOpenData.Mode.NORMAL)
    {
        if (currentMode.HasModeType(out SheetOpenData.Mode modeType))
            return modeType;
        return defaultMode;
    }

    private void SetMode(SheetOpenData openData)
    {
        switch (openData.mode)
        {
            case SheetOpenData.Mode.NORMAL:
                SetNormalMode();
                break;
            case SheetOpenData.Mode.ISSUE_TRACKER:
                ToggleIssueModes.Mode? issueMode = null;
                var issueTrakerData = openData.issueTrakerOpenData;
                if (issueTrakerData != null)
                    issueMode = issueTrakerData.issueTrackerMode;
                SetIssueTrackerModeWithCheck(issueMode);
                break;
            case SheetOpenData.Mode.STAMPS:
                SetStampMode(openData.stampOpenData);
                break;
            default:
                SetNormalMode();
                break;
        }
    }

    /// <summary>
    /// Mode switch protocol: exit the old mode, build and subscribe the new one, apply its visuals,
    /// then clear IsChangingMode, and activate it last. Activation runs after the flag drops, so
    /// handlers gated on IsChangingMode, such as links visibility, see the new mode. Re-entry is
    /// only logged, not blocked.
    /// </summary>
    private void SetMode(Func<ISheetMode> modeGetter)
    {
        if (IsChangingMode.Value)
            Debug.LogError("Exception: ChangeCurrentMode recursive");
        IsChangingMode.Value = true;

        if (currentMode != null)
            currentMode.Exit();

        currentMode = modeGetter();
        HandleModeChanged();

        IsChangingMode.Value = false;

        currentMode.Activate();
    }

    private void HandleModeChanged()
    {
        ApplyCurrentModeVisuals();
        OnSheetPositionUpdated();
        RefreshGestureSystem();
        RefreshHistoryBackForward();

        // Only visible modes are remembered, so the minimized mode never becomes the mode that
        // reopening a sheet restores.
        if (currentMode.IsVisible)
            lastModeType = GetCurrentModeType();
    }

    /// <summary>
    /// Pushes each of the new mode's current values through the same handlers its OnChanged events
    /// use, since those events only fire on later changes.
    /// </summary>
    private void ApplyCurrentModeVisuals()
    {
        CurrentMode_IsIssuesVisible_OnChanged(currentMode.IsIssuesVisible.Value);
        Mode_IssuesShieldsMode_OnChanged(currentMode.IssuesShieldsMode.Value);
        CurrentModeAllows_CompareControlsLink.ChangeSource(currentMode.IsCompareControlsCouldBeVisible);
        CurrentMode_IsGesturesActive_OnChanged(currentMode.IsGesturesActive.Value);
        CurrentMode_RefreshViewPortShieldsVisibility(currentMode.IsViewportsVisible.Value);
        CurrentMode_IsLinksVisible_OnChanged(currentMode.IsLinksVisible.Value);
        CurrentMode_IsTopToolbarVisible_OnChanged(currentMode.IsTopToolbarVisible.Value);
        CurrentMode_IsSecondTopToolbarVisible_OnChanged(currentMode.IsSecondTopToolbarVisible.Value);
        Mode_IsClusterRadiusSliderVisible_OnChanged(currentMode.IsClusterRadiusSliderVisible.Value);
        Mode_Is3wayToggleVisible_OnChanged(currentMode.Is3wayToggleVisible.Value);
        Mode_IsHalftoneAllowed_OnChanged(currentMode.IsHalftoneAllowed.Value);

        RefreshMarkups();
        
        Mode_OnBottomToolbarChanged();
        currentMode.RefreshNextPrevState(nextInteractable, prevInteracfable);
        this.RefreshHistoryBackForward();
    }

    /// <summary>
    /// Events are added to the mode instance and never removed. Each mode is a fresh object from a
    /// getter, and the old one is only exited.
    /// </summary>
    private void SubscribeForMode(ISheetMode mode)
    {
        mode.IsGesturesActive.OnChanged += CurrentMode_IsGesturesActive_OnChanged;
        mode.IsSecondTopToolbarVisible.OnChanged += CurrentMode_IsSecondTopToolbarVisible_OnChanged;
        mode.IsTopToolbarVisible.OnChanged += CurrentMode_IsTopToolbarVisible_OnChanged;
        mode.IsViewportsVisible.OnChanged += CurrentMode_RefreshViewPortShieldsVisibility;
        mode.IsLinksVisible.OnChanged += CurrentMode_IsLinksVisible_OnChanged;
        mode.IsIssuesVisible.OnChanged += CurrentMode_IsIssuesVisible_OnChanged;
        mode.IssuesShieldsMode.OnChanged += Mode_IssuesShieldsMode_OnChanged;
        mode.Is3wayToggleVisible.OnChanged += Mode_Is3wayToggleVisible_OnChanged;
        mode.IsHalftoneAllowed.OnChanged += Mode_IsHalftoneAllowed_OnChanged;
        mode.IsClusterRadiusSliderVisible.OnChanged += Mode_IsClusterRadiusSliderVisible_OnChanged;
        mode.OnMarkupsChanged += RefreshMarkups;

        mode.OnBottomToolbarChanged += Mode_OnBottomToolbarChanged;
    }

    /// <summary>
    /// Markups are drawn over the sheet only when no compare load is pending and the sheet has
    /// content. Otherwise they go over a texture snapshot, or are cleared. Sheet markup clicks are
    /// handled only when over-sheet markups are shown and there is either one opaque markup with no
    /// transparent ones, or more than one markup in total.
    /// </summary>
    private void RefreshMarkups()
    {
        bool showSheetMarkups, showSheetMarkupOnSnapshot;
        var modeState = currentMode.markupsData;
        if (!CompareSheetLoadNotFinished.Value)
        {
            if (modeState.markupsOverSheet.IsVisible && view.presenter.HasContent.Value)
            {
                var markups = modeState.markupsOverSheet;
                view.ShowMarkupsOnSheet(markups.opaqueMarkups, markups.transparentMarkups, markups.animateTransparentMarkups, markups.focusOnMarkups);
                showSheetMarkupOnSnapshot = false;
                // Examples: 1 opaque and 0 transparent gives true. 0 opaque and 1 transparent
                // gives false. 1 opaque and 1 transparent gives true, since the total is 2.
                showSheetMarkups = markups.transparentMarkups.Count == 0 && markups.opaqueMarkups.Count > 0 || (markups.opaqueMarkups.Count + markups.transparentMarkups.Count) > 1;
            }
            else if (modeState.markupsOverTexture.IsVisible)
            {
                var m = modeState.markupsOverTexture;
                view.ShowMarkupOnSnapshot(m.issue, m.markups, m.comment);
                showSheetMarkupOnSnapshot = false;
                showSheetMarkups = false;
            }
            else
            {
                showSheetMarkupOnSnapshot = true;
                showSheetMarkups = false;
            }
        }
        else
        {
            showSheetMarkupOnSnapshot = true;
            showSheetMarkups = false;
        }

        if (showSheetMarkupOnSnapshot)
            view.ClearMarkups();

        markupsClickHandler.IsActive = showSheetMarkups;
    }

    private void Mode_IssuesShieldsMode_OnChanged(SheetIssuePins.Mode smode)
    {
        view.issuePins.RefreshIfModeChange(smode, sheetDocument);
    }

    private void CurrentMode_IsIssuesVisible_OnChanged(bool val)
    {
        CurrentModeAllows_IssuesShields.Value = val;
    }

    private void CurrentMode_IsLinksVisible_OnChanged(bool val)
    {
        CurrentModeAllows_Links.Value = val;
    }
    private void CurrentMode_RefreshViewPortShieldsVisibility(bool val)
    {
        CurrentModeAllows_Viewports.Value = val;
    }

    private void CurrentMode_IsTopToolbarVisible_OnChanged(bool val)
    {
        view.standartTopBars.setEnabled(val);
    }

    private void CurrentMode_IsSecondTopToolbarVisible_OnChanged(bool val)
    {
        view.SetSecondToolbarEnabled(val);
    }

    private void CurrentMode_IsGesturesActive_OnChanged(bool val)
    {
        view.SetGesturesActive(val);
    }

    private void Mode_OnBottomToolbarChanged()
    {
        view.toolbarConnection.CallChange();
    }

    private void Mode_IsClusterRadiusSliderVisible_OnChanged(bool val)
    {
        view.toolbarConnection.clusterRadiusVisible = val;
    }

    /// <summary>
    /// viewBlock is copied, changed and assigned back, so the toolbar connection sees the change;
    /// it may be a value type.
    /// </summary>
    private void Mode_Is3wayToggleVisible_OnChanged(bool val)
    {
        var viewBlock = view.toolbarConnection.viewBlock;
        viewBlock.markups3WayToggleVisible = val;
        view.toolbarConnection.viewBlock = viewBlock;
    }

    private void Mode_IsHalftoneAllowed_OnChanged(bool val)
    {
        CurrentModeAllows_Halftone.Value = val;
    }

    private void RefreshGestureSystem()
    {
        var handlers = new List<IGestureHandler>();
        if (IsVisible)
        {
            if (view.sheethandler != null)
            {
                handlers.Add(view.sheethandler);
                handlers.Add(markupsClickHandler);
            }

            handlers.AddRange(currentMode.GetGestureHandlers());
            handlers.Add(view.guiBlockers);
            handlers.Add(view.guiBlockers5);
            handlers.Add(IGUIMessageGestureBlocker.Instance);
        }

        view.gestureSystem.Refresh(handlers);
    }

    private void HandleRulerModeCreateIssue(List<IRawData> rulers)
    {
        if (!CreateNewIssue(rulers))
            SetNormalMode();
    }

    private void SetMinimizedMode()
    {
        SetMode(MinimizedMode_Getter);
    }

    private SheetMinimizedMode MinimizedMode_Getter()
    {
        var mode = new SheetMinimizedMode(shared);
        SubscribeForMinimizedMode(mode);
        return mode;
    }

    private void SubscribeForMinimizedMode(SheetMinimizedMode mode)
    {
        SubscribeForMode(mode);
    }

    private void SetNormalMode()
    {
        SetMode(NormalMode_Getter);
    }

    private SheetNormalMode NormalMode_Getter()
    {
        var mode = new SheetNormalMode(shared);
        SubscribeForNormalMode(mode);
        return mode;
    }

    private void SubscribeForNormalMode(SheetNormalMode mode)
    {
        mode.OnGoToIssueTrackerMode += NormalToIssueTrackerMode;
        mode.OnCompareSheetSelected += CompareWith;
        SubscribeForMode(mode);
    }

    /// <summary>
    /// The compare starts with both sheets blended and any alignment offset saved earlier for this
    /// pair of sheet UUIDs.
    /// </summary>
    private void CompareWith(SheetRevision sheetRevision)
    {
        var offsetPoints = SheetsHelper.GetAlignOffsetPoints((sheetDocument as IDocument)?.UUID, (sheetRevision?.sheetDoc.nn as IDocument)?.UUID);
        Compare(sheetRevision, new SheetCompare.Settings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B), offsetPoints));
    }

    /// <summary>
    /// When no issue mode is requested and an issue is selected on a sheet, the global markups
    /// filter decides. In markups filter mode, the markup mode is used only if the issue was
    /// created on this sheet. In any other filter mode, 2D mode is used.
    /// </summary>
    private void NormalToIssueTrackerMode(ToggleIssueModes.Mode? issueMode)
    {
        if (issueMode == null)
        {
            var sm = markersList.selectedIssue;
            var sheetDoc = sheetDocument;
            if (sm != null && sheetDoc != null)
            {
                // handle case when user is taking sheet snapshot with adding first watchpoint
                if (SettingsService.Instance.CurrentSettings.Pyre2dMode.Value == MarkupsToggle3Way.FilterMode.MARKUPS)
                {
                    if (MarkersHelper.IsMarkerCreatedOnSheet(sm.selectedData, (sheetDoc as IDocument).UUID))
                        issueMode = ToggleIssueModes.Mode.ModeMarkup;
                }
                else
                {
                    issueMode = ToggleIssueModes.Mode.Mode2D;
                }
            }
        }

        SetIssueTrackerMode(issueMode);
    }

    /// <summary>
    /// The current mode may take over the request to go to the issue tracker. When it does, no mode
    /// switch happens. Nothing happens before the first mode exists.
    /// </summary>
    private void SetIssueTrackerModeWithCheck(ToggleIssueModes.Mode? issueMode = null)
    {
        if (currentMode != null && !currentMode.OverrideGoToIssueTrackerMode(issueMode))
            SetMode(() => IssueTrackerMode_Getter(issueMode));
    }

    private void SetIssueTrackerMode(ToggleIssueModes.Mode? issueMode = null)
    {
        SetMode(() => IssueTrackerMode_Getter(issueMode));
    }

    private SheetIssueTrackerMode IssueTrackerMode_Getter(ToggleIssueModes.Mode? issueMode)
    {
        var mode = new SheetIssueTrackerMode(shared, issueMode, exportToPdfConnection);
        SubscribeForIssueTrackerMode(mode);
        return mode;
    }

    private void SubscribeForIssueTrackerMode(SheetIssueTrackerMode mode)
    {
        SubscribeForMode(mode);
        mode.OnCloseIssueTracker += SetNormalMode;
        mode.OnEditMarkup += IssueTrackerMode_OnEditMarkup;
        mode.OnTexturePastedInChat += Handle_OnTexturePastedInChat_IssueTracker;
        mode.OnTextureEdit += Handle_OnEditTextureInChat_IssueTracker;
        mode.OnCreateIssue += HandleOnCreateNewIssue;
        mode.OnCreateStamp += EnterStampsModeFromIssueTracker;
        mode.OnCompareIssue += Mode_OnCompareIssue;
    }

    private void EnterStampsModeFromIssueTracker()
    {
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(shared.sheetDoc, EnterStampsModeWithIssue);
    }

    private void Mode_OnCompareIssue(SheetRevision obj)
    {
        CompareWith(obj);
    }

    private void HandleClickEnterStampsMode()
    {
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(shared.sheetDoc, EnterStampsModeWithoutIssue);
    }

    private void EnterStampsModeWithIssue()
    {
        SetStampMode(new SheetOpenData_StampMode(markersList.selectedIssue));
    }

    private void EnterStampsModeWithoutIssue()
    {
        SetStampMode();
    }

    private void SetStampMode(SheetOpenData_StampMode openData = null)
    {
        SetMode(() => StampMode_Getter(openData));
    }

    private SheetStampsMode StampMode_Getter(SheetOpenData_StampMode openData)
    {
        var mode = new SheetStampsMode(shared, openData);
        SubscribeForStampsMode(mode);
        return mode;
    }

    private void SubscribeForStampsMode(SheetStampsMode mode)
    {
        SubscribeForMode(mode);
        mode.OnCancel += SetNormalMode;
        mode.OnEditStamp += StampsMode_OnEditStamp;
        mode.OnNext += OpenNextSheet;
        mode.OnPrev += OpenPrevSheet;
        mode.OnBack += HistoryBack;
        mode.OnForward += HistoryForward;
        mode.OnGallery += () => BackToGallery();
        mode.OnTexturePastedInChat += Handle_OnTexturePastedInChat_Stamps;
        mode.OnEditTextureInChat += Handle_OnEditTextureInChat_Stamps;
    }

    private void View_jumpTo3d_clickCallback()
    {
        TrySetJump3dMode();
    }

    /// <summary>
    /// Like the ruler, viewport, align and edit modes, this mode needs a live sheet view and no
    /// pending compare load. It returns false without changing mode otherwise.
    /// </summary>
    private bool TrySetJump3dMode()
    {
        var v = view.GetView();
        if (v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => Jump3dMode_Getter(v));
            return true;
        }

        return false;
    }

    private SheetJump3DMode Jump3dMode_Getter(ISheetView sheetView)
    {
        var mode = new SheetJump3DMode(shared, sheetView);
        SubscribeForJumpMode(mode);
        return mode;
    }

    private void SubscribeForJumpMode(SheetJump3DMode mode)
    {
        SubscribeForMode(mode);
        mode.OnCancel += SetNormalMode;
        mode.OnClick += JumpTo3d;
    }

    /// <summary>
    /// The mode returns to normal before the scene loads, so the sheet screen isn't left in jump
    /// mode. The camera flies only once the scene reports Loaded.
    /// </summary>
    private void JumpTo3d(SheetsHelper.Transfrom2SceneData data)
    {
        SetNormalMode();
        SceneScreen.LoadTheSceneIfNotLoaded((state) =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                SceneScreen.Instance.Open(false); // the `false` is required to prevent opening the gallery (if its available) as it interferes with both, Ruler2D and Position3D modes (by removing needed 3D nodes), also messing-up the shields
                AdvancedCamera.Instance.FlyCamera(data.scenePos, data.viewDir, Vector3.up, true, null);
            }
        });
    }

    private void Ruler2d_clickCallback()
    {
        TrySetRulerMode();
    }

    private bool TrySetRulerMode()
    {
        var v = view.GetView();
        if (v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => RulerMode_Getter(v));
            return true;
        }

        return false;
    }

    private SheetRulerMode RulerMode_Getter(ISheetView sheetView)
    {
        var mode = new SheetRulerMode(shared, sheetView);
        SubscribeForRulerMode(mode);
        return mode;
    }

    private void SubscribeForRulerMode(SheetRulerMode mode)
    {
        SubscribeForMode(mode);
        mode.OnCancel += SetNormalMode;
        mode.OnCreateIssue += HandleRulerModeCreateIssue;
    }

    private void View_positionOn3d_clickCallback()
    {
        TrySetCreateViewportMode();
    }

    private bool TrySetCreateViewportMode()
    {
        var v = view.GetView();
        if (v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => CreateViewportMode_Getter(v));
            return true;
        }

        return false;
    }

    private SheetCreateViewportMode CreateViewportMode_Getter(ISheetView sheetView)
    {
        var mode = new SheetCreateViewportMode(shared, sheetView);
        SubscribeForCreateViewportMode(mode);
        return mode;
    }

    private void SubscribeForCreateViewportMode(SheetCreateViewportMode mode)
    {
        SubscribeForMode(mode);
        mode.OnCancel += SetNormalMode;
    }

    private void View_align_clickCallback()
    {
        TrySetAlignMode();
    }

    private bool TrySetAlignMode()
    {
        var v = view.GetView();
        if (v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => AlignMode_Getter(v));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Alignment always starts from a both-sheets colors blend, so the two drawings can be lined up
    /// against each other.
    /// </summary>
    private SheetAlignMode AlignMode_Getter(ISheetView sheetView)
    {
        var mode = new SheetAlignMode(shared, sheetView);
        shared.SetCompareSettings(new SheetCompare.ModeSettings(SheetCompare.Colors.A_100_100_B));
        SubscribeForAlignMode(mode);
        Statistics.AddStat(StatActionType.START_COMPARE_ALIGN);
        return mode;
    }

    private void SubscribeForAlignMode(SheetAlignMode mode)
    {
        SubscribeForMode(mode);
        // On finish, the offset is saved for this pair of sheet UUIDs and is read back by
        // CompareWith the next time this pair is compared.
        mode.OnDone += () =>
        {
            SheetsHelper.SetAlignOffsetPoints((sheetDocument as IDocument)?.UUID, (comparingSheetProp.Value?.sheetDoc.nn as IDocument)?.UUID, compareOffsetPoints.Value);
            SetNormalMode();
        };
        mode.OnDragDuringCompareAlign += HandleDragDuringCompareAlign;
        mode.OnReset += HandleAlignReset;
    }

    private void HandleAlignReset()
    {
        compareOffsetPoints.Value = Vector2.zero;
    }

    /// <summary>
    /// Drag deltas add up. For example, two drags of (3,0) and (0,-2) from zero give an offset of
    /// (3,-2). Reset goes back to zero.
    /// </summary>
    private void HandleDragDuringCompareAlign(Vector2 val)
    {
        compareOffsetPoints.Value += val;
    }

    public void HandleOnCreateNewIssue()
    {
        SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(shared.sheetDoc, () =>
        {
            CreateNewIssue(); // Create Issue button
        });
    }

    /// <summary>
    /// Returns false when the current mode can't create issues, the view is missing or a compare
    /// load is pending. The ruler handler then falls back to normal mode.
    /// </summary>
    private bool CreateNewIssue(List<IRawData> externalMarkups = null, SMarker externalSMarker = null)
    {
        var v = view.GetView();
        if (currentMode.CanCreateIssueFromThisMode && v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            var callback = new Action<ReturnData>(returnData =>
            {
                HandleIssueCreated(returnData, externalSMarker);
            });
            var input = new SheetCreateIssueMode.Input(v, this, externalMarkups);
            TrySetCreateIssueMode(input, callback, HandleIssueCreationCanceled);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Opens the sheet in normal mode with forceFilter set, and asks for confirmation and creates
    /// the issue only after the sheet content is ready.
    /// </summary>
    public void CreateIssueFromExternalMarker(string sheetUUID, SMarker smarker)
    {
        var act = new Action(() =>
        {
            SheetsHelper.ShowConfirmationCreateUnsyncedIssueMessageOrAct(shared.sheetDoc, () =>
            {
                CreateNewIssue(null, smarker);
            });
        });
        var openData = new SheetOpenData(sheetUUID, SheetOpenData.Mode.NORMAL, true);
        openData.whenSheetLoadedArg = act;
        LSingleton<SheetFullscreenLogic>.Instance.Open(openData);
    }

    /// <summary>
    /// The tracker opens in markup mode before the marker is stored. Without pin data, nothing is
    /// saved.
    /// </summary>
    private void HandleIssueCreated(ReturnData returnData, SMarker externalSMarker)
    {
        SetIssueTrackerMode(ToggleIssueModes.Mode.ModeMarkup);

        List<Marker.Markup> markups;
        MarkupHelper.IIssuePinDataWithIndex pinData;
        MarkupHelper.ExtractDataFor2DIssue(returnData.markupsOverSheet, returnData.markupsOverImage, out markups, out pinData);

        var compareData = shared.GetCompareData();
        if (pinData != null)
        {
            SheetMarkerData sheetData;
            Vector3? position3d = null;
            if (returnData.issuePosition3D != null)
                position3d = returnData.issuePosition3D.Value.data;

            sheetData = SheetsHelper.GetSheetData(sheetDocument, SheetsHelper.GetReivisionVimData(shared.sheetData), pinData.pos);

            var createIssueTemplate = returnData.createIssueTemplate;

            createIssueTemplate.nn.SetPinData(pinData.GetApplyData());
            markers2.UserFinishedMarkerCreation(createIssueTemplate, new SnapshotAndPreview(returnData.screenShotTexture), position3d,
                externalSMarker, returnData.texture, sheetData, compareData, markups, null, null,
                Markers2.CreatedByHelper.NONE);
        }
        else
        {
            Debug.LogError("no pin data found");
        }
    }

    private void HandleIssueCreationCanceled()
    {
        SetIssueTrackerMode();
    }

    private bool TrySetCreateIssueMode(SheetCreateIssueMode.Input input, Action<ReturnData> onDone, Action onCancel)
    {
        var v = view.GetView();
        if (v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => CreateIssueMode_Getter(v, input, onDone, onCancel));
            return true;
        }

        return false;
    }

    private SheetCreateIssueMode CreateIssueMode_Getter(ISheetView sheetView, SheetCreateIssueMode.Input input, Action<ReturnData> onDone,
        Action onCancel)
    {
        var mode = new SheetCreateIssueMode(shared, sheetView, input);
        SubscribeForCreateIssueMode(mode, onDone, onCancel);
        return mode;
    }

    private void SubscribeForCreateIssueMode(SheetCreateIssueMode mode, Action<ReturnData> onDone, Action onCancel)
    {
        SubscribeForMode(mode);
        mode.OnDone += onDone;
        mode.OnCancel += onCancel;
    }

    private void IssueTrackerMode_OnEditMarkup()
    {
        var sm = markersList.selectedIssue;
        if (sm != null)
            OpenEditIssueMarkup(sm);
    }

    private void StampsMode_OnEditStamp(MarkerComponent obj)
    {
        OpenEditIssueMarkup(obj, true);
    }

    /// <summary>
    /// Edits the selected comment's markups. Snapshot-based markers first fetch their background
    /// texture asynchronously, so OpenEditGui checks the preconditions again. It also gives up if
    /// the user selected another comment meanwhile.
    /// </summary>
    private void OpenEditIssueMarkup(MarkerComponent issue, bool tryOpenStampModeOnFinish = false)
    {
        if (issue == null)
        {
            Debug.LogError("not supported");
            return;
        }

        if (!IsLoaded) return;

        if (!currentMode.CanCreateIssueFromThisMode)
            return;

        if (shared.CompareSheetLoadNotFinished.Value)
            return;

        Action openModeOnFinish = () =>
        {
            if (tryOpenStampModeOnFinish && StampsHelper.IsStamp2D(issue.data))
            {
                var openData = new SheetOpenData_StampMode(issue);
                SetStampMode(openData);
            }
            else
            {
                SetIssueTrackerModeWithCheck(null);
            }
        };

        var marker = issue.selectedData;
        var lastSelectedComment = issue.selectedComment;
        var lastHasMarkupsOverSheet = marker.GetMarkupsPack();
        Action<TextureInfo?, string> OpenEditGui = (tex, backgroundName) =>
        {
            if (!IsLoaded)
                return;

            if (!currentMode.CanCreateIssueFromThisMode)
                return;

            if (issue.selectedComment != lastSelectedComment)
                return;

            if (shared.CompareSheetLoadNotFinished.Value)
                return;

            ImageGestureHandler.ImgProps imageProps = null;
            if (view.markerLargePreview.Visible)
                imageProps = view.markerLargePreview.GetProps();

            var input = new SheetEditIssueMode.Input(issue, marker, lastHasMarkupsOverSheet, tex, imageProps, this);
            TrySetEditIssueMode(input, returnData => { HandleEditMarkupFinished(returnData, issue, backgroundName, tex, openModeOnFinish); }, () => HandleEditMarkupCanceled(openModeOnFinish));
        };

        if (MarkersHelper.IsOverTexture(marker))
        {
            Action<ResultInfo, string, string, int> OnSnapshotsReceived = (result, path, backgroundName, backgroundType) =>
            {
                if (!string.IsNullOrEmpty(path))
                {
                    Action<Texture> textureLoaded = texture =>
                    {
                        var tex2d = texture as Texture2D;
                        if (tex2d != null)
                        {
                            var bt = MarkersHelper.ConvertToSnapshotBackgroundType(backgroundType);
                            var textureInfo = new TextureInfo(new CacheTextre(tex2d), bt);
                            OpenEditGui.Invoke(textureInfo, backgroundName);
                        }
                    };
                    ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Point, textureLoaded);
                }
            };

            MarkerSnapshotPreview.RequestSnapshot(issue, lastSelectedComment, false, OnSnapshotsReceived);
        }
        else
        {
            OpenEditGui.Invoke(null, String.Empty);
        }
    }

    private bool TrySetEditIssueMode(SheetEditIssueMode.Input input, Action<ReturnData> onDone, Action onCancel)
    {
        var v = view.GetView();
        if (v != null && !shared.CompareSheetLoadNotFinished.Value)
        {
            SetMode(() => EditIssueMode_Getter(v, input, onDone, onCancel));
            return true;
        }

        return false;
    }

    private SheetEditIssueMode EditIssueMode_Getter(ISheetView sheetView, SheetEditIssueMode.Input input, Action<ReturnData> onDone, Action onCancel)
    {
        var mode = new SheetEditIssueMode(shared, sheetView, input);
        SubscribeForEditIssueMode(mode, onDone, onCancel);
        return mode;
    }

    private void SubscribeForEditIssueMode(SheetEditIssueMode mode, Action<ReturnData> onDone, Action onCancel)
    {
        SubscribeForMode(mode);
        mode.OnDone += onDone;
        mode.OnCancel += onCancel;
    }

    /// <summary>
    /// The texture is kept in this order: a texture returned by the editor, then the original
    /// snapshot, but only when it isn't already the issue's latest markup background.
    /// </summary>
    private void HandleEditMarkupFinished(ReturnData returnData, MarkerComponent issue, string backgroundName, TextureInfo? tex, Action openModeOnFinish)
    {
        TextureInfo? newTextureData = null;
        if (returnData.texture != null)
            newTextureData = returnData.texture;
        else if (string.IsNullOrEmpty(backgroundName) || !MarkersHelper.IsLastMarkupBackground(issue.data, backgroundName))
        {
            if (tex != null)
                newTextureData = tex;
        }

        SheetMarkerData? sheetData = null;
        List<Marker.Markup> markups;
        MarkupHelper.IIssuePinDataWithIndex pinData;
        MarkupHelper.ExtractDataFor2DIssue(returnData.markupsOverSheet, returnData.markupsOverImage, out markups,
            out pinData);

        if (pinData != null)
        {
            // The sheet position is rewritten when the issue is in history mode, has no sheet
            // data, or its pin moved from the stored view center. A null sheetData leaves the
            // stored position unchanged.
            var shouldUpdateCenter = false;
            var issueMarkerSheetData = issue.data.sheet;
            if (issue.IsInHistoryMode())
            {
                shouldUpdateCenter = true;
            }
            else if (issueMarkerSheetData != null)
            {
                shouldUpdateCenter = !Mathf.Approximately(pinData.pos.x, issueMarkerSheetData.ViewCenter.x)
                                     || !Mathf.Approximately(pinData.pos.y, issueMarkerSheetData.ViewCenter.y);
            }
            else
            {
                shouldUpdateCenter = true;
            }

            if (shouldUpdateCenter)
                sheetData = SheetsHelper.GetSheetData(sheetDocument, SheetsHelper.GetReivisionVimData(shared.sheetData), pinData.pos);

            var compareData = shared.GetCompareData();

            LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);
            markers2.UserFinished2DMarkerUpdate(issue, pinData.GetApplyData(), sheetData, compareData, markups,
                newTextureData, new SnapshotAndPreview(returnData.screenShotTexture));
        }

        openModeOnFinish();
    }

    private void HandleEditMarkupCanceled(Action openModeOnFinish)
    {
        openModeOnFinish();
    }

    #region Paste_Texture

    private void Handle_OnTexturePastedInChat_IssueTracker(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnTexturePastedInChat(data, inputData, Markers2.eGoBackToChatModes.IssueTracker);
    }

    private void Handle_OnTexturePastedInChat_Stamps(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnTexturePastedInChat(data, inputData, Markers2.eGoBackToChatModes.Stamps2D);
    }

    private void Handle_OnEditTextureInChat_IssueTracker(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnEditTextureInChat(data, inputData, Markers2.eGoBackToChatModes.IssueTracker);
    }

    private void Handle_OnEditTextureInChat_Stamps(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        Handle_OnEditTextureInChat(data, inputData, Markers2.eGoBackToChatModes.Stamps2D);
    }

    private void Handle_OnTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo)
    {
        Action<ReturnData> handlerDone = returnData =>
        {
            PastedTextureEditDone(data, inputData, returnData, goBackTo);
        };

        StartEditTexture(data, inputData, goBackTo, handlerDone);
    }

    private void Handle_OnEditTextureInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo)
    {
        Action<ReturnData> handlerDone = returnData =>
        {
            EditTextureDone(data, inputData, returnData, goBackTo);
        };

        StartEditTexture(data, inputData, goBackTo, handlerDone);
    }

    private void StartEditTexture(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo,
        Action<ReturnData> handlerDone)
    {
        var input = new SheetEditPastedTextureMode.Input(data);
        Action handlerCanceled = () => { PastedTextureEditCancel(data, inputData, goBackTo); };
        SetPasteTextureMode(input, handlerDone, handlerCanceled);
    }

    private void SetPasteTextureMode(SheetEditPastedTextureMode.Input input, Action<ReturnData> onDone, Action onCancel)
    {
        SetMode(() => PasteTextureMode_Getter(input, onDone, onCancel));
    }

    private SheetEditPastedTextureMode PasteTextureMode_Getter(SheetEditPastedTextureMode.Input input, Action<ReturnData> onDone, Action onCancel)
    {
        var mode = new SheetEditPastedTextureMode(shared, input);
        SubscribeForPasteTextureMode(mode, onDone, onCancel);
        return mode;
    }

    private void SubscribeForPasteTextureMode(SheetEditPastedTextureMode mode, Action<ReturnData> onDone, Action onCancel)
    {
        SubscribeForMode(mode);
        mode.OnDone += onDone;
        mode.OnCancel += onCancel;
    }

    private void PastedTextureEditDone(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, ReturnData returnData, Markers2.eGoBackToChatModes goBackTo)
    {
        SetNormalMode();
        Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, goBackTo);
    }

    private void EditTextureDone(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, ReturnData returnData, Markers2.eGoBackToChatModes goBackTo)
    {
        this.SetNormalMode();
        Markers2.CameBackFromEditionTexture(pasteData, inputData, returnData, goBackTo);
    }

    /// <summary>
    /// Cancel doesn't switch mode here. It reopens the issue chat, and mode changes come from that
    /// flow.
    /// </summary>
    private void PastedTextureEditCancel(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData, Markers2.eGoBackToChatModes goBackTo)
    {
        Markers2.Instance.OpenIssueChat(data.marker, inputData, goBackTo);
    }

    #endregion

    #region ZoomButtonsHandler region

    public void ZoomIn()
    {
        currentMode.ZoomInHandler();
    }

    public void ZoomOut()
    {
        currentMode.ZoomOutHandler();
    }

    public void Fit()
    {
        currentMode.FitHandler();
    }

    #endregion

    #region Update region

    private void HandleUpdate()
    {
        UpdateCompareStat();
    }

    #endregion

    #region StateChanging_BugHandler region

    /// <summary>
    /// Message boxes, modals and the progress screen are overlays, so they neither minimize nor
    /// reopen the sheet. Entering this screen reopens the last sheet, or returns to the gallery.
    /// Leaving it minimizes, exits compare and releases the loaded sheet.
    /// </summary>
    private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX || to == ScreensEnum.PROGRESS_SCREEN)
            return;

        var isVisible = to == ScreensEnum.SHEET_FULLVIEW_SCREEN;
        if (IsVisible == isVisible)
        {
            return;
        }

        if (isVisible)
        {
            if (!string.IsNullOrEmpty(lastSheetUUID))
            {
                var openData = new SheetOpenData(lastSheetUUID, lastModeType, true);
                Open(openData);
            }
            else
            {
                // Going back to the gallery is put off by two frames, so it doesn't change screen
                // state inside the state-change callback that is running now.
                view.StartCoroutine(DelayedBackToGallery(false));
            }
        }
        else
        {
            SetMinimizedMode();
            ExitCompare();
            view.ClearViewportShields();
            view.sheet2sheetLinks.Clear();
            view.issuePins.Clear();
            IssueFiltersPanel.Instance.ClearCustomClusterFilter();
            view.presenter.AbortLoadingAndClear();
            SetCurrentSheet(null);
        }
    }

    #endregion

    #region issuetracker btn handler region

    public void HandleIssueTrackerBtn()
    {
        var success = false;

        var sm = markersList.selectedIssue;
        if (sheetDocument != null && sm != null)
        {
            var doc = sheetDocument as IDocument;
            if (doc != null)
            {
                var uuid = doc.UUID;

                success = Markers2.TryOpenIssueOnSheet(uuid, sm, markersList.selectedClashId, false);
            }
        }

        //если не удалось открыть трекер, сбрасываем пин, так как трекер по дефолту откроется на режиме задач
        if (!success)
        {
            markersList.ClearSelectedMarker();
            SetIssueTrackerModeWithCheck();
        }
    }

    #endregion

    #region Handlers region

    private IssueTrackerScreen issueTracker => IssueTrackerScreen.Instance;
    private Markers2 markers2 => Markers2.Instance;
    private IssueFiltersPanel filtersPanel => IssueFiltersPanel.Instance;

    private GUIMarkers guiMarkers
    {
        get { return issueTracker.guiMarkers; }
    }

    private GUIMarkersList markersList
    {
        get { return issueTracker.markersList; }
    }

    private ToggleIssueModes issueModes
    {
        get { return issueTracker.issueModes; }
    }

    #endregion

    #region SheetsHandlers region

    private void Markers2_OnLoadedProjectChanged(Project proj)
    {
        if (proj == null)
        {
            filtersPanel.HandleCurrentSheetChanged(null);
        }

        RefreshAccess();
    }

    private void Markers2_OnMarkersDeleted(List<MarkerComponent> mrks)
    {
        if (IsVisible)
            RefreshToggleIssuesButton(sheetDocument);
    }

    private void Markers2_OnMarkersAdded(List<MarkerComponent> mrks)
    {
        if (IsVisible)
            RefreshToggleIssuesButton(sheetDocument);
    }

    /// <summary>
    /// Three independent checks: a sheet reassignment refreshes the issue counter, markup edits on
    /// visible issues redraw markups, and a new chat message on the selected issue reapplies its
    /// saved compare view.
    /// </summary>
    private void markers2_OnMarkerChanged(List<Markers2.IssueChange> changes)
    {
        if (!IsVisible)
            return;
        var sheetDoc = sheetDocument;
        if (sheetDoc == null)
            return;
        {
            var issuesChangeSet = changes.Exists(change => (change.fields & Markers2.IssueChange.Fields.SHEET_GUID) > 0);
            if (issuesChangeSet)
            {
                RefreshToggleIssuesButton(sheetDoc);
            }
        }
        {
            view.issuePins.OnMarkersChanged(changes);

            var isMarkupsChanged = false;

            var issuesChangedMarkup = new HashSet<string>(changes.FindAll(Markers2.IssueChange.IsMarkupsChanged).ConvertAll(ch => ch.issue.GuidString));

            var markupsOverSheet = currentMode.markupsData.markupsOverSheet;
            if (markupsOverSheet.IsVisible)
            {
                isMarkupsChanged = isMarkupsChanged || markupsOverSheet.opaqueMarkups.Exists(mdata => issuesChangedMarkup.Contains(mdata.marker.GuidString));
                isMarkupsChanged = isMarkupsChanged || markupsOverSheet.transparentMarkups.Exists(mdata => issuesChangedMarkup.Contains(mdata.marker.GuidString));
            }

            var markupsOverTexture = currentMode.markupsData.markupsOverTexture;
            if (markupsOverTexture.IsVisible)
            {
                isMarkupsChanged = isMarkupsChanged || issuesChangedMarkup.Contains(markupsOverTexture.issue.data.GUID.ToString());
            }

            if (isMarkupsChanged)
            {
                currentMode.RefreshMarkupsOnVisibleMarkersChanged();
            }
        }
        {
            var selectedIssue = markersList.selectedIssue;
            if (selectedIssue != null)
            {
                var issueChangedSelected = changes.Exists(change =>
                    ReferenceEquals(change.issue, selectedIssue) && (change.fields & Markers2.IssueChange.Fields.CHAT_DATA_TIME_NEW_MESSAGE) != 0);
                if (issueChangedSelected)
                {
                    ApplyIssueCompareSettings(selectedIssue);
                }
            }
        }
    }

    private void HandleIssueTrackerVisibilityChanged(bool visib)
    {
        if (IsVisible)
            RefreshToggleIssuesButton(sheetDocument);
    }

    private void HandleOnSelectedSheetsChanged(List<Sheet> sheetsFilter)
    {
        RefreshToggleIssuesButton(sheetDocument);
    }

    private bool toggleIssuesState;

    private void RefreshToggleIssuesButton(Sheet sheet)
    {
        string title = string.Empty;
        toggleIssuesState = false;
        if (sheet != null)
        {
            var markers = markers2.GetNonClosedSheetMarkers(sheet);
            var count = markers.Count;
            // Counts non-closed markers on the sheet and those created on it. The title shows both
            // unless both are zero.
            var countCreatedOnThisSheet = markers.Count(x => MarkersHelper.IsMarkerCreatedOnSheet(x.marker.data) && x.marker.data.sheet.UUID == sheet.UUID);


            toggleIssuesState = issueTracker.Visible == true && filtersPanel.SelectedOnlyThisSheetFilter(sheet);

            if (count == 0 && countCreatedOnThisSheet == 0)
                title = string.Format(UserText.xIssues, 0);
            else
                title = string.Format(UserText.xyIssues, countCreatedOnThisSheet.ToString(), count.ToString());
        }
        else
        {
            title = string.Format(UserText.xIssues, 0);
        }

        view.RefreshToggleIssuesButton(toggleIssuesState, title);
    }

    private void HandleXIssuesToggleCallback()
    {
        var sheetDoc = sheetDocument;
        if (sheetDoc == null)
            return;

        if (!toggleIssuesState)
        {
            SetIssueTrackerModeWithCheck(ToggleIssueModes.Mode.Mode2D);

            if (!filtersPanel.SelectedOnlyThisSheetFilter(sheetDoc))
                filtersPanel.SetFilterByCurrentSheet();

            ClearSelectedMarkerIfItsNotOnTheSheet(sheetDoc, true);
        }
        else
        {
            if (filtersPanel.SelectedOnlyThisSheetFilter(sheetDoc))
                filtersPanel.ResetSheetFilter();
            SetNormalMode();
        }

        filtersPanel.ClearCustomClusterFilter();
    }

    // Bug: too many places do the layer check, so I moved the check to this method and call it now
    private void ClearSelectedMarkerIfItsNotOnTheSheet(Sheet sheetDoc, bool forceClearClashMode = false)
    {
        if (sheetDoc == null)
            return;

        // we don't want to always exit Clash-mode on Toggle-issue button press because
        // it's out of touch from problem of selection marker which is absent on sheets where this issue is (because they might put watchpoint on another sheet)
        if (markersList.isClashGroupMode)
        {
            if (forceClearClashMode)
                markersList.ClearSelectedMarker();
        }
        else
        {
            var markerComponent = markersList.selectedIssue;
            if (markerComponent != null)
            {
                if (!markers2.GetMarkerSheets(markerComponent, markersList.selectedClashId).Exists(s => s.UUID == sheetDoc.UUID))
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                    markersList.ClearSelectedMarker();
                }
            }
        }
    }

    private void HandleChangedDocuments(List<DocumentChange> docChanges)
    {
        if (!IsVisible)
            return;

        if (docChanges == null || sheetDocument == null)
            return;

        // Only the current sheet matters. A revision change reloads it, and a rename only updates
        // the title; when both flags are set, the reload wins.
        var indexOfCurrentChange = docChanges.FindIndex(d => d.doc.UUID == sheetDocument.UUID);
        if (indexOfCurrentChange < 0)
            return;

        var documentChange = docChanges[indexOfCurrentChange];

        if ((documentChange.fields & DocumentChange.Fields.DOC_REVISION) != 0)
        {
            var openData = new SheetOpenData(documentChange.doc.UUID, lastModeType);
            openData.forceFilter = IssueFiltersPanel.Instance.SelectedOnlyThisSheetFilter(sheetDocument);
            openData.forceReload = true;
            Open(openData);
        }
        else if ((documentChange.fields & DocumentChange.Fields.DOC_NAME) != 0)
        {
            view.title.Title = DocumentHelper.GetFullName(sheetDocument);
        }
    }

    private void HandleRemovedSheets(List<IDocument> docChanges)
    {
        if (!IsVisible)
            return;

        if (docChanges == null || sheetDocument == null)
            return;

        var hasCurrentRemoved = docChanges.Exists(d => d.UUID == sheetDocument.UUID);
        if (hasCurrentRemoved)
            BackToGallery(true);
    }

    private void RefreshAccess()
    {
        RefreshCreateOverlayAccess();
        currentMode.HandlePermissionsChanged();
    }

    private void RefreshCreateOverlayAccess()
    {
        var overlaysInteractable = LoadedProject.Instance != null && !LoadedProject.AllChangeOperationsDisabled() &&
                                   sheetDocument != null && SheetsHelper.HasActionRights(sheetDocument, SheetsHelper.eSheetActions.OVERLAY);
        view.positionOn3d.Interactable = overlaysInteractable;
    }

    #endregion

    #region Sheet

    /// <summary>
    /// The version-number listener moves from the old revision to the new one, so only the shown
    /// revision updates the UI.
    /// </summary>
    private void SetCurrentSheet(SheetRevision sheetRevision)
    {
        var oldRevision = shared.sheetData;
        if (oldRevision != null)
            oldRevision.zenrovexVersionNumberProp.OnChanged -= HandleCurrentVersionNamberChange;
        shared.SetSheet(sheetRevision);
        oldRevision = shared.sheetData;
        if (oldRevision != null)
            oldRevision.zenrovexVersionNumberProp.OnChanged += HandleCurrentVersionNamberChange;
        RefreshCurrentSheetVersionUI();
    }

    private void SetCompareSheet(SheetRevision sheetRevision)
    {
        var oldRevision = comparingSheetProp.Value;
        if (oldRevision != null)
            oldRevision.zenrovexVersionNumberProp.OnChanged -= HandleCompareVersionNamberChange;
        comparingSheetProp.Value = sheetRevision;
        oldRevision = comparingSheetProp.Value;
        if (oldRevision != null)
        {
            Statistics.AddStat(StatActionType.START_COMPARE);
            oldRevision.zenrovexVersionNumberProp.OnChanged += HandleCompareVersionNamberChange;
        }

        RefreshCompareSheetVersionUI();
    }

    #endregion

    #region ViewMode 2-sheets

    /// <summary>
    /// The settings and offset are applied before the load starts, so the presenter can use them
    /// when linking both sheets.
    /// </summary>
    private void Compare(SheetRevision sheetRevisionToCompare, SheetCompare.Settings viewProps)
    {
        if (sheetRevisionToCompare == null)
        {
            Debug.LogError("Exception: sheetRevision == null");
            return;
        }

        SetCompareSheet(sheetRevisionToCompare);
        shared.SetCompareSettings(viewProps.modeSettings);
        compareOffsetPoints.Value = viewProps.offsetPoints;

        var handler = new SheetSuccessHandler(null);
        Load(sheetRevisionToCompare, view.comparePresenter, handler);
    }

    /// <summary>
    /// Loading is aborted first, so a late compare load can't relink after the compare revision is
    /// cleared.
    /// </summary>
    private void ExitCompare()
    {
        view.comparePresenter.AbortLoadingAndClear();
        compareOffsetPoints.Value = Vector2.zero;
        SetCompareSheet(null);
        view.presenter.UnlinkCompareSheet();
    }

    SheetCompare.MaxTimeStatistics sheetCompareStatistics = new SheetCompare.MaxTimeStatistics();

    private void UpdateCompareStat()
    {
        if (IsVisible)
        {
            if (isComparing.Value == true)
            {
                sheetCompareStatistics.Collect(compareSettingsProp.Value, Time.deltaTime);
            }
            else
            {
                sheetCompareStatistics.SendAndClear();
            }
        }
    }

    private void HandleCompareVersionNamberChange(long? num)
    {
        RefreshCompareSheetVersionUI();
    }

    private void RefreshCompareSheetVersionUI()
    {
        RefreshVersionUI(comparingSheetProp.Value, false);
    }

    private void HandleCurrentVersionNamberChange(long? num)
    {
        RefreshCurrentSheetVersionUI();
    }

    private void RefreshCurrentSheetVersionUI()
    {
        RefreshVersionUI(shared.sheetData, true);
    }

    private void RefreshVersionUI(SheetRevision data, bool isCurrent)
    {
        string docName = null, versionNumber = null;
        IZenrovex zenrovex = null;
        if (data != null)
        {
            docName = DocumentHelper.GetFullName(data.sheetDoc.nn);
            zenrovex = data.GetZenrovexObj();
            if (zenrovex != null)
            {
                var v = data.zenrovexVersionNumberProp.Value;
                if (v != null)
                    versionNumber = v.Value.ToString();
            }
            else
                versionNumber = SheetsHelper.GetRevisionNumberForView(data.dbRevision);
        }

        view.compareControlsUI.SetNameAndVersion(isCurrent, docName, versionNumber, zenrovex);
    }

    private void HandleCompareControlsStateChanged(bool visible)
    {
        view.compareControlsUI.Visible = visible;
    }

    private void IsComparing_OnChanged(bool isComparing)
    {
        RefreshCompareControlsUI();
    }

    private void HandleCompareOffsetChanged(Vector2 compareOffsetPoints)
    {
        view.presenter.SetCompareOffsetPoints(compareOffsetPoints);
    }

    private void CompareControlsUI_OnClose()
    {
        ExitCompare();
    }

    private void CompareControlsUI_OnSwitchSingle()
    {
        shared.Compare_SwitchSingle();
    }

    private void CompareControlsUI_OnSetSingleMode()
    {
        shared.Compare_SetSingleMode();
    }

    private void CompareControlsUI_OnSetColorsMode()
    {
        shared.Compare_SetColorsMode();
    }

    private void CompareControlsUI_OnSheetCurrentClick()
    {
        shared.Compare_FirstSheetClicked();
    }

    private void CompareControlsUI_OnSheetCompareClick()
    {
        shared.Compare_SecondSheetClicked();
    }

    private void CompareControlsUI_OnColorsChange(SheetCompare.Colors colors)
    {
        shared.Compare_SetColors(colors);
    }

    private void CompareControlsUI_OnSwitchColors()
    {
        shared.Compare_SwitchColors();
    }

    private void HandleCompareSettingsChanged(SheetCompare.ModeSettings settings)
    {
        RefreshCompareControlsUI();
        RefreshComparePresenterSettings();
    }

    private void RefreshCompareControlsUI()
    {
        view.compareControlsUI.RefreshCompareSettings(compareSettingsProp.Value);
    }

    private void RefreshComparePresenterSettings()
    {
        view.presenter.SetCompareSettings(compareSettingsProp.Value);
    }

    private void MarkersList_OnStateChanged(GUIMarkersList.ChangeData change)
    {
        if (!IsVisible)
            return;
        var sheetDoc = sheetDocument;
        if (sheetDoc == null)
            return;
        if (change.selectedIssueChanged || change.sameIssueClicked)
        {
            var issue = markersList.selectedIssue;

            ApplyIssueCompareSettings(issue);
        }
    }

    /// <summary>
    /// A new selection restores the compare saved with the issue, or leaves compare when there is
    /// none or its revision can't be found. A null issue leaves compare as it is.
    /// </summary>
    private void ApplyIssueCompareSettings(MarkerComponent issue)
    {
        if (issue != null)
        {
            var success = false;
            var issueVimCompareVersion = issue.selectedData.compare_sheet;
            if (issueVimCompareVersion != null)
            {
                var otherSheetRevision = Markers2.TryGetRevisionByVimData(issueVimCompareVersion.Revision);
                if (otherSheetRevision != null)
                {
                    success = true;
                    var settings = MarkersHelper.ConvertCompareDataVimToViewer(issueVimCompareVersion.Mode, issueVimCompareVersion.modeParam1);
                    Compare(otherSheetRevision, new SheetCompare.Settings(settings, issueVimCompareVersion.offset.ToV2()));
                }
            }

            if (!success)
                ExitCompare();
        }
    }

    private void HandleLinkCompareSheetsChange(bool link)
    {
        if (link)
        {
            // Linking fails for image-based sheets. The user is warned and compare is left only
            // after confirming.
            if (!view.presenter.TryLinkCompareSheets(view.comparePresenter, compareSettingsProp.Value))

                Trace.Instance.Warning("Image based sheets don't support compare mode", UserText.OK, () => ExitCompare());
        }
        else
        {
            view.presenter.UnlinkCompareSheet();
        }
    }

    private void HandleCompareOrderChange(bool compareToFront)
    {
        view.HandleCompareOrderChange(compareToFront);
        RefreshMarkups();
    }

    private void HandleHalftoneControlsVisibleChanged(bool visible)
    {
        var viewBlock = view.toolbarConnection.viewBlock;
        viewBlock.halftone2dToggleVisible = visible;
        view.toolbarConnection.viewBlock = viewBlock;
        view.toolbarConnection.CallChange();
    }

    private void HandleShouldUseHalftoneChange(bool active)
    {
        view.presenter.ToggleHalftone(active);
    }
    #endregion

    #region BackFeature

    private IEnumerator DelayedBackToGallery(bool onError)
    {
        yield return null;
        yield return null;
        BackToGallery(onError);
    }

    /// <summary>
    /// onError clears lastSheetUUID, so entering this screen again goes to the gallery instead of
    /// retrying a missing sheet.
    /// </summary>
    private void BackToGallery(bool onError = false)
    {
        if (onError)
        {
            lastSheetUUID = null;
        }

        if (sheetDocument != null)
            DocumentsGallery.Instance.SelectElementAndScrollTo(sheetDocument);
        FeaturesController.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
    }

    readonly SheetsNavigationHistory history = new SheetsNavigationHistory();

    private void AfterProjectLoaded(Project project, bool willLoad3d)
    {
        history.Clear();
        RefreshHistoryBackForward();
    }

    private void OpenPrevSheet()
    {
        var sheetDoc = sheetDocument;
        if (sheetDoc == null)
        {
            return;
        }

        var nextSheet = DocumentsGallery.Instance.FindPreviousFile(sheetDoc);
        if (nextSheet == null)
        {
            return;
        }

        var openData = new SheetOpenData(nextSheet.document.UUID, lastModeType, true);
        Open(openData);
    }

    private void OpenNextSheet()
    {
        var sheetDoc = sheetDocument;
        if (sheetDoc == null)
        {
            return;
        }

        var nextSheet = DocumentsGallery.Instance.FindNextFile(sheetDoc);
        if (nextSheet == null)
        {
            return;
        }

        var openData = new SheetOpenData(nextSheet.document.UUID, lastModeType, true);
        Open(openData);
    }

    private void HistoryBack()
    {
        HistoryNavigate(false);
    }

    private void HistoryForward()
    {
        HistoryNavigate(true);
    }

    private void HistoryNavigate(bool forward)
    {
        var existingSheets = SheetsHelper.GetSheets();
        Func<string, bool> filterFunc = uuid => existingSheets.Exists(s => s.UUID == uuid);
        // Sheets deleted since they were visited are skipped. When nothing is reachable, only the
        // buttons are refreshed.
        var resultNullable = forward ? history.GoForward(filterFunc) : history.GoBack(filterFunc);
        if (resultNullable != null)
        {
            var result = resultNullable.Value;
            history.IgnorePush = true;
            var openData = new SheetOpenData(result.SheetUUID, lastModeType, true);
            openData.SetPosition(result.Position);
            Open(openData);
            history.IgnorePush = false;
        }
        else
        {
            RefreshHistoryBackForward();
        }
    }

    /// <summary>
    /// A neighbour entry whose sheet no longer exists turns its button off, even when the history
    /// says a step is possible.
    /// </summary>
    public void RefreshHistoryBackForward()
    {
        var historyBack = history.CanGoBack();
        var historyForward = history.CanGoForward();
        string nameBack = null;
        string nameForward = null;
        if (LoadedProject.Instance != null)
        {
            var peekBackNullable = history.PeekBack();
            if (peekBackNullable != null)
            {
                var stateUuid = peekBackNullable.Value.SheetUUID;
                var sheetDoc = LoadedProject.Instance.GetSheet(stateUuid);
                if (sheetDoc != null)
                    nameBack = ProjectHelper.Name(sheetDoc);
                else
                    historyBack = false;
            }

            var peekForwardNullable = history.PeekForward();
            if (peekForwardNullable != null)
            {
                var stateUuid = peekForwardNullable.Value.SheetUUID;
                var sheetDoc = LoadedProject.Instance.GetSheet(stateUuid);
                if (sheetDoc != null)
                    nameForward = ProjectHelper.Name(sheetDoc);
                else
                    historyForward = false;
            }
        }

        view.back.Interactable = historyBack;
        view.forward.Interactable = historyForward;

        var backTitle = string.IsNullOrEmpty(nameBack) ? UserText.SheetsGoBackDefault : string.Format(UserText.SheetsGoBack, nameBack);
        var backTooltip = string.IsNullOrEmpty(nameBack) ? string.Empty : string.Format(UserText.SheetsGoBackTooltip, nameBack);
        var forwardTitle = string.IsNullOrEmpty(nameForward) ? UserText.SheetsGoForwardDefault : string.Format(UserText.SheetsGoForward, nameForward);
        var forwardTooltip = string.IsNullOrEmpty(nameForward) ? string.Empty : string.Format(UserText.SheetsGoForwardTooltip, nameForward);

        view.back.Title = backTitle;
        view.back.Tooltip = backTooltip;
        view.forward.Title = forwardTitle;
        view.forward.Tooltip = forwardTooltip;

        currentMode.RefreshHistoryBackForward(historyBack, historyForward, backTitle, forwardTitle, backTooltip, forwardTooltip);
    }

    #endregion

    void ISheetLogicTest.ClearHistory()
    {
        history.Clear();
    }

    int ISheetLogicTest.GetHistoryStackCount()
    {
        return history.GetStackCount();
    }

    void ISheetLogicTest.SimulateMarkupClick(MarkerComponent issue)
    {
        MarkupsClickHandler_OnMarkerMarkupClicked(issue);
    }

    SheetModeBase.SheetMarkupsData ISheetLogicTest.GetCurrentMarkupsOnSheet()
    {
        if (currentMode.markupsData.markupsOverSheet.IsVisible)
        {
            return currentMode.markupsData.markupsOverSheet;
        }

        return null;
    }
}
