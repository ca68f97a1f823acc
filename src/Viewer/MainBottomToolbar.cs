/*
 * Drives the bottom toolbar from whichever IConnection is currently attached: ConnectHandler swaps
 * the OnChange subscription, a change sets a flag that Update consumes, and UpdateVisibility
 * enables each section and button from the connection's ViewBlock and flags. Start binds each
 * settings-backed toggle in pairs: a click flips the setting, and the setting's OnChanged handler
 * redraws the button. Changes to UI scale, language and resolution restart a coroutine that waits
 * two frames and then recomputes the widths of the New, View and Camera sections so that they fit
 * the screen. As an IConsumer it routes input to the navigation panel and to the Home and Fit
 * hotkeys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;
using aux;
using documents;
using embedded_viewer;
using input2;
using iGUI;
using settings;
using UnityEngine;
using ralveto;
using vim;
using Daltalia.Localization;

public class MainBottomToolbar : MonoBehaviour, IToggleConsumer, IConsumer
{
    public const int defaultBottomToolbarHeight = 33;

    [SerializeField] public iGUIElement container;

    [SerializeField]
    private NavigationPanelController navigationController;

    [Space]
    [SerializeField]
    private iGUIElement newSettingsContainer;

    [SerializeField] private ui.common.Element newLabel;
    [SerializeField] private ui.common.Element newViewpoint;

    [Space]
    [SerializeField]
    private iGUIElement viewSettingsContainer;

    [SerializeField] private iGUIPanel toolbar2d;
    [SerializeField] private iGUIPanel toolbar3d;
    [SerializeField] private ui.common.Element viewLabel;
    [SerializeField] private ui.common.ToggleButton clearTransparency;
    [SerializeField] private ui.common.ToggleButton clearSection;
    [SerializeField] private ui.common.ToggleButton showCurrentSheet3D;
    [SerializeField] private ui.common.ToggleButton clearPhases;
    [SerializeField] private ui.common.ToggleButton showIssueBubblesToggle3D;
    [SerializeField] private ui.common.ToggleButton showIssueBubblesToggle2D;
    [SerializeField] private ui.common.ToggleButton showOtherMarkupsIT_Toggle;
    [SerializeField] private ui.common.ToggleButton halftone2dModeToggle;
    [SerializeField] private ui.common.ToggleButton selectionIsolateBtn;
    [SerializeField] private ui.common.Element selectionTransparencyBtn;
    [SerializeField] private MarkupsToggle3Way pyre2dModeToggle3Way;

    [Space]
    [SerializeField] private ClashToolbar clashToolbar;

    [Space]
    [SerializeField]
    private iGUIElement cameraAndClusterSettingsContainer;

    [SerializeField] private iGUIElement camera3dSettingsContainer;
    [SerializeField] private ui.common.Element cameraLabel;
    [SerializeField] private ui.common.Element home;
    [SerializeField] private ui.common.Element goToCenter;
    [SerializeField] private ui.common.Element zoomToFitBtn;

    [Space]
    [SerializeField] private ui.common.ToggleButton resetClusterToggle;
    [SerializeField] private iGUIElement clusterRadiusContainer;
    [SerializeField] private ui.FloatHorizontalSliderExtented clusterRadiusSlider;
    [SerializeField] private iGUIActionSliderValueChanged2 clusterRadiusSliderStrokeUpdater;

    [Space]
    [SerializeField] private iGUIElement markupsTransparencySliderContainer;
    [SerializeField] private ui.FloatHorizontalSliderExtented markupsTransparencySlider;

    [SerializeField]
    private iGUIActionSliderValueChanged2 markupsTransparencySliderStrokeUpdater;

    [Space]
    [SerializeField] private iGUIElement XofY_Container;
    [SerializeField] private ui.common.Element XofYLabel;

    [Space]
    [SerializeField]
    private iGUIElement syncContainer;

    /// <summary>
    /// pd is the padding in pixels placed around and between the icons in RefreshLayout, and iconW
    /// is the width reserved for each icon.
    /// </summary>
    [Header("layout")]
    private int pd = 20;

    private int iconW = 25;

    /// <summary>
    /// Reused for every label measurement in RefreshLayout; its text is overwritten before each
    /// CalcSize.
    /// </summary>
    private GUIContent content = new GUIContent();

    private ClearSectionToggle sectionLogic;
    private ShowCurrentSheet3DToggle showCurrentSheet3DLogic;
    private ClearTransparencyToggle transparencyLogic;
    private ClearPhasesToggle phasesLogic;
    private ResetClusterFilterButton resetClusterLogic;
    private IsolateSelectionsLogic isolateSelections;
    /// <summary>
    /// Holds one flag per ForceHideReasons value; while its Value is true, UpdateVisibility hides
    /// the toolbar whatever the connection says.
    /// </summary>
    public FlagsAnyTrue forceHideFlags;
    private List<TriggerData> triggers;
    private IConnection currentConnection;
    /// <summary>
    /// Set by the connection's OnChange and consumed in Update, so several changes within one frame
    /// cause a single refresh.
    /// </summary>
    private bool hasConnectionChanges;

    public static MainBottomToolbar Instance
    {
        get { return Singleton<MainBottomToolbar>.Instance; }
    }

    /// <summary>
    /// The setter skips setEnabled when the state is unchanged, so repeated UpdateVisibility calls
    /// do not toggle the container again.
    /// </summary>
    public bool Visible
    {
        get { return container.enabled; }
        set
        {
            if (Visible == value)
            {
                return;
            }

            container.setEnabled(value);
        }
    }

    bool IToggleConsumer.IsActive
    {
        get { return Visible; }
    }

    /// <summary>
    /// Write-only. The change reaches the toolbar through forceHideFlags.OnChanged, which Awake
    /// hooks to UpdateVisibility.
    /// </summary>
    public bool forceHideOnPositionSheetIn3D
    {
        set { forceHideFlags.Set((int)ForceHideReasons.POSITION_SHEET_IN_3D, value); }
    }

    /// <summary>
    /// Hands out the serialized cluster slider and its stroke updater so that other code can drive
    /// them.
    /// </summary>
    public void GetClusterSlider(out ui.FloatHorizontalSliderExtented slider,
        out iGUIActionSliderValueChanged2 widthChanger)
    {
        slider = clusterRadiusSlider;
        widthChanger = clusterRadiusSliderStrokeUpdater;
    }

    public void GetTransparencySlider(out ui.FloatHorizontalSliderExtented slider,
        out iGUIActionSliderValueChanged2 widthChanger)
    {
        slider = markupsTransparencySlider;
        widthChanger = markupsTransparencySliderStrokeUpdater;
    }

    /// <summary>
    /// COUNT sizes the flag set created in Awake, so any new reason has to be added before it.
    /// </summary>
    public enum ForceHideReasons
    {
        POSITION_SHEET_IN_3D, COUNT
    }

    /// <summary>
    /// Creates the force-hide flags before anything reads them, keeps the New Viewpoint button's
    /// interactability in step with permissions and project changes, and builds the hotkey list
    /// that Consume and Fill use.
    /// </summary>
    private void Awake()
    {
        forceHideFlags = new FlagsAnyTrue((int)ForceHideReasons.COUNT);
        forceHideFlags.Set((int)ForceHideReasons.POSITION_SHEET_IN_3D, false);

        forceHideFlags.OnChanged += delegate(bool state) { UpdateVisibility(); };

        newViewpoint.clickCallback += CreateNewViewpoint;

        RetinaSupport.OnUiDPIScaleWasChanged += StartRefreshLayoutRoutine;
        Singleton<Markers2>.Instance.OnPermissionsChanged += RefreshViewpointInteractable;

        Singleton<Markers2>.Instance.OnLoadedProjectChanged += project => RefreshViewpointInteractable();

        InitHotkeys();
    }

    /// <summary>
    /// Routes screen, markup editor, issue tracker, marker list and scene-load events into
    /// UpdateVisibility, wraps each toggle button in its logic object, and then binds each settings
    /// toggle. Every binding is followed by an immediate refresh so the button matches the current
    /// setting.
    /// </summary>
    private void Start()
    {
        StartRefreshLayoutRoutine();

        Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) => UpdateVisibility();
        LSingleton<MarkupEditor>.Instance.OnVisibilityChanged += UpdateVisibility;
        Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += b => UpdateVisibility();
        Singleton<GUIMarkersList>.Instance.OnStateChanged += b => UpdateVisibility();
        SceneLoader.Instance.SceneLoaded += UpdateVisibility;
        Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += () => { StartRefreshLayoutRoutine(); };
        Events.Subscribe<ResolutionChange>(HandlerResolutionWasChanged);
        UpdateVisibility();

        navigationController.Init();

        isolateSelections = new IsolateSelectionsLogic(selectionIsolateBtn);
        isolateSelections.Init();

        sectionLogic = new ClearSectionToggle(clearSection);
        sectionLogic.Init();

        showCurrentSheet3DLogic = new ShowCurrentSheet3DToggle(showCurrentSheet3D);
        showCurrentSheet3DLogic.Init();

        transparencyLogic = new ClearTransparencyToggle(clearTransparency);
        transparencyLogic.Init();

        phasesLogic = new ClearPhasesToggle(clearPhases);
        phasesLogic.Init();

        resetClusterLogic = new ResetClusterFilterButton(resetClusterToggle);
        resetClusterLogic.Init();

        selectionTransparencyBtn.clickCallback += MakeAllTransparent;

        showIssueBubblesToggle3D.clickCallback += ShowIssueBubbles3D_Click;
        // Same pattern for each settings toggle: the click inverts the setting value, and
        // OnChanged sets CurrentState to 1 when on and 0 when off.
        settings.ShowIssueBubblesIn3D.OnChanged += (b) => RefreshBubblesIn3DState();
        RefreshBubblesIn3DState();

        showIssueBubblesToggle2D.clickCallback += ShowIssueBubbles2D_Click;
        settings.ShowIssueBubblesIn2D.OnChanged += (b) => RefreshBubblesIn2DState();
        RefreshBubblesIn2DState();

        showOtherMarkupsIT_Toggle.clickCallback += ShowOtherMarkupsIT_Click;
        settings.ShowOtherMarkupsInIT.OnChanged += (b) => RefreshShowOtherMarkupsIT();
        RefreshShowOtherMarkupsIT();

        halftone2dModeToggle.clickCallback += Halftone2dMode_Click;
        settings.Halftone2dMode.OnChanged += (b) => RefreshHalftone2dMode();
        RefreshHalftone2dMode();

        pyre2dModeToggle3Way.OnFilterModeClick += Pyre2dModeToggle3Way_Click;
        settings.Pyre2dMode.OnChanged += b => RefreshPyre2dModeToggle3Way();
        RefreshPyre2dModeToggle3Way();

        home.clickCallback += Go2HomeViewPoint;

        zoomToFitBtn.clickCallback += Fit2Screen;
        goToCenter.clickCallback += GoToCenter_clickCallback;
    }

    /// <summary>
    /// Input goes to the navigation panel's walk logic first and then to the Home and Fit hotkey
    /// triggers.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        navigationController.Consume(inputData);
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Bottom Toolbar");
        navigationController.Fill(log);
        TriggerData.Fill(log, triggers, true);
    }

    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(GetTrigger_Home());
        triggers.Add(GetTrigger_Fit());
    }

    /// <summary>
    /// Binds both Home and LeftControl+H to the home element.
    /// </summary>
    private TriggerData GetTrigger_Home()
    {
        var homeKey = new HotKeyConfig(KeyCode.Home);
        var ctrlHKey = new HotKeyConfig(KeyCode.H, KeyCode.LeftControl);
        return TriggerData.Generate(home, homeKey, ctrlHKey);
    }

    /// <summary>
    /// Binds LeftControl+F to the zoom-to-fit element.
    /// </summary>
    private TriggerData GetTrigger_Fit()
    {
        var ctrlFKey = new HotKeyConfig(KeyCode.F, KeyCode.LeftControl);
        return TriggerData.Generate(zoomToFitBtn, ctrlFKey);
    }

    private void HandlerResolutionWasChanged(ResolutionChange e)
    {
        StartRefreshLayoutRoutine();
    }

    /// <summary>
    /// Enabled only when the loaded project allows the marker create operation.
    /// </summary>
    private void RefreshViewpointInteractable()
    {
        newViewpoint.Interactable = LoadedProject.IsProjectOperationEnabled(Marker.OP.CREATE);
    }

    /// <summary>
    /// Forwards the request to the attached connection; with no connection the click does nothing.
    /// </summary>
    private void CreateNewViewpoint()
    {
        currentConnection?.HandleCreateViewpoint();
    }

    /// <summary>
    /// Per-control visibility for the View section. IsVisible ignores toolbar2d and toolbar3d, so a
    /// block with only those two set still disables the whole view container.
    /// </summary>
    public struct ViewBlock
    {
        public bool toolbar2d;
        public bool toolbar3d;
        public bool clearTransparency;
        public bool clearSection;
        public bool showCurrentSheet3D;
        public bool clearPhases;
        public bool showIssueBubblesToggle3D;
        public bool showIssueBubblesToggle2D;
        public bool showOtherMarkupsIT_Toggle;
        public bool selectionBtnsVisible;
        public bool pyre2dModeToggle3Way;
        public bool clashToolbar;
        public bool markups3WayToggleVisible;
        public bool halftone2dToggleVisible;

        public bool IsVisible()
        {
            return clearTransparency || clearSection || showCurrentSheet3D || clearPhases || showIssueBubblesToggle3D ||
                   showIssueBubblesToggle2D || showOtherMarkupsIT_Toggle || selectionBtnsVisible ||
                   pyre2dModeToggle3Way || clashToolbar || markups3WayToggleVisible || halftone2dToggleVisible;
        }

        /// <summary>
        /// Turns on only the four scene-related buttons and leaves the other fields as they are.
        /// </summary>
        public void SetSceneButtonsVisible()
        {
            clearTransparency = true;
            clearSection = true;
            showCurrentSheet3D = true;
            clearPhases = true;
        }
    }

    /// <summary>
    /// A settable implementation of IConnection. visible starts true and the other flags start
    /// false, with xofy null. After editing properties the owner must call CallChange so that the
    /// toolbar refreshes on its next Update. Because ViewBlock is a struct, the viewBlock getter
    /// returns a copy, so edits to it only take effect once the whole struct is assigned back.
    /// </summary>
    public class Connection : IConnection
    {
        public event Action OnChange;
        public event Action OnCreateViewpoint;
        public bool visible { get; set; }
        public ViewBlock viewBlock { get; set; }
        public bool walkVisible { get; set; }
        public bool gyroscopeVisible { get; set; }
        public bool viewpointVisible { get; set; }
        public bool cameraButtonsVisible { get; set; }
        public bool resetClusterCanBeVisible { get; set; }
        public bool clusterRadiusVisible { get; set; }
        public bool markupsTransparencySliderVisible { get; set; }
        public IndexData? xofy { get; set; }

        public Connection()
        {
            visible = true;
        }

        public void HandleCreateViewpoint()
        {
            OnCreateViewpoint?.Invoke();
        }

        public void CallChange()
        {
            OnChange?.Invoke();
        }
    }

    public interface IConnection
    {
        event Action OnChange;
        bool visible { get; }
        bool walkVisible { get; }
        bool gyroscopeVisible { get; }
        bool viewpointVisible { get; }
        ViewBlock viewBlock { get; }
        bool cameraButtonsVisible { get; }
        bool resetClusterCanBeVisible { get; }
        bool clusterRadiusVisible { get; }
        bool markupsTransparencySliderVisible { get; }
        IndexData? xofy { get; }
        void HandleCreateViewpoint();
    }

    /// <summary>
    /// Detaches the previous connection's OnChange before replacing it, so the old connection can
    /// no longer trigger refreshes. A null connection is accepted and hides the toolbar. The
    /// refresh runs immediately instead of waiting for Update.
    /// </summary>
    public void ConnectHandler(IConnection connection)
    {
        if (currentConnection != null)
        {
            Unsubscribe(currentConnection);
        }

        currentConnection = connection;

        if (currentConnection != null)
        {
            Subscribe(currentConnection);
        }

        UpdateVisibility();
        RefreshViewpointInteractable();
    }

    /// <summary>
    /// Acts only when the given connection is the current one; otherwise it does nothing, so a late
    /// disconnect from a replaced handler cannot detach the newer one.
    /// </summary>
    public void DisconnectHandler(IConnection connection)
    {
        if (currentConnection != null && currentConnection == connection)
        {
            Unsubscribe(currentConnection);
            currentConnection = null;

            UpdateVisibility();
        }
    }

    private void Subscribe(IConnection connection)
    {
        connection.OnChange += HandleConnectionChanged;
    }

    private void Unsubscribe(IConnection connection)
    {
        connection.OnChange -= HandleConnectionChanged;
    }

    private void UpdateVisibility()
    {
        UpdateVisibility(currentConnection);
    }


    private void HandleConnectionChanged()
    {
        hasConnectionChanges = true;
    }

    private void Update()
    {
        if (hasConnectionChanges)
        {
            hasConnectionChanges = false;

            UpdateVisibility();
        }
    }

    /// <summary>
    /// Clears the pending flag, since this full refresh covers it. The toolbar is shown only if a
    /// connection exists, that connection is visible, no force-hide reason is set and the markup
    /// editor is hidden. When hidden, the child elements keep their last state and are updated
    /// again only on the next visible refresh.
    /// </summary>
    private void UpdateVisibility(IConnection connection)
    {
        hasConnectionChanges = false;

        Visible = connection != null && connection.visible && !forceHideFlags.Value &&
                  !LSingleton<MarkupEditor>.Instance.Visible;

        if (Visible)
        {
            ViewBlock viewBlock = connection.viewBlock;

            viewSettingsContainer.setEnabled(viewBlock.IsVisible());
            toolbar2d.setEnabled(viewBlock.toolbar2d);
            toolbar3d.setEnabled(viewBlock.toolbar3d);
            clearTransparency.setEnabled(viewBlock.clearTransparency);
            clearSection.setEnabled(viewBlock.clearSection);
            showCurrentSheet3D.setEnabled(viewBlock.showCurrentSheet3D);
            clearPhases.setEnabled(viewBlock.clearPhases);
            selectionIsolateBtn.setEnabled(viewBlock.selectionBtnsVisible);
            selectionTransparencyBtn.setEnabled(viewBlock.selectionBtnsVisible);
            clashToolbar.Visible = viewBlock.clashToolbar;
            showIssueBubblesToggle3D.setEnabled(viewBlock.showIssueBubblesToggle3D);
            showIssueBubblesToggle2D.setEnabled(viewBlock.showIssueBubblesToggle2D);
            showOtherMarkupsIT_Toggle.setEnabled(viewBlock.showOtherMarkupsIT_Toggle);
            pyre2dModeToggle3Way.container.setEnabled(viewBlock.markups3WayToggleVisible);
            halftone2dModeToggle.setEnabled(viewBlock.halftone2dToggleVisible);

            camera3dSettingsContainer.setEnabled(connection.cameraButtonsVisible);

            newSettingsContainer.setEnabled(connection.viewpointVisible);
            newViewpoint.setEnabled(connection.viewpointVisible);


            navigationController.RefreshWalkElement(connection.walkVisible);
            navigationController.RefreshGyroscopeElement(connection.gyroscopeVisible);

            resetClusterLogic.SetCanBeVisible(connection.resetClusterCanBeVisible);
            clusterRadiusContainer.setEnabled(connection.clusterRadiusVisible);

            markupsTransparencySliderContainer.setEnabled(connection.markupsTransparencySliderVisible);

            // xofy holds a zero-based index shown one-based: index 2 with count 5 passes 3 and 5
            // into UserText.NumberOf.
            XofY_Container.setEnabled(connection.xofy.HasValue);
            if (connection.xofy.HasValue)
            {
                IndexData v = connection.xofy.Value;
                XofYLabel.label.text = string.Format(UserText.NumberOf, v.index + 1, v.count);
            }

            // Recomputes the container rect after the children's enabled states have changed.
            container.refreshRect();
        }
    }

    #region IT markups

    /// <summary>
    /// Read from SettingsService on every access. The OnChanged handlers in Start stay attached to
    /// the settings object that was current when Start ran.
    /// </summary>
    private Paramerters settings
    {
        get { return Singleton<SettingsService>.Instance.CurrentSettings; }
    }

    private void ShowIssueBubbles3D_Click()
    {
        settings.ShowIssueBubblesIn3D.Value = !settings.ShowIssueBubblesIn3D.Value;
        Statistics.AddStat(StatActionType.IT_MARKUS_VISIBLE_CHANGED, "visible",
            settings.ShowIssueBubblesIn3D.Value ? "true" : "false");
    }

    private void RefreshBubblesIn3DState()
    {
        showIssueBubblesToggle3D.CurrentState = settings.ShowIssueBubblesIn3D.Value ? 1 : 0;
    }

    private void ShowIssueBubbles2D_Click()
    {
        settings.ShowIssueBubblesIn2D.Value = !settings.ShowIssueBubblesIn2D.Value;
        Statistics.AddStat(StatActionType.IT_MARKUS_VISIBLE_CHANGED, "visible",
            settings.ShowIssueBubblesIn2D.Value ? "true" : "false");
    }

    private void ShowOtherMarkupsIT_Click()
    {
        settings.ShowOtherMarkupsInIT.Value = !settings.ShowOtherMarkupsInIT.Value;
    }
    
    /// <summary>
    /// A statistic is recorded only when halftone mode is switched on, not when it is switched off.
    /// </summary>
    private void Halftone2dMode_Click()
    {
        settings.Halftone2dMode.Value = !settings.Halftone2dMode.Value;
        if (settings.Halftone2dMode.Value)
        {
            Statistics.AddStat(StatActionType.USE_HALFTONE_MODE_IN_2D, (IDictionary<string, string>)null);
        }
    }
    
    private void RefreshHalftone2dMode()
    {
        halftone2dModeToggle.CurrentState = settings.Halftone2dMode.Value ? 1 : 0;
    }

    private void RefreshShowOtherMarkupsIT()
    {
        showOtherMarkupsIT_Toggle.CurrentState = settings.ShowOtherMarkupsInIT.Value ? 1 : 0;
    }

    private void Pyre2dModeToggle3Way_Click(MarkupsToggle3Way.FilterMode mode)
    {
        settings.Pyre2dMode.Value = mode;
    }

    private void RefreshPyre2dModeToggle3Way()
    {
        pyre2dModeToggle3Way.SetFilterState(settings.Pyre2dMode.Value);
    }

    /// <summary>
    /// Does nothing when no scene root is loaded.
    /// </summary>
    public void MakeAllTransparent()
    {
        if (Scene.vimRoot == null)
        {
            return;
        }

        Scene.vimRoot.SceneVisibility = SceneVisibilityEnum.ForciblyMakeTransparentVisibleObjects;
    }

    private void RefreshBubblesIn2DState()
    {
        showIssueBubblesToggle2D.CurrentState = settings.ShowIssueBubblesIn2D.Value ? 1 : 0;
    }

    #endregion

    #region camera

    private void Fit2Screen()
    {
        Singleton<AdvancedCamera>.Instance.cameraFit();
    }

    private void GoToCenter_clickCallback()
    {
        Singleton<AdvancedCamera>.Instance.cameraToCenter();
    }

    /// <summary>
    /// Clears the right panel's child first. If the scene has a home viewpoint, that viewpoint is
    /// applied; otherwise the camera is fitted, scene visibility and phases are reset when a scene
    /// root exists, and section planes are cleared. The statistic is recorded on both paths.
    /// </summary>
    private void Go2HomeViewPoint()
    {
        Singleton<ui.screens.RightPanel>.Instance.Child = null;

        var homeViewpoint = Scene.vimRoot != null ? Scene.vimRoot.ViewpointsManager.HomeViewPoint : null;
        if (homeViewpoint != null)
        {
            Scene.vimRoot.ViewpointsManager.AppliedViewPoint = homeViewpoint;
        }
        else
        {
            Singleton<AdvancedCamera>.Instance.cameraFit();
            if (Scene.vimRoot != null)
            {
                Scene.vimRoot.ResetSceneVisibilityAndStatesAndDiscipline();
                Scene.vimRoot.ResetPhases();
            }

            Singleton<SectionPlaneModel>.Instance.Clear();
        }

        Statistics.AddStat(StatActionType.HOME_VIEWPOINT_CALLED, (IDictionary<string, string>)null);
    }

    #endregion

    #region layout

    private Coroutine routine;

    /// <summary>
    /// Stops any layout coroutine still pending, so that only the latest request measures and lays
    /// out.
    /// </summary>
    private void StartRefreshLayoutRoutine()
    {
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }

        routine = StartCoroutine(RefreshLayoutWithDelay());
    }

    /// <summary>
    /// Waits two frames before measuring, so widths are read after the triggering change has had
    /// frames to apply. routine is cleared at the end so the next request starts fresh.
    /// </summary>
    private IEnumerator RefreshLayoutWithDelay()
    {
        yield return null;
        yield return null;

        RefreshLayout();

        routine = null;
    }

    /// <summary>
    /// Each section's width is its label width plus (n+1) paddings plus n icons. For View, with 7
    /// icons and a 60 px label, that is 60 + 8*20 + 7*25 = 395. The navigation panel's width plus
    /// one padding per element is reserved at the left before these sections.
    /// </summary>
    private void RefreshLayout()
    {
        int W = UnityHelpers.ui3ScreenWidth;

        float walkRectW = navigationController.Width;
        float old_q = walkRectW + pd * navigationController.ElementsCount;


        const int qCount = 1;
        content.text = newLabel.LocalazedText;
        float q = newLabel.Style.CalcSize(content).x;
        float q_width = q + (qCount + 1) * pd + qCount * iconW;


        const int vCount = 7;
        content.text = viewLabel.LocalazedText;

        float v = viewLabel.Style.CalcSize(content).x;
        float v_width = v + (vCount + 1) * pd + vCount * iconW;

        const int cCount = 3;
        content.text = cameraLabel.LocalazedText;

        float c = cameraLabel.Style.CalcSize(content).x;
        float c_width = c + (cCount+1) * pd + cCount * iconW;


        float syncWidth = syncContainer.getAbsoluteRectNonScaled().width;

        int outsideMargin = 12;
        // Negative when the sections plus the sync container and the 12 px margins on each side
        // exceed the screen width.
        float extraSpace = W - (outsideMargin + old_q + q_width + v_width + c_width + syncWidth + outsideMargin);

        // Takes one pixel at a time from the widest label, with ties going to New, then View. For
        // labels of 80, 60 and 50 and a deficit of 25, the result is New 57, View 58, Camera 50. A
        // fractional deficit such as -0.5 ends at +0.5.
        while (extraSpace < 0)
        {
            extraSpace += 1;
            if (q >= v && q >= c)
            {
                q -= 1;
                q_width -= 1;
            }
            else if (v >= q && v >= c)
            {
                v -= 1;
                v_width -= 1;
            }
            else
            {
                c -= 1;
                c_width -= 1;
            }
        }

        // Half of the leftover space goes before the New section. The View and Camera sections
        // then follow directly after it, left to right.
        float defaultSpace = extraSpace / 2;

        float qX = outsideMargin + old_q + defaultSpace;
        newSettingsContainer.setX(qX);
        newSettingsContainer.setWidth(q_width);
        newLabel.setWidth(q);
        newLabel.RefreshVisibleText();

        float vX = qX + q_width;
        viewSettingsContainer.setX(vX);
        viewSettingsContainer.setWidth(v_width);
        viewLabel.setWidth(v);
        // The 2D and 3D toolbars take the section width minus the label and two paddings; the
        // three-way toggle gives up one more padding and one icon width.
        toolbar2d.setWidth(v_width - v - 2 * pd);
        toolbar3d.setWidth(v_width - v - 2 * pd);
        pyre2dModeToggle3Way.container.setWidth(v_width - v - 3 * pd - iconW);
        viewLabel.RefreshVisibleText();

        float cX = vX + v_width;
        cameraAndClusterSettingsContainer.setX(cX);
        cameraAndClusterSettingsContainer.setWidth(c_width);
        cameraLabel.setWidth(c);
        cameraLabel.RefreshVisibleText();

        container.refreshRect();
    }

    #endregion
}
