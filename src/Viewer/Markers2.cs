/*
 * Keeps a local list of issue components (MarkerComponent) in step with the vim.Marker API, and
 * turns user actions into new or updated issues. API add, change, delete, comment and tag events
 * are mirrored into that list, the issue sheet cache and this class's own C# events, and the
 * notification count is refreshed from them. Creation and update methods gather camera, scene
 * bind, section cuts, sheet pass, visibility, colours and phases, then send them through the API.
 * SetViewFromMarker applies the GUI-selected issue back to the scene: clipping, isolation, 3D
 * sheet, highlighting, with async passes cancelled by a guard token, and camera flight. Awake must
 * subscribe before OpenProject loads a project, and project close destroys the components and
 * clears the list.
 */
using Amazon.CloudDrive2.Model;
using amazon.lib;
using aux;
using iG;
using issue;
using markup.sheet.create;
using NullGuard;
using DorviLin;
using sheets2.markup;
using sheets2.quad;
using sheets2.quad.belt;
using sheets2.quad.belt.sheetCompare;
using sheets2.quad.sheetsFromProject;
using SpatialAnchors.IssueBackup;
using stamps_optimization_3d;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ui.UserInfo;
using UnityEngine;
using ralveto.db;
using vim;
using Matrix4x4d = vim.Matrix4x4d;
using ralveto;
using ui.clashgroup;

public partial class Markers2 : MonoBehaviour
{
    /// <summary>
    /// Resolved through aux.Singleton, so the static helpers below (OpenIn3D,
    /// CallActionOrShowUnavaliableMessage, the CameBackFrom methods) reach instance state this way
    /// rather than through a captured reference.
    /// </summary>
    public static Markers2 Instance { get { return aux.Singleton<Markers2>.Instance; } }
    /// <summary>
    /// Number of components whose data has any notification, as last counted by
    /// RefreshNotifications. OpenProject resets it to 0, and RefreshNotifications compares the new
    /// count against it to decide on the change event and the sound.
    /// </summary>
    public int lastNotificationsCount { get; private set; }

    /// <summary>
    /// Parent transform for instantiated issue bubbles. Awake copies it into issuesContainerStatic
    /// so the static factory methods can use it.
    /// </summary>
    [SerializeField]
    private Transform issuesContainer = null;

    [SerializeField]
    private ClashGameObject clashPrefab = null;

    [SerializeField]
    private MarkerGO markerPrefab = null;

    [SerializeField]
    private stamps_optimization_3d.SceneStamps stampsContainer = null;

    /// <summary>
    /// Static copies of the serialized fields, assigned in Awake. CreateClashGO, CreateMarkerGO and
    /// CreateStampGO read these, so those factories depend on Awake having run on the scene
    /// instance first.
    /// </summary>
    private static Transform issuesContainerStatic = null;
    private static MarkerGO markerPrefabStatic = null;
    private static ClashGameObject clashPrefabStatic = null;
    private static stamps_optimization_3d.SceneStamps stampsContainerStatic = null;

    /// <summary>
    /// Set once in Start from the VR, projection-room and external-viewer bridges. Other code can
    /// observe it through EventedProperty.
    /// </summary>
    public static EventedProperty<bool> IglooOrVr = new EventedProperty<bool>();

    /// <summary>
    /// Highlight colours. selectionColor is used for ordinary issue selections, clashOneColor for
    /// ids in the red group from DetermineClashRedIds, and clashSecondColor for the other side of
    /// each clash. They are public statics, so a change affects every later highlight pass.
    /// </summary>
    public static Color selectionColor = Color.blue;
    public static Color clashOneColor = Color.red;
    public static Color clashSecondColor = Color.green;

    /// <summary>
    /// The local issue list, holding one component per vim.Marker GUID. Lookups by GUID are linear
    /// Find calls. It is filled in OpenProject, API_HandleMarkersAdded and
    /// UserFinishedMarkerCreation, and emptied by DeleteMarkersLocaly and Api_OnProjectBeforeClose.
    /// </summary>
    public List<MarkerComponent> markers = new List<MarkerComponent>();

    /// <summary>
    /// Set by the first CreateMarkerByData call and not reset in the code shown, so the visibility
    /// handlers stay attached across project reloads.
    /// </summary>
    [NonSerialized]
    private bool subscribedForIssueVisiblityOrSelection = false;

    /// <summary>
    /// Attachment storage taken from its singleton in Awake. It is refreshed per marker on load,
    /// add and comment, purged per marker on delete, and cleared when the project closes.
    /// </summary>
    AttachmentsStorage storage;
    /// <summary>
    /// Count of running sync operations. IncreaseTasks and DecreaseTasks turn it into taskStarted
    /// and taskFinished events.
    /// </summary>
    int tasks = 0;

    /// <summary>
    /// Shared hide flags passed into every MarkerComponent. The three Toogle methods near the end
    /// set one slot each, and any true slot hides the bubbles.
    /// </summary>
    private FlagsAnyTrue forceDisableIssueBubbles;

    /// <summary>
    /// Last component the camera was positioned for in SetViewFromMarker. Read only by
    /// IsRepositionedOnThisIssue.
    /// </summary>
    private MarkerComponent lastRepositionedOnIssue;

    /// <summary>
    /// tagsHashset mirrors allTags so TagExists runs in constant time. Both are rebuilt together in
    /// RefreshTags. allTags is reassigned from the API's out parameter there, so a list obtained
    /// earlier from GetTags may not reflect later refreshes.
    /// </summary>
    [NonSerialized]
    private HashSet<string> tagsHashset = new HashSet<string>();
    [NonSerialized]
    private List<string> allTags = new List<string>();

    // Data for tracking issues in shhets
    private IssueSheetCache issueSheetCache = new IssueSheetCache();

    /// <summary>
    /// Starts with an empty delegate, so RefreshNotifications can invoke it without a null check,
    /// unlike the other events here, which use ?.Invoke.
    /// </summary>
    public event Action<int> OnNotifiactionsChanged = delegate { };

    /// <summary>
    /// Sentinel meaning the layer has not been looked up yet.
    /// </summary>
    const int _layerMarkers_default = 0;
    public static int _layerMarkers = _layerMarkers_default;
    /// <summary>
    /// The layer index is resolved from its name on first use and then cached. Because 0 is the
    /// sentinel, a lookup that yields 0 is repeated on each access. A missing layer name yields -1
    /// from NameToLayer, and that value is cached.
    /// </summary>
    public static int layerMarkers
    {
        get
        {
            if (_layerMarkers == _layerMarkers_default)
            {
                _layerMarkers = LayerMask.NameToLayer("markers");
            }
            return _layerMarkers;
        }
    }

    /// <summary>
    /// Raised from HandleLoadedProjectChanged with the new project, after the look-position cache
    /// is cleared.
    /// </summary>
    public event Action<Project> OnLoadedProjectChanged;

    public event Action<MarkerComponent> OnMarkerCreatedByUser;
    public event Action<MarkerComponent, bool> OnMarkerClashGroupIconClickedInGUI;

    /// <summary>
    /// Payload of OnMarkerClicked. It carries the issue, whether the click came from the scene, and
    /// an optional clash. The two-argument constructor leaves clashId null and clash mode off.
    /// </summary>
    public class IssueClick
    {
        public MarkerComponent issue { get; private set; }
        public bool InClashMode { get; private set; }
        public ClashId clashId { get; private set; }
        public bool inScene { get; private set; }

        public IssueClick(MarkerComponent issue, bool inScene)
        {
            this.issue = issue;
            InClashMode = false;
            this.inScene = inScene;
        }

        /// <summary>
        /// Passes clashId != null as the clash-mode flag, so this overload sets clash mode exactly
        /// when a clash id is given.
        /// </summary>
        public IssueClick(MarkerComponent issue, bool inScene, ClashId clashId)
            : this(issue, inScene, clashId != null, clashId)
        {

        }

        public IssueClick(MarkerComponent issue, bool inScene, bool clashMode, ClashId clashId)
        {
            this.issue = issue;
            this.clashId = clashId;
            // A clash id always turns on clash mode, even when clashMode is false.
            this.InClashMode = clashMode || clashId != null;
            this.inScene = inScene;
        }
    }

    public event Action<IssueClick> OnMarkerClicked;
    public event Action<MarkerComponent> OnMarkerDoubleClickedInGUI;
    public event Action<List<MarkerComponent>> OnMarkersDeleted;
    public event Action<MarkerComponent, List<vim.Marker.Comment>> OnMarkerCommentsAdded;
    public event Action<List<MarkerComponent>> OnMarkersAdded;
    /// <summary>
    /// Each list holds one IssueChange per affected component. It is raised from
    /// HandleMarkersChanged, CallMarkerChange and SetIssueReplacementView.
    /// </summary>
    public event Action<List<IssueChange>> OnMarkersChanged;
    public partial class IssueChange
    {
        /// <summary>
        /// The changed component. fields is a bit mask of vim.Marker.Field values, and
        /// positionChanged records whether HandleMarkersChanged treated the change as a move.
        /// </summary>
        public MarkerComponent issue;
        public vim.Marker.Field fields;
        public bool positionChanged;

        /// <summary>
        /// Leaves fields at the default of 0 and positionChanged false. CallMarkerChange uses this
        /// for a re-added issue, so IsMarkupsChanged and IsSceneViewChanged both return false for
        /// such entries.
        /// </summary>
        public IssueChange(MarkerComponent issue)
        {
            this.issue = issue;
        }

        public IssueChange(MarkerComponent issue, vim.Marker.Field change, bool positionChanged)
        {
            this.issue = issue;
            this.fields = change;
            this.positionChanged = positionChanged;
        }

        /// <summary>
        /// Tests individual flag bits with bitwise AND. Example: fields = markup | title gives
        /// true, because the markup bit is set.
        /// </summary>
        public static bool IsMarkupsChanged(IssueChange change)
        {
            // 2D stamps also count changes to stamp type, binding and first pin as markup changes.
            if (StampsHelper.IsStamp2D(change.issue.data))
            {
                return
                    (change.fields & vim.Marker.Field.markup) != 0 ||
                    (change.fields & vim.Marker.Field.stamp_type) != 0 ||
                    (change.fields & vim.Marker.Field.pinnedBinding) != 0 ||
                    (change.fields & vim.Marker.Field.pin1) != 0 ||
                    (change.fields & vim.Marker.Field.pin2) != 0 ||
                    change.positionChanged
                ;
            }
            // Issues that are not 2D stamps count only markup, second-pin or position changes. A
            // change to stamp_type or pin1 alone gives false here.
            return
                (change.fields & vim.Marker.Field.markup) != 0 ||
                (change.fields & vim.Marker.Field.pin2) != 0 ||
                change.positionChanged
            ;
        }

        /// <summary>
        /// Used by IsChangedSceneView to decide whether a change affects the issue's stored view.
        /// Example: a change of title only gives false, and a change of section_cuts gives true.
        /// </summary>
        public static bool IsSceneViewChanged(IssueChange change)
        {
            const vim.Marker.Field forward3d = vim.Marker.Field.forward3d;
            const vim.Marker.Field position3d = vim.Marker.Field.position3d;
            const vim.Marker.Field section_cuts = vim.Marker.Field.section_cuts;
            const vim.Marker.Field sheet = vim.Marker.Field.sheet;
            const vim.Marker.Field bindcam = vim.Marker.Field.bindcam;

            // Any of these fields means the camera or scene state linked to the issue has changed.
            const vim.Marker.Field changes = forward3d | position3d | section_cuts | sheet | bindcam;

            return ((change.fields & changes) != 0);
        }
    }

    public event Action OnPermissionsChanged;
    public event Action OnTagsChanged;

    public event Action<MarkerComponent> OnCommentsReaded;
    public event Action<MarkerComponent> OnMarkerReaded;

    public event Action OnMarkersSynced;

    public event Action OnMarkersLoaded;

    public event Action<List<MarkerFilterPreset>> OnLoadFiltersWhenProjectOpen;

    public event Action OnMarkersClosedWhenProjectClosed;

    /// <summary>
    /// Starts as the read-only failure, so IsMarkersEnabled is false until OpenProject stores the
    /// real API result. ShowMarkersLockedMessage chooses its text from this result.
    /// </summary>
    amazon.lib.ResultInfo openMarkersResult = new amazon.lib.ResultInfo(amazon.lib.Result.FAL_MARKERS_IS_READONLY);

    /// <summary>
    /// Shared observer for the PDF export control. Its Awake is called from this component's Awake.
    /// </summary>
    public static ExportSheetToPdfEnabledObserver exportToPdfIneractable = new ExportSheetToPdfEnabledObserver();

    /// <summary>
    /// Paired events driven by the tasks counter: taskStarted fires on the first running task, and
    /// taskFinished fires when the count drops to zero or below.
    /// </summary>
    public event Action taskStarted;
    public event Action taskFinished;

    // cache
    private Dictionary<Guid, BestLookAt2DIssue.LookTransform> marker2bestPosCache = new Dictionary<Guid, BestLookAt2DIssue.LookTransform>();

    /// <summary>
    /// Wires this component into the API, project, scene, document and highlighter events, and
    /// copies the serialized references into the statics. Marker events that arrive before
    /// OpenProject find an empty markers list, and their handlers deal with that through their GUID
    /// lookups.
    /// </summary>
    private void Awake()
    {
        // Read only to force the helper to initialise at startup.
        var DONT_DO_ANYTHING = MarkersHelper.markupColorsLocalization;

        // The statics are assigned before any subscription below, so any factory called from an
        // event handler already finds its prefabs.
        issuesContainerStatic = issuesContainer;
        markerPrefabStatic = markerPrefab;
        clashPrefabStatic = clashPrefab;
        stampsContainerStatic = stampsContainer;

        // Taken once here, and later used for attachment refresh, delete and clear.
        this.storage = aux.Singleton<AttachmentsStorage>.Instance;

        // Issue data events from the API. Each handler finds the local component by GUID, and
        // unknown GUIDs are either created (for adds) or ignored.
        vim.Marker.api.OnMarkersAdded += API_HandleMarkersAdded;
        vim.Marker.api.OnMarkerChanged += API_HandleMarkerChanged;
        vim.Marker.api.OnMarkerDeleted += API_HandleMarkerDeleted;
        vim.Marker.api.OnMarkerAddedComments += API_HandleAddedComments;

        // Tags, sync completion, scene reload, permissions and project close are routed to the
        // handlers further down the class.
        vim.Marker.api.OnTagsChanged += API_HandleTagsChanged;
        vim.Marker.api.OnMarkersSynced += API_OnMarkersSynced;
        vim.Marker.api.OnMarkersChangedOnSceneReload += API_HandleMarkersChangedOnSceneReload;
        vim.Marker.api.OnPermissionsChanged += FirePermissionsChanged;
        vim.Marker.api.OnProjectBeforeClose += Api_OnProjectBeforeClose;

        // On unload, OnBeforeProjectClosed tells the API to close. A project switch clears the
        // look-position cache and forwards the new project to listeners.
        LoadedProject.OnProjectWillUnloaded += OnBeforeProjectClosed;
        LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;

        // Components made while no scene was loaded have no game object. HandleSceneLoaded builds
        // the game objects for them.
        SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;

        // Sheet documents added, removed or changed in the project keep the issue sheet cache
        // current.
        aux.Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += HandleAddedSheets;
        aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        // A highlighting change that is not async cancels any async highlight still running. See
        // HandleHiglightningChanged.
        aux.Singleton<ObjectHighlighter>.Instance.HighlightingChanged += HandleHiglightningChanged;

        // One flag slot for each forced hide reason: screenshot, issue positioning and home
        // screenshot.
        forceDisableIssueBubbles = new FlagsAnyTrue(3);

        // Initialises the static PDF export observer as part of this component's startup.
        exportToPdfIneractable.Awake();

        // this cached variable startup crash
        var dummy = aux.LSingleton<StampsMode3D>.Instance;

        CheckEnumValues();

        // Logs the date format used for issue date strings.
        UnityEngine.Debug.Log($"UserText.currentCultureDateFormat = \"{aux.TypeHelper.currentCultureDateFormat}\"");
    }

    private void CheckEnumValues()
    {
    }

    /// <summary>
    /// Runs once. Later changes to VR or to the external display modes do not update IglooOrVr
    /// here.
    /// </summary>
    private void Start()
    {
        IglooOrVr.Value = VRManager.VRForced || aux.Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive || aux.Singleton<SublimeViewerBridge>.Instance.IsActive;
    }
    /// <summary>
    /// Example: allTags {"a","b"} and input ["b","c","c"] give newTagsOnly {"c"}, so AddTags(["c"])
    /// is sent. Nothing is sent when every input tag is known. allTags itself changes only in
    /// RefreshTags.
    /// </summary>
    public void CreateTagsInProjectIfAnyNew(List<string> tagslist)
    {
        if(tagslist == null)
        {
            return;
        }
        // Compares against the last known tag list. Duplicates in the input are merged before
        // sending.
        HashSet<string> newTagsOnly = new HashSet<string>(tagslist.FindAll((string t) => { return !allTags.Contains(t); }));
        if (newTagsOnly.Count > 0)
        {
            var newTagList = newTagsOnly.ToList();
            vim.Marker.api.AddTags(newTagList);
        }
    }

    /// <summary>
    /// Callers add the components to markers first. The sheet cache is updated for each component
    /// before OnMarkersAdded fires, so listeners that query sheet markers already see the new
    /// issues.
    /// </summary>
    void AddMarkersInternal(List<MarkerComponent> markerComps)
    {
        foreach (var mrkr in markerComps)
        {
            this.issueSheetCache.IncludeNewMarkerIntoSheetsCache(mrkr);
        }
        OnMarkersAdded?.Invoke(markerComps);
    }

    /// <summary>
    /// Keeps only changes whose field mask includes body, and of those only documents that are
    /// sheets. Example: a rename-only change or a change to a non-sheet document is ignored.
    /// Nothing is logged or updated when no sheet qualifies.
    /// </summary>
    void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges)
    {
        var changedSheets = docChanges.FindAll(c => (c.fields & ralveto.Project.DocChangesField.body) != 0).ConvertAll(c => c.doc as ralveto.Project.Sheet).FindAll(d2 => d2 != null);
        if (changedSheets.Any())
        {
            UnityEngine.Debug.LogWarning("sheets body changed " + changedSheets.Count);
            this.issueSheetCache.HandleDocumentsChanged(changedSheets);
        }
    }

    /// <summary>
    /// A new viewport on a sheet is handled like a body change to that one sheet, so its issue
    /// positions are recomputed in the cache.
    /// </summary>
    public void HandleNewPortAddedToTheSheet(ralveto.Project.Sheet sheet)
    {
        this.issueSheetCache.HandleDocumentsChanged(new List<ralveto.Project.Sheet>() { sheet });
    }


    /// <summary>
    /// The as-cast drops documents that are not sheets. Only sheets reach the cache, and an empty
    /// result does nothing.
    /// </summary>
    void HandleAddedSheets(List<ralveto.Project.IDocument> docs)
    {
        var sheets = docs.ConvertAll(d => d as ralveto.Project.Sheet).FindAll(d2 => d2 != null);
        if (sheets.Any())
        {
            UnityEngine.Debug.LogWarning("sheets added " + sheets.Count);
            this.issueSheetCache.AddDocuments(sheets);
        }
    }

    /// <summary>
    /// Mirror of HandleAddedSheets for removal. Non-sheet documents are filtered out the same way.
    /// </summary>
    void HandleRemovedSheets(List<ralveto.Project.IDocument> docs)
    {
        var sheets = docs.ConvertAll(d => d as ralveto.Project.Sheet).FindAll(d2 => d2 != null);
        if (sheets.Any())
        {
            UnityEngine.Debug.LogWarning("sheets removed " + sheets.Count);
            this.issueSheetCache.RemoveDocuments(sheets);
        }
    }

    /// <summary>
    /// Look positions are cached per GUID and computed from the previous project's sheets and
    /// scene, so the cache is emptied before listeners see the new project.
    /// </summary>
    private void HandleLoadedProjectChanged(Project from, Project to)
    {
        this.marker2bestPosCache.Clear();

        if (this.OnLoadedProjectChanged != null)
        {
            this.OnLoadedProjectChanged(to);
        }

    }

    /// <summary>
    /// Opens the project in the marker API, then rebuilds all local state in order: stamps and
    /// filter presets, the components from already-loaded markers, tags, and then a sync with the
    /// server. It ends with notifications and OnMarkersLoaded.
    /// </summary>
    public void OpenProject(Project project)
    {
        // In read-only mode the project opens without write access, and the result decides
        // IsMarkersEnabled.
        bool readOnlyMode = LoadedProject.AllChangeOperationsDisabled();
        this.openMarkersResult = aux.Singleton<RevisionControl>.Instance.MarkesrApi_OpenProject(project.GetProjectReference(), project, !readOnlyMode, true, readOnlyMode);

        // Reset so the first RefreshNotifications compares against zero. If the loaded issues
        // already carry notifications, the change event fires and the sound plays, provided the
        // toolbar and player exist.
        lastNotificationsCount = 0;

        // Stamps are loaded from the presets already loaded in the API, before the sync calls
        // below update them.
        LoadStamps();
        LoadPresets();

        // Clears the old list before loading, so components from an earlier project are not kept.
        if (markers.Any())
        {
            markers.Clear();
        }

        // The cache is emptied, but the components built below are not passed through
        // AddMarkersInternal, so OnMarkersAdded does not fire for them. OnMarkersLoaded at the end
        // is the load signal.
        this.issueSheetCache.Clear();

        // Reads the markers the API already holds locally. Server updates requested by SyncList
        // arrive later through the API add and change events.
        vim.Marker.api.GetAllLoaded(out List<vim.Marker> allVimMarkers);
        foreach(var m in allVimMarkers)
        {
            // Each component gets the shared visibility flags, and a game object only if a scene
            // is loaded.
            this.markers.Add(CreateMarkerByData(m));
            this.storage.RefreshAttaches(m);
        }

        // Tags are loaded before the sync so tag lookups work while issues are arriving.
        RefreshTags();

        // SyncList increments the task counter, and its callback decrements it when done.
        SyncList();
        // Filter presets and stamp presets are synced after the issue list.
        vim.Marker.api.FilterPresets.SyncList();
        vim.Marker.api.Presets.SyncList();

        RefreshNotifications();
        this.OnMarkersLoaded?.Invoke();
    }

    /// <summary>
    /// The API's stamp presets become the stamp library, and the recent-stamp list is restored
    /// after the library is reloaded.
    /// </summary>
    void LoadStamps()
    {
        var presets = new List<vim.MarkerPreset>();
        vim.Marker.api.Presets.GetAllLoaded(out presets);
        Stamps.Instance.Reload(presets);
        Stamps.Instance.LoadRecent();
    }

    /// <summary>
    /// Saves the recent list before clearing, so the current project's recent stamps are kept.
    /// </summary>
    void UnloadStamps()
    {
        Stamps.Instance.SaveRecent();
        Stamps.Instance.Clear();
    }

    /// <summary>
    /// Hands the loaded filter presets to listeners. This happens before the SyncList calls in
    /// OpenProject.
    /// </summary>
    void LoadPresets()
    {
        vim.Marker.api.FilterPresets.GetAllLoaded(out List<vim.MarkerFilterPreset> presets);
        this.OnLoadFiltersWhenProjectOpen?.Invoke(presets);
    }

    /// <summary>
    /// Example: an issue with status Solved is left out. Every other status is kept.
    /// </summary>
    public List<IssueSheetCache.MarkerCreateData> GetNonClosedSheetMarkers(ralveto.Project.Sheet sheetDoc)
    {
        return this.issueSheetCache.GetSheetMarkers(sheetDoc, this.markers).FindAll(m => m.marker.data.Status != vim.Marker.StatusEnum.Solved);
    }

    /// <summary>
    /// Delegates to the sheet cache and passes in the current component list.
    /// </summary>
    public List<IssueSheetCache.MarkerCreateData> GetSheetMarkers(ralveto.Project.Sheet sheetDoc)
    {
        return this.issueSheetCache.GetSheetMarkers(sheetDoc, this.markers);
    }

    /// <summary>
    /// Thin forwards to the sheet cache, kept on this class so callers use the singleton.
    /// </summary>
    public List<IssueSheetCache.MarkerCreateData> GetSheetClashMarkers(ralveto.Project.Sheet sheetDoc, MarkerComponent marker)
    {
        return this.issueSheetCache.GetSheetClashMarkers(sheetDoc, marker);
    }

    public List<IssueSheetCache.Sheet> GetMarkerSheets(MarkerComponent marker, ClashId clashId)
    {
        return this.issueSheetCache.GetMarkerSheets(marker, clashId);
    }

    public List<IssueSheetCache.Sheet> GetPossibleMarkerSheets(MarkerComponent marker, ClashId clashId)
    {
        return this.issueSheetCache.GetPossibleMarkerSheets(marker, clashId);
    }

    /// <summary>
    /// Returns the field itself, not a copy.
    /// </summary>
    public List<string> GetTags()
    {
        return allTags;
    }

    public bool TagExists(string tag)
    {
        return tagsHashset.Contains(tag);
    }

    /// <summary>
    /// Rebuilds the set from the freshly fetched list and raises OnTagsChanged even when the tags
    /// did not change.
    /// </summary>
    private void RefreshTags()
    {
        tagsHashset.Clear();
        vim.Marker.api.GetTags(out allTags);
        foreach (var t in allTags)
        {
            tagsHashset.Add(t);
        }
        OnTagsChanged?.Invoke();
    }

    /// <summary>
    /// API tag change handler. It re-reads the full tag list.
    /// </summary>
    void API_HandleTagsChanged()
    {
        RefreshTags();
    }

    /// <summary>
    /// Static entry point for UI actions. The action runs only when markers are enabled, and a null
    /// action then does nothing. When markers are disabled, the locked message is shown instead.
    /// </summary>
    public static void CallActionOrShowUnavaliableMessage(Action onCreateMarker)
    {
        if (aux.Singleton<Markers2>.Instance.IsMarkersEnabled())
        {
            if (onCreateMarker != null)
            {
                onCreateMarker();
            }
        }
        else
        {
            aux.Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
        }
    }

    // Open ------------------------------------------------------------------------------------------------------------------
    public static void OpenIn3D(MarkerComponent marker, ClashId clashId)
    {
        // Both states are captured before LoadTheSceneIfNotLoaded. The callback runs after a
        // possible load and screen switch, so reading them there would give the new state.
        bool wasSceneScreen = aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.SCENE_SCREEN;
        bool sceneWasLoaded = SceneBuilder.Instance != null;

        // On any load state other than Loaded, the issue tracker screen opens on the selected
        // issue, or on an empty view.
        ui.screens.SceneScreen.LoadTheSceneIfNotLoaded((SceneLoader.StateEnum state) =>
        {
            if (state == SceneLoader.StateEnum.Loaded)
            {
                var m = aux.Singleton<Markers2>.Instance;
                // Switches the issue tracker to 3D mode before opening the scene screen, so the
                // view decision below already sees 3D mode.
                ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.Mode3D);
                ui.screens.SceneScreen.Instance.OpenWithIssueTracker();

                // The camera is moved unless the scene was already shown and positioned on this
                // same issue.
                if (!wasSceneScreen || !sceneWasLoaded || !m.IsRepositionedOnThisIssue(marker))
                {
                    m.SetCurrentMarkerView(Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
                }
            }
            else
            {
                IssueTrackerScreen.Instance.OpenOnSelectedIssueOrEmptyView();
            }
        }, true);
    }

    /// <summary>
    /// Opens the selected issue's sheet in 2D markup mode when possible. Otherwise it falls back to
    /// markup mode in the 3D scene: no selection, an issue not made on a sheet, or a sheet not
    /// found among the issue's cached sheets.
    /// </summary>
    public static void OpenSelectedIssueMarkup()
    {
        if (!OpenSelectedMarkupIn2D())
        {
            OpenSelectedMarkupIn3D();
        }
    }

    /// <summary>
    /// Succeeds only when the issue appears on the given sheet in the cache. The sheet then opens
    /// in issue tracker mode at the cached position, with the selected data as its marker.
    /// </summary>
    public static bool TryOpenIssueOnSheet(string sheetUUID, MarkerComponent issue, ClashId clashId, bool forceFilter)
    {
        var issues = aux.Singleton<Markers2>.Instance.GetMarkerSheets(issue, clashId);
        var idx = issues.FindIndex(s => s.UUID == sheetUUID);
        var selectedIssue = issue.selectedData;

        if (idx >= 0)
        {
            var s = issues[idx];
            SheetOpenData data = new SheetOpenData(sheetUUID, SheetOpenData.Mode.ISSUE_TRACKER, forceFilter);
            data.SetPosition(s.pos);
            data.marker = selectedIssue;
            SheetFullscreenLogic.Instance.Open(data);
            return true;
        }
        return false;
    }


    /// <summary>
    /// Picks the only sheet when there is exactly one. Otherwise it picks the sheet the issue was
    /// created on. Example: an issue shown on three sheets that was created in 3D finds no sheet,
    /// and the method returns false.
    /// </summary>
    public static bool TryOpenIssueOnAnySheet(MarkerComponent issue, ClashId clashId, bool forceFilter)
    {
        var issues = aux.Singleton<Markers2>.Instance.GetMarkerSheets(issue, clashId);
        IssueSheetCache.Sheet s = null;
        var selectedIssue = issue.selectedData;

        // With exactly one sheet, that sheet is used even if the issue was created on another
        // sheet that is missing from the cache.
        if (issues.Count == 1)
        {
            s = issues[0];
        }
        else
        if (MarkersHelper.IsMarkerCreatedOnSheet(selectedIssue))
        {
            s = issues.Find(x => x.UUID == selectedIssue.sheet.UUID);
        }

        if (s != null)
        {
            SheetOpenData data = new SheetOpenData(s.UUID, SheetOpenData.Mode.ISSUE_TRACKER, forceFilter);
            data.SetPosition(s.pos);
            data.marker = selectedIssue;

            SheetFullscreenLogic.Instance.Open(data);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the GUI list's selected issue, not a parameter. It opens markup mode only for the sheet
    /// the issue was created on, and only if the cache lists that sheet for the issue.
    /// </summary>
    static bool OpenSelectedMarkupIn2D()
    {
        var issue = GUIMarkersList.Instance.selectedIssue;
        if (issue == null)
        {
            return false;
        }

        if (MarkersHelper.IsMarkerCreatedOnSheet(issue.selectedData))
        {
            var issues = aux.Singleton<Markers2>.Instance.GetMarkerSheets(issue, null);
            var idx = issues.FindIndex(s => s.UUID == issue.selectedData.sheet.UUID);
            if (idx >= 0)
            {
                var s = issues[idx];
                SheetOpenData data = new SheetOpenData(s.UUID, SheetOpenData.Mode.ISSUE_TRACKER, false);
                // Markup mode is set through the issue-tracker open data, so the sheet opens
                // straight into markup and not into the default tracker mode.
                SheetOpenData_IssueTrackerMode issueTraker = new SheetOpenData_IssueTrackerMode(ToggleIssueModes.Mode.ModeMarkup);
                data.issueTrakerOpenData = issueTraker;
                data.marker = issue.selectedData;
                data.SetPosition(s.pos);

                SheetFullscreenLogic.Instance.Open(data);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Switches to markup mode, then opens the scene with the issue tracker. It does not check
    /// whether a scene is loaded.
    /// </summary>
    public static void OpenSelectedMarkupIn3D()
    {
        ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        ui.screens.SceneScreen.Instance.OpenWithIssueTracker();
    }

    /// <summary>
    /// Three paths by the number of possible sheets: with none it returns, with one or with
    /// forceOpenFirst it opens directly, and with several it shows the document selection panel.
    /// </summary>
    public static void OpenMarkerSheet(MarkerComponent markerComp, ClashId clashId, bool forceOpenFirst)
    {
        SheetFullscreenLogic sheetFullViewScreen = aux.LSingleton<SheetFullscreenLogic>.Instance;

        // The selected data is attached to the open request, so a replacement view set through
        // SetIssueReplacementView is shown and not the stored issue.
        vim.Marker marker = markerComp.selectedData;
        var sheets = aux.Singleton<Markers2>.Instance.GetPossibleMarkerSheets(markerComp, clashId);
        if (sheets.Count == 0)
        {
            return;
        }

        if (sheets.Count == 1 || forceOpenFirst)
        {
            IssueSheetCache.Sheet selectSheet = null;
            // If a sheet is forced or is the only one, the last opened sheet is preferred when the
            // issue is on it. Otherwise the first sheet is used.
            if (!String.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID))
            {
                selectSheet = sheets.Find(sh => sh.UUID == SheetFullscreenLogic.lastSheetUUID);
            }

            if (selectSheet == null)
            {
                selectSheet = sheets[0];
            }

            ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);

            SheetOpenData data = new SheetOpenData(selectSheet.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
            data.marker = marker;
            data.SetPosition(selectSheet.pos);
            // Direct opening does not force the filter, while a choice made in the panel below
            // does.
            data.forceFilter = false;
            SheetFullscreenLogic.Instance.Open(data);
            return;
        }

        // Only reached with two or more sheets, because the single-sheet and forced cases returned
        // above.
        if (sheets.Count > 1)
        {
            var itScreen = IssueTrackerScreen.Instance;
            // The panel shows project documents, so each cached issue sheet is matched to its
            // document by UUID. Sheets with no matching document are skipped.
            var cachedSheets = SheetsHelper.GetSheets();
            var sheetDocs = new List<ralveto.Project.Sheet>();
            for (int i = 0; i < sheets.Count; i++)
            {
                var sd = cachedSheets.Find(sh => sh.UUID == sheets[i].UUID);
                if (sd != null)
                {
                    sheetDocs.Add(sd);
                }
            }

            int selectedIndx = 0;
            // When the list is offered, the sheet already shown full-screen is preselected.
            // Otherwise the first entry is preselected.
            if (sheetFullViewScreen.IsVisible && sheetFullViewScreen.sheetDocument != null)
            {
                var pinnedIndx = sheetDocs.FindIndex(s => s.UUID == sheetFullViewScreen.sheetDocument.UUID);
                if (pinnedIndx >= 0)
                {
                    selectedIndx = pinnedIndx;
                }
            }

            var sheetDocsW = sheetDocs.ConvertAll(s => new AutoTxTMarker.SheetFilterWarapper(s));

            // Runs when the user picks from the panel. The chosen document is matched back to the
            // issue's cache entry to get its position. A null selection or an unmatched document
            // opens nothing.
            Action<AutoTxTMarker.SheetFilterWarapper> onDocumentSelect = delegate (AutoTxTMarker.SheetFilterWarapper selected)
            {
                if (selected != null)
                {
                    var s = sheets.Find(sh => sh.UUID == selected.sheet.UUID);
                    if (s != null)
                    {
                        ToggleIssueModes.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);

                        SheetOpenData data = new SheetOpenData(s.UUID, SheetOpenData.Mode.ISSUE_TRACKER);
                        data.marker = marker;
                        data.SetPosition(s.pos);
                        data.forceFilter = true;
                        SheetFullscreenLogic.Instance.Open(data);
                    }
                }
            };

            // sheetDocsW must not be empty here. Sheets missing from the cached list are dropped,
            // so it can hold fewer entries than sheets.
            itScreen.selectDocumentPanel.Refresh(sheetDocsW, sheetDocsW[selectedIndx], onDocumentSelect);
            // The panel is made visible after Refresh has given it its list and preselection.
            itScreen.selectDocumentPanel.Visible = true;
        }
    }

    // VIM time helpers ------------------------------------------------------------------------------------------------------
    public static string GetTimeString(DateTime date)
    {
        // ToLocalTime treats the value as UTC unless its Kind is Local. The result is then
        // formatted with the current culture's short time pattern.
        return GetTimeStringNoLocalConvert(date.ToLocalTime());
    }

    public static string GetTimeStringNoLocalConvert(DateTime date)
    {
        return date.ToShortTimeString();
    }

    /// <summary>
    /// Same conversion as GetTimeString, then the date formatting below. Both flags are passed
    /// through unchanged.
    /// </summary>
    public static string GetDateString_ToLocal(DateTime date, bool shorterMonth = false, bool showTodayOrYesterday = true)
    {
        var converted = date.ToLocalTime();
        return GetDateStringNoLocalConvert(converted, shorterMonth, showTodayOrYesterday);
    }


    /// <summary>
    /// Returns "Today" or "Yesterday" when asked and when they apply. Otherwise it returns a
    /// month-name date. The localization singleton supplies the words and the culture used for the
    /// month name.
    /// </summary>
    public static string GetDateStringNoLocalConvert(DateTime date, bool shorterMonth, bool showTodayOrYesterday)
    {
        var locale = aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance;

        if (showTodayOrYesterday)
        {
            var justDate = date.Date;
            // Compares only the calendar days, so any time on the previous local date counts as
            // "Yesterday".
            int diffDays = (DateTime.Now.Date - justDate).Days;
            // A future date gives a negative diffDays, and a date two or more days back gives 2 or
            // more. Both fall through to the formatted date.
            if (diffDays == 0)
            {
                return locale.Localize("Today");
            }
            else
            if (diffDays == 1)
            {
                return locale.Localize("Yesterday");
            }
        }

        // Only the month name follows the culture. The order month, day, year with a comma is
        // fixed, whatever the culture.
        var fullOrShortMonth = shorterMonth ? "MMM" : "MMMM";

        var culture = locale.currentCulture;
        var month = date.ToString(fullOrShortMonth, culture);

        // Produces, for example, "March 5, 2024", or "Mar 5, 2024" with the shorter month.
        return string.Format("{0} {1}, {2}", month, date.Day, date.Year);
    }

    /// <summary>
    /// Example: the default delimiter gives "Today 3:15 PM" in an English culture. No time-zone
    /// conversion is made.
    /// </summary>
    public static string GetDateTimeStringNoLocalConvert(DateTime date, bool shorterMonth, bool showTodayOrYesterday, string delimeter = " ")
    {
        return string.Format("{0}{1}{2}",
            GetDateStringNoLocalConvert(date, shorterMonth, showTodayOrYesterday),
            delimeter,
            GetTimeStringNoLocalConvert(date));
    }

    // Create model
    public static ClashGameObject CreateClashGO()
    {
        // Uses the statics set in Awake. The clash bubble prefab is instantiated under the shared
        // issues container.
        return CreateIssue(clashPrefabStatic, issuesContainerStatic);
    }

    public static MarkerGO CreateMarkerGO()
    {
        return CreateIssue(markerPrefabStatic, issuesContainerStatic);
    }

    /// <summary>
    /// Stamps are created by the stamp container itself, not through CreateIssue.
    /// </summary>
    public static SceneStampGO CreateStampGO()
    {
        return stampsContainerStatic.CreateStamp();
    }

    /// <summary>
    /// Instantiates under the parent and sets the markers layer on the root object only. Children
    /// keep the layer set in the prefab.
    /// </summary>
    public static T CreateIssue<T>(T prefab, Transform parent) where T : MonoBehaviour
    {
        var mrkr = Instantiate(prefab, parent);
        mrkr.gameObject.layer = layerMarkers;
        return mrkr;
    }

    /// <summary>
    /// Builds a component for one vim.Marker and gives it the three shared hide flags plus the 3D
    /// bubble setting. The component is not added to markers here; callers do that.
    /// </summary>
    private MarkerComponent CreateMarkerByData(vim.Marker markerData)
    {
        // Scene bubble setting, issue tracker visibility and 3D stamps visibility. The same
        // property objects are shared by every component and watched once, below.
        var showInScene = aux.Singleton<SettingsService>.Instance.CurrentSettings.ShowIssueBubblesIn3D;
        var forceHideWhenBolsterRended = aux.Singleton<IssueTrackerScreen>.Instance.VisibleProp;
        var forceHideWhenOtherModalMode3D = aux.LSingleton<StampsMode3D>.Instance.VisibleProp;

        // Subscribes to the visibility flags only once, on the first marker created, so the
        // handler is not attached again for each marker.
        if (!this.subscribedForIssueVisiblityOrSelection)
        {
            this.subscribedForIssueVisiblityOrSelection = true;
            forceDisableIssueBubbles.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
            showInScene.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
            forceHideWhenBolsterRended.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
            forceHideWhenOtherModalMode3D.OnChanged += HandeIssueVisiblityOrSelectionPropChanged;
        }

        var result = new MarkerComponent(markerData, forceDisableIssueBubbles, showInScene, forceHideWhenBolsterRended, forceHideWhenOtherModalMode3D);
        // Game objects are built only when a scene is loaded. HandleSceneLoaded creates them later
        // otherwise.
        if (SceneLoader.IsLoaded)
        {
            result.CreateGameObject();
        }
        return result;
    }

    /// <summary>
    /// Any flag change refreshes every component. The bool argument is ignored because each
    /// component reads the flags itself.
    /// </summary>
    private void HandeIssueVisiblityOrSelectionPropChanged(bool obj)
    {
        for(int i=0; i< this.markers.Count; i ++)
        {
            this.markers[i].RefreshVisiblityAndSelection();
        }
    }

    /// <summary>
    /// Returns null when no scene is built or no camera is found. The 3D camera is preferred, and
    /// the optimizer's camera is the fallback.
    /// </summary>
    public vim.Marker.CameraTransform GetCameraTransformForIssue()
    {
        if (SceneBuilder.Instance == null)
        {
            return null;
        }

        Camera cam = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if (cam == null)
        {
            return null;
        }

        // GetViewDistance reads only Camera3d. When the fallback camera was used because Camera3d
        // is null, the distance here becomes 0.
        float dist = 0;

        // The stored view-to-world scale is one third of the hit distance. Example: a hit at 30 m
        // stores 10. It is 0 when no ray hits.
        if (GetViewDistance(out dist))
        {
            dist /= 3;
        }
        else
        {
            dist = 0;
        }

        var camTransform = cam.transform;
        // Built as a perspective camera from the live transform and field of view, with the scale
        // worked out above.
        return new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective, camTransform.position.ToMrkrV3(), camTransform.forward.ToMrkrV3(), camTransform.up.ToMrkrV3(), cam.fieldOfView, dist);
    }

    /// <summary>
    /// Always true, so DebugLog and the extra creation log always write warnings.
    /// </summary>
    bool logging
    {
        get
        {
            return true;
        }
    }
    /// <summary>
    /// Replaces or adds ZENROVEX links on the issue and then returns to the issue view. With no
    /// loaded project or a null issue, nothing happens, not even the navigation.
    /// </summary>
    public void UserRequestedMarkerZENROVEXLinksAttach(MarkerComponent issue, eGoBackToChatModes lastView, [AllowNull] List<VimZenrovexLinkData> zenrovexLinksData)
    {
        var prj = LoadedProject.Instance;
        var vimIssue = issue?.data;
        if (prj != null && vimIssue != null)
        {
            if (zenrovexLinksData != null && zenrovexLinksData.Count != 0)
            {
                // Each link is removed first and then added again. The issue is saved after each
                // pass, so a link that already exists is replaced instead of duplicated.
                bool changed1 = false;
                foreach(var link in zenrovexLinksData)
                {
                    // Provider and file id together identify a link, so removing by that pair
                    // clears any earlier copy.
                    GetProviderAndFileId(link, out string provider, out string fileId);
                    vimIssue.RemoveZENROVEXLink(provider, fileId);
                    changed1 = true;
                }
                if (changed1)
                {
                    vim.Marker.api.Change(vimIssue, vim.SMarkerOperation.Src.User);
                }

                bool changed2 = false;
                foreach (var link in zenrovexLinksData)
                {
                    GetProviderAndFileId(link, out string provider, out string fileId);
                    vimIssue.AddZENROVEXLink(prj, provider, fileId, link.name, link.url);
                    // Records one statistic per attached link, keyed by the file extension of the
                    // link name.
                    Statistics.AddStat(vim.StatActionType.LinkAttached, "ext", GetNotNullExtension(link.name));
                    changed2 = true;
                }
                if (changed2)
                {
                    vim.Marker.api.Change(vimIssue, vim.SMarkerOperation.Src.User);
                }
            }
            // Runs even without links, so the user always returns to the issue view.
            ToMarkerFromGallery(vimIssue.GUID, null, lastView);
        }
    }
    /// <summary>
    /// Example: "plan.pdf" gives ".pdf", and a null name is treated as empty.
    /// </summary>
    public static string GetNotNullExtension(string name)
    {
        // Returns an empty string, not "none", for names without an extension. "none" appears only
        // when Path returns null.
        return Path.GetExtension(name?? "")?? "none";
    }

    /// <summary>
    /// The link's ZENROVEX object must be non-null, because .nn is read directly.
    /// </summary>
    private static void GetProviderAndFileId(VimZenrovexLinkData newZenrovexLink, out string provider, out string fileId)
    {
        provider = newZenrovexLink.linkData.zenrovexObj.nn.Provider();
        fileId = newZenrovexLink.linkData.fileId;
    }

    /// <summary>
    /// Updates an issue after 2D editing. With sheet data, the sheet-derived bind, camera, sheet
    /// pass and phase are replaced. Pin, compare sheet and markups are then applied, the change is
    /// sent, and the view is re-applied. A 3D camera is needed only for its field of view, and
    /// without one the method returns and nothing is saved.
    /// </summary>
    public void UserFinished2DMarkerUpdate(MarkerComponent issue, aux.MarkupHelper.IIssuePinUpdateData pinData, SheetMarkerData? sheetData, SheetCompare.AllData? compareDataP, List<vim.Marker.Markup> markups, issue.TextureInfo? newIssueBackground, aux.SnapshotAndPreview snapshot)
    {
        Camera cam = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if (cam == null)
        {
            return;
        }
        vim.Marker data = issue.data;

        vim.Marker.Bind3d binding = null;
        bool updateBind = false;
        bool updateCameraTransform = false;
        bool updateSheet = false;
        vim.Marker.Sheet sheetPassData = null;
        vim.Marker.CameraTransform sheetCameraTransform = null;

        DebugLog("issue 2d update");
        if (sheetData.HasValue)
        {
            var sheetDataSafe = sheetData.Value;
            if(sheetDataSafe.mappingData.HasValue)
            {
                DebugLog("Issue createdOnTheSheet and mapsOn3D");
                var mappingData = sheetDataSafe.mappingData.Value;
                // With mapping data, the 3D camera looks along the mapped direction from the
                // mapped point. Without it, sheetCameraTransform stays null, and because
                // updateCameraTransform is still set, the issue's stored camera is cleared.
                sheetCameraTransform = GetSheet3dPos(cam, mappingData.position3d, mappingData.forward3d);
            }
            else
            {
                DebugLog("Issue doesn't have any 3d position");
            }
            updateCameraTransform = true;
            updateSheet = true;
            updateBind = true;

            // Sheet pass and phase are taken from the same sheet data, so the stored sheet and
            // phase match.
            sheetPassData = GetSheetPassFor2DMarker(sheetDataSafe);
            // binding is always null at this point. The sheet's scene bind is tried first, and the
            // sheet camera is used as the fallback.
            if(binding == null)
            {
                binding = GetBindFromSheet(false, sheetDataSafe.sheetDoc);
            }
            if (binding == null)
            {
                binding = GetBindFromVimIssueCamera(false, sheetCameraTransform);
            }
            SetMarkerPhaseFromSheetData(data, sheetDataSafe);
        }

        if (pinData != null)
        {
            // Pin data goes on after the sheet fields are set, and is passed the same true flag
            // that creation passes for issues on a sheet.
            pinData.ApplyTo(data, true);
        }

        vim.Marker.CompareSheet cpSheet = null;
        if (compareDataP.HasValue)
        {
            cpSheet = CreateVimCompareSheet(compareDataP.Value);
        }
        // Assigned even when no compare data is given, which clears any earlier compare sheet.
        data.compare_sheet = cpSheet;

        // Only parts derived from sheet data are replaced. Without sheet data, the existing bind,
        // camera, cuts and sheet are passed back unchanged.
        data.Set(updateBind ? binding : data.bind3d,
            updateCameraTransform ? sheetCameraTransform : data.Camera,
            data.Sectioncuts,
            updateSheet ? sheetPassData : data.sheet,
            doNotify: true
            );

        DisableScreenshot.Call();
        // The markup comment is sent before the change is saved. SendMarkup also replaces the
        // background snapshot first when one is given.
        SendMarkup(data, markups, newIssueBackground, snapshot);

        // Saves the updated issue through the API, marked as a user operation.
        vim.Marker.api.Change(data, vim.SMarkerOperation.Src.User);

        // Applies the view of the issue selected in the GUI list, which is not necessarily the
        // issue just updated.
        this.SetCurrentMarkerView(Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
    }

    /// <summary>
    /// Converts the viewer's compare settings into the vim mode and position values. The offset
    /// becomes a marker 2D vector. The compare sheet must be present, because .nn is read.
    /// </summary>
    private static vim.Marker.CompareSheet CreateVimCompareSheet(SheetCompare.AllData compareData)
    {
        var refer_sheet = compareData.sheet.nn;

        MarkersHelper.ConvertCompareDataViewerToVim(compareData.viewProps.modeSettings, out var modeMarker, out var positionMarker);

        var offset = TypeHelper.ToMrkrV2(compareData.viewProps.offsetPoints);
        return new vim.Marker.CompareSheet(refer_sheet, modeMarker, positionMarker, offset);
    }

    /// <summary>
    /// Updates an issue after 3D editing. The camera is taken from sceneCameraTransform with a
    /// target kept or moved. Selections are replaced only for issues without a clash. Bind, cuts
    /// and sheet follow the clash rule below. Visibility, colours and phases are recorded, markup
    /// is sent, and the change is saved.
    /// </summary>
    public void UserFinished3DMarkerUpdate(MarkerComponent issue, 
        vim.Marker.CameraTransform sceneCameraTransform,
        Vector3? issuePos,
        List<vim.Marker.Selection> selections, 
        List<vim.Marker.Markup> markups, 
        issue.TextureInfo? newIssueBackground, 
        aux.ITextureObject snapshot)
    {
        Camera cam = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if (cam == null)
        {
            return;
        }
        vim.Marker.Bind3d binding = null;
        bool updateBind = false;
        bool updateCameraTransform = false;
        bool updateSheet = false;

        vim.Marker data = issue.data;
        // The issue's stored camera, used only as the source of a previous target.
        vim.Marker.CameraTransform camTransDst = data.Camera;

        DebugLog("issue 3D update");
        if (sceneCameraTransform != null)
        {
            // The new camera's target comes from the new issue position when one is given.
            // Otherwise the previous camera's target is kept, so the bubble does not lose its
            // anchor.
            if(issuePos != null)
            {
                sceneCameraTransform.SetTarget(issuePos.Value.ToMrkrV3());
            }
            else
            if (camTransDst != null && camTransDst.IsExistTarget)
            {
                sceneCameraTransform.SetTarget(camTransDst.Target);
            }
        }
        // Always true here, so the stored camera is replaced by sceneCameraTransform, including by
        // null when none was passed.
        updateCameraTransform = true;

        // A sheet shown in the 3D scene gives the sheet pass. Otherwise the pass stays null, and
        // is stored only when updateSheet is set.
        SceneSheet sheet3d = SceneSheet.Instance;
        vim.Marker.Sheet sheetPass = null;
        if (sheet3d.IsVisible())
        {
            DebugLog("sheetPass from sheet in scene");
            sheetPass = GetSheetPassForSheetPalcedIn3D(sheet3d);
        }

        DebugLog("markerData from local props");

        // An empty list when clipping is off, one plane for a section plane, and the box planes
        // for a section box.
        List<vim.Marker.Plane> cut = GetCurrentCut();
        bool hasClash = data.HasClashes();
        // Selections are only overwritten on issues without a clash, because a clash defines its
        // own objects.
        if (!hasClash)
        {
            data.Selections = selections;
        }
        // A clash issue keeps its six-plane clash box unless the current cut also has six planes.
        // In that case the stored cuts and sheet stay untouched, and only the camera and bind
        // update.
        if (hasClash && cut.Count != 6)
        {
            DebugLog("don't change clash box to other type"); 
        }
        else
        {
            updateSheet = true;
            updateBind = true;
        }
        // binding starts null here, so the selection bind is tried first and the camera bind
        // second. Both return null for clash issues, so a clash issue gets a null bind.
        if (binding == null)
        {
            binding = GetBindFromSelections(data.IsExistClash(), selections);
        }
        if (binding == null)
        {
            binding = GetBindFromVimIssueCamera(data.IsExistClash(), sceneCameraTransform);
        }

        // Unlike the 2D path, the bind is passed as found. updateBind chooses the cuts, and
        // updateSheet chooses the sheet.
        data.Set(binding,
            updateCameraTransform ? sceneCameraTransform : camTransDst,
            updateBind ? cut : data.Sectioncuts,
            updateSheet ? sheetPass : data.sheet,
            doNotify: true
            );

        // Visibility is recorded for every issue, clash or not, whenever the scene root exists.
        if (Scene.vimRoot != null)
        {
            data.SetVisSelect((int)Scene.vimRoot.SceneVisibility, Scene.vimRoot.GetStates(), Scene.vimRoot.DisciplineFilter);
        }

        // Colour and phase state are recorded only for issues without a clash, matching how
        // SetViewFromMarker resets them for clash issues.
        if (Scene.vimRoot != null && !hasClash)
        {
            data.SetColorSelect(Scene.vimRoot.GetColors());
            data.SetPhaseSelect((int)Scene.vimRoot.ScenePhaseState, SceneBuilder.Instance.PhaseName(Scene.vimRoot.ActivePhaseId), (int)Scene.vimRoot.PhaseFilter);
        }

        // The snapshot is wrapped with the same true flag used for external creation.
        SendMarkup(data, markups, newIssueBackground, new aux.SnapshotAndPreview(snapshot, true));

        vim.Marker.api.Change(data, vim.SMarkerOperation.Src.User);
        DisableScreenshot.Call();
        this.SetCurrentMarkerView(Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
    }

    /// <summary>
    /// Moves the issue's anchor to a new 3D point by copying the selected camera and setting its
    /// target. Cuts and sheet are kept, and the bind is recomputed. This method updates only the
    /// local data through Set and makes no vim.Marker.api.Change call.
    /// </summary>
    public void UserChangedIssuePosition(MarkerComponent issue, UnityEngine.Vector3 newIssuePos)
    {
        vim.Marker.Bind3d binding = null;

        vim.Marker data = issue.data;
        // The camera is read from the selected data, while the result is written to data. These
        // differ while a replacement view is shown.
        vim.Marker.CameraTransform camTransDst = issue.selectedData.Camera;
        // Copies the selected camera so the issue position can be moved by changing its target,
        // without touching the stored CameraTransform. camTransDst must not be null.
        vim.Marker.CameraTransform camTrans = new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective, camTransDst.Position, camTransDst.Forward, camTransDst.Up, camTransDst.Fov, camTransDst.ViewToWorldScale);
        camTrans.SetTarget(newIssuePos.ToMrkrV3());

        if (binding == null)
        {
            binding = GetBindFromSelections(data.IsExistClash(), data.Selections);
        }
        if (binding == null)
        {
            binding = GetBindFromVimIssueCamera(data.IsExistClash(), camTrans);
        }

        data.Set(binding, camTrans, data.Sectioncuts, data.sheet, doNotify: true);
    }

    /// <summary>
    /// Creation for markers that come from outside the viewer. No issue position, sheet data,
    /// compare data, scene camera or selections are passed, so the smarker branch of
    /// UserFinishedMarkerCreation supplies camera, sheet, cuts and selections.
    /// </summary>
    public MarkerComponent UserFinishedExternalMarkerCreation(NN<IssueTemplateData> template, aux.ITextureObject issueScreenshot, vim.SMarker smarker, issue.TextureInfo? textureBackground, List<vim.Marker.Markup> markups = null)
    {
        return UserFinishedMarkerCreation(template, 
            new aux.SnapshotAndPreview(issueScreenshot, true), 
            null, 
            smarker, 
            textureBackground: textureBackground,
            sheetData: null, 
            compareData: null, 
            markups, 
            null, 
            null,
            CreatedByHelper.NONE);
    }

    /// <summary>
    /// Example: ("", "x") gives "x", and ("a", "b") gives "a\nb".
    /// </summary>
    private string AddNextLine(string orig, string next)
    {
        if (string.IsNullOrEmpty(orig))
        {
            return next;
        }
        return orig + "\n" + next;
    }

    /// <summary>
    /// Records only where a new issue came from. It is written to the creation log and the
    /// statistics, and changes nothing else.
    /// </summary>
    public enum CreatedByHelper
    {
        NONE,
        RECENT,
        COPY
    }
    /// <summary>
    /// Builds a new issue from the template and the current context, adds it through the API with a
    /// markup comment, and inserts it locally. It returns the new component, or null when no camera
    /// is available, in which case nothing is created. The position sources are tried in the
    /// priority order described below.
    /// </summary>
    public MarkerComponent UserFinishedMarkerCreation(NN<IssueTemplateData> templateDataNN, 
        aux.SnapshotAndPreview issueScreenshot, 
        Vector3? issuePos = null, 
        vim.SMarker smarker = null, 
        issue.TextureInfo? textureBackground = null, 
        SheetMarkerData? sheetData = null,
        SheetCompare.AllData? compareData = null,
        List<vim.Marker.Markup> markups = null,
        vim.Marker.CameraTransform sceneCameraTransform = null, 
        List<vim.Marker.Selection> selections = null,
        CreatedByHelper createdByHelper = CreatedByHelper.NONE)
    {
        Camera cam = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d : CameraOptimizer.Instance.GetCamera();
        if (cam == null)
        {
            return null;
        }
        vim.Marker.Bind3d binding = null;

        var templateData = templateDataNN.nn;

        // The default title appears only in this log line. The issue's Title is set from
        // templateData.title as given, even when that is null.
        string fullLog = $"Creating issue {templateData.title ?? issue.TextureGaleryAndCreator.ImageNameController.DefaultMarkerTitle}";

        if (logging)
        {
            var markupsCount = markups?.Count?? 0;
            fullLog = AddNextLine(fullLog, $"external data: {smarker != null} sheetData: {sheetData.HasValue}  markups: {markupsCount} ");
        }
        vim.Marker.CameraTransform camTrans = null;
        // Where the position comes from, in order of priority: sheet data, then the external CAD
        // marker, then the live scene camera. With none of these, the issue is created without any
        // 3D camera.
        var isOnSheet = sheetData.HasValue;
        if (isOnSheet)
        {
            var sheetDataSafe = sheetData.Value;
            // Issues on a sheet take the bind from the sheet's scene bind. The selection and
            // camera fallbacks further down run only if this gives null.
            binding = GetBindFromSheet(false, sheetDataSafe.sheetDoc);
            if (sheetDataSafe.mappingData.HasValue)
            {
                var mappingData = sheetDataSafe.mappingData.Value;
                fullLog = AddNextLine(fullLog, "Issue createdOnTheSheet and mapsOn3D");
                camTrans = GetSheet3dPos(cam, mappingData.position3d, mappingData.forward3d);
            }
            else
            {
                fullLog = AddNextLine(fullLog, "Issue doesn't have any 3d position");
            }
        }
        else
        if (smarker != null)
        {
            if (smarker.camera != null)
            {
                fullLog = AddNextLine(fullLog, "Issue has external CAD camera 3d position");

                // The external camera is rebuilt from the CAD marker's own data and version.
                camTrans = new vim.Marker.CameraTransform(true, null, smarker.version, smarker.camera);
            }
            else
            {
                fullLog = AddNextLine(fullLog, "Issue external marker doesn't have camera");
            }
        }
        else
        if(SceneBuilder.Instance != null)
        {
            if (sceneCameraTransform == null)
            {
                UnityEngine.Debug.LogError("CameraTransform should be provided");
                // Falls back to reading the current camera here. Callers are expected to pass one
                // in.
                sceneCameraTransform = GetCameraTransformForIssue();
            }

            if (sceneCameraTransform != null)
            {
                fullLog = AddNextLine(fullLog, "Issue camera 3d position from current viewer scene");
                camTrans = sceneCameraTransform;

                // SetTarget is called on the passed object itself, so the caller's CameraTransform
                // instance is changed too.
                if (issuePos.HasValue)
                {
                    camTrans.SetTarget(issuePos.Value.ToMrkrV3());
                }
            }
            else
            {
                UnityEngine.Debug.LogError("CameraTransform should be provided");
            }
        }
        else
        {
            fullLog = AddNextLine(fullLog, "Issue doesn't have any 3d position");
        }

        vim.Marker.Snapshot markerSrcreenshot = null;
        // A supplied background texture is encoded and stored as the issue snapshot
        // "snapshot.jpg", with its type passed as an int.
        if (textureBackground.HasValue)
        {
            var newScreenshot = textureBackground.Value.texture; 
            var snapshotAndPreview = new aux.SnapshotAndPreview(newScreenshot.texture, false, true);

            // Integer division, so 1500 bytes is logged as 1 KB.
            UnityEngine.Debug.LogWarning("bytes screenshot: " + snapshotAndPreview.Snapshot.Length / 1024 + " KB");

            var snapshotStream = new System.IO.MemoryStream(snapshotAndPreview.Snapshot);
            var previewStream = new System.IO.MemoryStream(snapshotAndPreview.Preview);

            markerSrcreenshot = new vim.Marker.Snapshot("snapshot.jpg", snapshotStream, previewStream, (int)textureBackground.Value.etype);
        }

        // sheet pass
        SceneSheet sheet3d = SceneSheet.Instance;
        // Uses the same priority as the camera. When an external marker has no sheet, the 3D scene
        // sheet is not tried, and the pass stays null.
        vim.Marker.Sheet sheetPass = null;
        if (isOnSheet)
        {
            fullLog = AddNextLine(fullLog, "sheetPass from viewer existing Sheet");
            sheetPass = GetSheetPassFor2DMarker(sheetData.Value);
        }
        else if (smarker != null)
        {
            if (smarker.sheet != null)
            {
                fullLog = AddNextLine(fullLog, "sheetPass from external CAD sheet");
                sheetPass = new vim.Marker.Sheet(true, null, smarker.version, smarker.sheet);
            }
        }
        else
        if (sheet3d.IsVisible())
        {
            fullLog = AddNextLine(fullLog, "sheetPass from sheet in scene");
            sheetPass = GetSheetPassForSheetPalcedIn3D(sheet3d);
        }

        // The signed-in user's email is the reporter of locally made issues and is always added as
        // a watcher.
        var email = aux.Singleton<services.AccountController>.Instance.UserEmail;

        vim.Marker markerData;
        int highlightedCount;
        // External markers keep their own GUID and reporter. The highlight count for statistics
        // comes from the marker's selections.
        if (smarker != null)
        {
            var sels = smarker.getSelections();
            highlightedCount = sels != null ? sels.Count : 0;
            if (binding == null)
            {
                binding = GetBindFromSelections(false, sels);
            }
            if (binding == null)
            {
                binding = GetBindFromVimIssueCamera(false, camTrans);
            }
            // Section cuts are taken from the external marker's data, not from the current scene
            // clipping.
            var cuts = smarker.getSectioncuts(true, null, smarker.version);
            markerData = new vim.Marker(smarker.GUID, smarker.reporter, binding, camTrans, markerSrcreenshot, sels, cuts, sheetPass, null, markups)
            {
                Title = templateData.title
            };

        }
        else
        {
            // Issues created on a sheet never store the 3D section cuts.
            List<vim.Marker.Plane> cut = isOnSheet ? new List<vim.Marker.Plane>() : GetCurrentCut();
            highlightedCount = selections != null ? selections.Count : 0;
            if (binding == null)
            {
                binding = GetBindFromSelections(false, selections);
            }
            if (binding == null)
            {
                binding = GetBindFromVimIssueCamera(false, camTrans);
            }
            // Local issues get a new identity from the constructor, with the current user as
            // reporter.
            markerData = new vim.Marker(email, binding, camTrans, markerSrcreenshot, selections, cut, sheetPass, null, markups)
            {
                Title = templateData.title
            };
            // Phase comes from the sheet's viewport when on a sheet. Otherwise visibility, colours
            // and phase are recorded from the live scene, if one exists.
            if (sheetData.HasValue)
            {
                SetMarkerPhaseFromSheetData(markerData, sheetData.Value);
            }
            else if (Scene.vimRoot != null)
            {
                markerData.SetVisSelect((int)Scene.vimRoot.SceneVisibility, Scene.vimRoot.GetStates(), Scene.vimRoot.DisciplineFilter);
                markerData.SetColorSelect(Scene.vimRoot.GetColors());
                markerData.SetPhaseSelect((int)Scene.vimRoot.ScenePhaseState, SceneBuilder.Instance.PhaseName(Scene.vimRoot.ActivePhaseId), (int)Scene.vimRoot.PhaseFilter);
            }
        }

        // Compare data is applied to both external and local issues.
        if(compareData != null)
        {
            markerData.compare_sheet = CreateVimCompareSheet(compareData.Value);
        }

        // Pin data is required for sheet issues. Without it the issue is still created, but only
        // an error is logged.
        if (templateData.pinData != null)
        {
            templateData.pinData.ApplyTo(markerData, isOnSheet);
        }
        else
        if (isOnSheet)
        {
            UnityEngine.Debug.LogError("not supported");
        }

        // Each template field overrides the constructor default only when it is set.
        if (templateData.Assignee != null)
        {
            markerData.Assigned = templateData.Assignee;
        }

        if (templateData.Reporter != null)
        {
            markerData.Reporter = templateData.Reporter;
        }

        if (templateData.Priority != null)
        {
            markerData.Priority = templateData.Priority.Value;
        }

        if (templateData.Deadline != null)
        {
            markerData.Deadline = templateData.Deadline.Value;
        }

        if (templateData.IsPublic != null)
        {
            // IsPublic true maps to Visible and false to Private. Left unset, the default
            // visibility stays.
            markerData.Visibility = templateData.IsPublic.Value ?  vim.Marker.VisibilityEnum.Visible : vim.Marker.VisibilityEnum.Private;
        }

        if (templateData.Tags != null)
        {
            // The tags are copied, so later edits to the template list do not affect the issue.
            markerData.Tags = new List<string>(templateData.Tags);
        }

        // The creator is always a watcher, and so is the assignee if there is one. Duplicates
        // merge because a set is used.
        var watchers = new HashSet<string>();
        watchers.Add(email);
        if (templateData.Assignee != null)
        {
            watchers.Add(templateData.Assignee);
        }
        if (templateData.Watchers != null)
        {
            templateData.Watchers.ForEach(w => watchers.Add(w));
        }
        // Converted from a HashSet, so the order of watchers is not defined.
        markerData.Watchers = watchers.ToList();

        // An issue counts as a stamp when its stamp abbreviation is not empty, which pin data can
        // set above.
        bool isStamp = !string.IsNullOrEmpty(markerData.StampAbbr);

        fullLog = AddNextLine(fullLog, "createdByHelper: " + createdByHelper);
        fullLog = AddNextLine(fullLog, "IsStamp: " + isStamp);

        DebugLog(fullLog);

        // CreatedOn2D and SheetIn3D are exclusive and both false without a sheet pass. Example: an
        // issue on a 2D sheet gives CreatedOn2D "true" and SheetIn3D "false".
        var statContext = new Dictionary<string, string>()
        {

            ["CreatedFromCAD"] = (smarker != null) ? "true" : "false",
            ["CreatedOn2D"] = (sheetPass != null) && (sheetPass.Is3d == false) ? "true" : "false",
            ["Has3DCamera"] = (camTrans != null) ? "true" : "false",
            ["HasTexture"] = (markerSrcreenshot != null) ? "true" : "false",
            ["Markups"] = (markups != null) ? markups.Count.ToString() : "0",
            ["SheetIn3D"] = (sheetPass != null) && (sheetPass.Is3d == true) ? "true" : "false",
            ["highlighted"] = highlightedCount.ToString(),
            ["IsStamp"] = isStamp? "true" : "false",
            ["CreatedFromCopy"]     = createdByHelper == CreatedByHelper.COPY? "true" : "false",
            ["CreatedFromRecent"]   = createdByHelper == CreatedByHelper.RECENT? "true" : "false",

        };

        Statistics.AddStat(vim.StatActionType.MarkerCreate, statContext);

        // The component is created before the API call so it can be added to the local list right
        // after. The order below is: API add, then local list, then sheet cache and listeners,
        // then the camera view.
        var component = CreateMarkerByData(markerData);

        // Background name and type for the markup comment come from the issue's snapshot. They are
        // null and 0 when there is none.
        var snap        = MarkersHelper.GetSnapshot(markerData);
        var back_name   = snap?.Filename;
        var back_type   = snap?.sub_markups_type ?? 0;

        var markupsComment = CreateMarkupComment(issueScreenshot, markups, back_name, back_type);
        // The issue and its first markup comment are sent in one Add call.
        vim.Marker.api.Add(markerData, markupsComment, vim.SMarkerOperation.Src.User);

        markers.Add(component);
        DisableScreenshot.Call();

        var clist = new List<MarkerComponent>();
        clist.Add(component);
        this.AddMarkersInternal(clist);

        // Listeners hear about the user-made issue after it is in the list and in the sheet cache.
        OnMarkerCreatedByUser?.Invoke(component);
        // Applies the view of the GUI-selected issue, which listeners may have just changed.
        SetCurrentMarkerView(Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);

        return component;
    }
    /// <summary>
    /// Maps a stored sheet revision back to live objects. The result is null when the revision is
    /// null, the sheet document is unknown, or the project revision uuid is not found.
    /// </summary>
    public static SheetRevision TryGetRevisionByVimData(vim.SMarker.SheetRevision revision)
    {
        SheetRevision sheetRev = null;
        if (revision != null)
        {
            var sheetUUID = revision.uuid;
            var sheetNN = GeneralHelper.CreateNN(SheetsHelper.GetSheetDocByUUID(sheetUUID));
            if (sheetNN.HasValue)
            {
                var sheetDoc = sheetNN.Value;
                // Returns null unless the sheet document and its project revision are both found.
                // A ZENROVEX revision is attached only when a ZENROVEX with the same provider is registered.
                var projRevNN = GeneralHelper.CreateNN(sheetDoc.nn.Revisions().Find(pr => pr?.uuid == revision.project_revision_uuid));
                if (projRevNN.HasValue)
                {
                    var projRev = projRevNN.Value;
                    ISheetZenrovexRevision zenrovexRevision = null;
                    if (revision.zenrovex_link != null)
                    {
                        // The ZENROVEX is matched by provider name. The first match wins, and with
                        // no match the revision is built without a ZENROVEX part.
                        var index = ZenrovexHelper.CDEs.FindIndex(zenrovex => zenrovex.nn.Provider() == revision.zenrovex_link.Provider);
                        if (index >= 0)
                        {
                            zenrovexRevision = new SheetZenrovexRevizion(ZenrovexHelper.CDEs[index].nn.TryCreateFile(new vim.Marker.ZENROVEXLink(revision.zenrovex_link)));
                        }
                    }
                    sheetRev = new SheetRevision(sheetDoc, projRev, zenrovexRevision);
                }
            }
        }
        return sheetRev;
    }

    /// <summary>
    /// Without a phase in the viewport, the issue's phase is reset to Normal state with no name and
    /// no filter.
    /// </summary>
    private void SetMarkerPhaseFromSheetData(vim.Marker markerData, SheetMarkerData sheetData)
    {
        if (GetPhaseFromSheetMarkerData(sheetData, out var state, out var phase, out var filter))
        {
            markerData.SetPhaseSelect((int)state, phase, (int)filter);
        }
        else
        {
            markerData.SetPhaseSelect((int)ScenePhaseStateEnum.Normal, null, (int)PhaseFilterEnum.None);
        }
    }

    /// <summary>
    /// Only mapped sheet data carries a viewport. Unmapped data passes null, which gives no phase.
    /// </summary>
    private bool GetPhaseFromSheetMarkerData(SheetMarkerData sheetData, out ScenePhaseStateEnum state, out string phaseName, out PhaseFilterEnum filter)
    {
        vim.SViewPort port = null;
        var portId = sheetData.mappingData;
        if (portId.HasValue)
        {
            port = portId.Value.port;
        }
        return GetPhaseFromViewport(port, out state, out phaseName, out filter);
    }

    /// <summary>
    /// Applies a viewport's phase to the live scene, or resets the scene's phases when it has none.
    /// Does nothing without a scene.
    /// </summary>
    public void SetViewPhaseFromViewport(vim.SViewPort port)
    {
        if(SceneBuilder.Instance == null)
        {
            return;
        }

        if (GetPhaseFromViewport(port, out var state, out var phase, out var filter))
        {
            // The phase name is turned into the scene's index through PhaseIndex.
            Scene.vimRoot.ActivePhaseId = SceneBuilder.Instance.PhaseIndex(phase);
            Scene.vimRoot.PhaseFilter = filter;
            Scene.vimRoot.ScenePhaseState = state;
        }
        else
        {
            ResetPhases();
        }
    }

    /// <summary>
    /// Example: a viewport with an empty phase name returns false, even though filter was already
    /// read from it, and callers ignore the outputs on false. A null port returns false with all
    /// defaults.
    /// </summary>
    private bool GetPhaseFromViewport(vim.SViewPort port, out ScenePhaseStateEnum state, out string phaseName, out PhaseFilterEnum filter)
    {
        state = ScenePhaseStateEnum.Normal;
        phaseName = null;
        filter = PhaseFilterEnum.None;
        bool hasPhase = false;
        bool sheet3d = false;
        if (port != null)
        {
            phaseName = port.ActivePhaseName;
            hasPhase = !string.IsNullOrEmpty(phaseName);
            // Filter values that do not map to the enum default to Complete.
            filter = aux.EnumUtil.FromInt<PhaseFilterEnum>(port.ActivePhaseFilter, PhaseFilterEnum.Complete);
            sheet3d = true;
        }
        // A phase is only reported for a viewport whose active phase name is not empty. Otherwise
        // callers reset the phases to their defaults.
        return sheet3d && hasPhase;
    }

    /// <summary>
    /// Clash issues never get a sheet bind. Otherwise the bind needs a parsed sheet and uses its
    /// scene bind id.
    /// </summary>
    private vim.Marker.Bind3d GetBindFromSheet(bool hasClash, ralveto.Project.Sheet doc)
    {
        if(hasClash)
        {
            return null;
        }

        if(doc != null && doc.sheet != null)
        {
            var sceneId = doc.sheet.sceneBind;
            DebugLog("bind found by sheet: " + sceneId);
            return SceneBinding.CreateBind(sceneId);
        }
        return null;
    }

    /// <summary>
    /// Returns null for clash issues, for null or empty selections, and when no scene is built.
    /// </summary>
    private vim.Marker.Bind3d GetBindFromSelections(bool hasClash, List<vim.Marker.Selection> selections)
    {
        if(hasClash)
        {
            return null;
        }

        if(selections != null && selections.Count > 0)
        {
            // Measures the time for the 1000 ms limit below. The time limit is checked after each
            // relative, so one large selection can be cut off partway.
            Stopwatch sw = new Stopwatch();
            if (SceneBuilder.Instance != null)
            {
                sw.Start();
                int msLimit = 1000;
                DebugLog($"Starting bind search in {selections.Count} selected objects");
                var scores = new Dictionary<ulong, int>();
                bool breakByTime = false;
                // Only the first ten selections are scored, and scoring stops once 1000 ms have
                // passed. Each relative's unique scene id gets one vote, and the id with the most
                // votes becomes the bind. Example: if three relatives map to id 7 and one maps to
                // id 9, the bind is 7.
                int c = Mathf.Min(10, selections.Count);
                for(int i=0; i< c; i ++)
                {
                    var sel = selections[i];
                    foreach(var r in SceneBuilder.Instance.GetObjRelatives(sel))
                    {
                        var sceneId = SceneBuilder.Instance.Obj_GetUniqueSceneId(r);
                        if (scores.ContainsKey(sceneId))
                        {
                            scores[sceneId] = scores[sceneId] + 1;
                        }
                        else
                        {
                            scores[sceneId] = 1;
                        }
                        if (sw.ElapsedMilliseconds > msLimit)
                        {
                            DebugLog($"processed {i} selected objects in {sw.ElapsedMilliseconds} ms, finishing by time limit");
                            breakByTime = true;
                            break;
                        }
                    }
                    if (breakByTime)
                    {
                        break;
                    }
                }
                // maxScore starts at -1, so the first entry always wins when a score is tied or
                // when every score is 1. Iteration order of a Dictionary is not defined, so ties
                // are broken arbitrarily. If no relatives are found, bestBind stays 0 and a bind
                // is still created for 0.
                int maxScore = -1;
                ulong bestBind = 0;
                foreach(var p in scores)
                {
                    if(p.Value > maxScore)
                    {
                        maxScore = p.Value;
                        bestBind = p.Key;
                    }
                }
                DebugLog($"bind found by selected objects: {bestBind}, {sw.ElapsedMilliseconds} ms");
                sw.Stop();
                return SceneBinding.CreateBind(bestBind);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for clash issues, when no scene is loaded, or when no camera is given.
    /// SceneBinding may also find no bind and return null.
    /// </summary>
    private vim.Marker.Bind3d GetBindFromVimIssueCamera(bool hasClash, vim.Marker.CameraTransform cameraTransform)
    {
        if(hasClash)
        {
            return null;
        }

        if (SceneLoader.IsLoaded)
        {
            if (cameraTransform != null)
            {
                // The camera target is used as the bind point when it exists, and the camera
                // position otherwise.
                var sceneBinding = new SceneBinding(cameraTransform.IsExistTarget ? cameraTransform.Target.ToV3() : cameraTransform.Position.ToV3(), cameraTransform.Position.ToV3(), cameraTransform.Forward.ToV3());
                var bind = sceneBinding.GetBind();
                if (bind != null)
                {
                    DebugLog("bind found by camera: " + bind.SceneId);
                }
                return bind;
            }
        }

        return null;
    }
    /// <summary>
    /// Describes a sheet placed in the 3D scene. View centre, zoom and marker position are zero,
    /// the port and container position come from SceneSheet, and the aspect is width over height.
    /// Example: an 841 by 594 sheet gives about 1.416.
    /// </summary>
    private vim.Marker.Sheet GetSheetPassForSheetPalcedIn3D(SceneSheet sheet3d)
    {
        bool is3d = true;
        var sheet = sheet3d.currentSSheet;
        var sheetSize = SheetsHelper.GetSheetSize(sheet);

        return new vim.Marker.Sheet(sheet.name, sheet.number, sheet.id, sheet.guid, UnityEngine.Vector2.zero.ToMrkrV2(), 0, UnityEngine.Vector2.zero.ToMrkrV2(), sheet3d.sheetPort.Id, sheet3d.GetSheetContainer().position.ToMrkrV3(), is3d, sheetSize.x / sheetSize.y, ((ralveto.Project.Document)sheet3d.currentSheetDoc).UUID);
    }

    /// <summary>
    /// Describes a 2D sheet issue, with view centre, zoom and marker position from the sheet view.
    /// It is always stored as not 3D, with an empty port id when there is no mapping.
    /// </summary>
    private vim.Marker.Sheet GetSheetPassFor2DMarker(SheetMarkerData sheetData)
    {
        var sheetDoc = sheetData.sheetDoc;
        var sheet = sheetDoc.sheet;

        // An empty port id means the sheet issue has no 3D mapping.
        var portId = sheetData.mappingData.HasValue ? sheetData.mappingData.Value.portId : "";
        bool is3d = false;

        if(sheet != null)
        {
            DebugLog("has SSheet");
            // Stays 0 when the sheet has no outline to measure.
            float sheetAspect = 0;
            if (sheet.outline != null)
            {
                var sheetSize = SheetsHelper.GetSheetSize(sheet);
                sheetAspect = sheetSize.x / sheetSize.y;
            }

            return CreateVimMarkerSheet(
                sheet.name,
                sheet.number,
                sheet.id,
                sheet.guid,
                sheetData.viewCenter,
                sheetData.viewZoom,
                sheetData.markerPosSheet,
                portId,
                UnityEngine.Vector3.zero,
                is3d,
                sheetAspect,
                ((ralveto.Project.Document)sheetDoc).UUID,
                sheetData.sheetRevision);
        }

        DebugLog("no SSheet");

        // Used for documents that have no parsed sheet. Number, id and guid are placeholders, and
        // the aspect ratio is 1.
        return CreateVimMarkerSheet(
            aux.ProjectHelper.Name(sheetDoc),
            "TODO number",
            0,//id
            null,//guid
            sheetData.viewCenter,
            sheetData.viewZoom,
            sheetData.markerPosSheet,
            portId,
            UnityEngine.Vector3.zero,
            is3d,
            1,//aspect
            ((ralveto.Project.Document)sheetDoc).UUID,
            sheetData.sheetRevision);
    }

    /// <summary>
    /// A single point that chooses between the two vim.Marker.Sheet constructors, so both
    /// sheet-pass builders store the same fields in the same order.
    /// </summary>
    private vim.Marker.Sheet CreateVimMarkerSheet(
        string name,
        string number,
        int id,
        string guid,
        UnityEngine.Vector2 viewCenter,
        float viewScale,
        UnityEngine.Vector2 viewMarker,
        string portId,
        UnityEngine.Vector3 position3d,
        bool is3d,
        float aspect,
        string UUID,
        vim.SMarker.SheetRevision revision
        )
    {
        // When a revision is given, the sheet is linked by revision. Otherwise it is linked by the
        // document UUID.
        if(revision != null)
        {
            return new vim.Marker.Sheet(name,
            number,
            id,
            guid,
            viewCenter.ToMrkrV2(),
            viewScale,
            viewMarker.ToMrkrV2(),
            portId,
            position3d.ToMrkrV3(),
            is3d,
            aspect,
            revision);
        }

        return new vim.Marker.Sheet(name,
            number,
            id,
            guid,
            viewCenter.ToMrkrV2(),
            viewScale,
            viewMarker.ToMrkrV2(),
            portId,
            position3d.ToMrkrV3(),
            is3d,
            aspect,
            UUID);
    }

    /// <summary>
    /// Builds a sheet camera looking along forward3d. The check is whether the view direction is
    /// near horizontal: |dot(forward, up)| below 0.7 means the angle from vertical is more than
    /// about 45 degrees. In that case up is rebuilt perpendicular to forward and flipped to point
    /// upward. The camera always looks along forward. Otherwise the world up axis is used.
    /// </summary>
    private vim.Marker.CameraTransform GetSheet3dPos(UnityEngine.Camera cam, Vector3 position3d, Vector3 forward3d)
    {
        Vector3 up = Vector3.up;

        Vector3 forward = forward3d.normalized;
        float horizont = 0.7f;
        if (Mathf.Abs(Vector3.Dot(forward, Vector3.up)) < horizont)
        {
            // Example: forward (1,0,0) gives cross((1,0,0),(0,1,0)) = (0,0,1), then
            // cross((0,0,1),(1,0,0)) = (0,1,0), so up is world up. Forward straight down has |dot|
            // = 1 and skips this block.
            up = Vector3.Cross(Vector3.Cross(forward, Vector3.up), forward);
            if (up.y < 0)
            {
                up *= -1;
            }
            up.Normalize();
        }

        // Only the field of view is taken from the live camera. Position and orientation come from
        // the sheet mapping.
        var trans = new vim.Marker.CameraTransform(position3d.ToMrkrV3(), forward.ToMrkrV3(), up.ToMrkrV3(), cam.fieldOfView);

        return trans;
    }

    /// <summary>
    /// Converts highlighted scene objects into issue selections through SceneBuilder.Instance.
    /// Objects that give no selection are skipped.
    /// </summary>
    public List<vim.Marker.Selection> GetHighlghtedObjects()
    {
        var highlightedObjects = ObjectHighlighter.Instance.CurrentHighlightedObjects;

        // The set removes duplicate selections when several highlighted objects map to the same
        // one. The method returns null, not an empty list, when nothing is selected.
        HashSet<vim.Marker.Selection> selections = new HashSet<vim.Marker.Selection>();
        List<vim.Marker.Selection> result = null;

        if (highlightedObjects.Count > 0)
        {
            foreach (var o in highlightedObjects)
            {
                var selection = SceneBuilder.Instance.Obj_GetSelection(o.Key);
                if (selection != null)
                {
                    selections.Add(selection);
                }
            }
        }

        if (selections.Any())
        {
            result = selections.ToList();
        }
        return result;
    }

    /// <summary>
    /// Estimates how far the camera is from geometry. It tries a straight ray first, then 8 rays on
    /// a 20 degree cone, then 16 rays on a 45 degree cone. The first hit wins. If nothing is hit,
    /// it returns false with distance 0.
    /// </summary>
    private bool GetViewDistance(out float distance)
    {
        // The output is set first, so every early return leaves 0.
        distance = 0.0f;

        Camera cam = aux.UnityHelpers.Camera3d;
        if (cam == null)
        {
            return false;
        }

        RaycastHit hit;
        // A forward hit wins and the cone passes are skipped.
        if (aux.UnityHelpers.Raycast(new UnityEngine.Ray(cam.transform.position, cam.transform.forward), out hit))
        {
            DebugLog("hit forward: " + hit.distance);
            distance = hit.distance;
            return true;
        }

        if (RaysInCone(8, 20.0f, out distance))
        {
            return true;
        }

        if (RaysInCone(16, 45.0f, out distance))
        {
            return true;
        }

        return false;
    }

    private bool RaysInCone(int raysCount, float angleDeg, out float distance)
    {
        distance = 0.0f;

        var cam = aux.UnityHelpers.Camera3d;
        if (cam == null)
        {
            return false;
        }

        // A ray is tilted by angleDeg about the camera's right axis, then turned about forward in
        // steps of 360/raysCount. Example: with 8 rays, the steps are 45 degrees apart.
        var currentRotation = Quaternion.AngleAxis(-angleDeg, cam.transform.right);
        var camTran = cam.transform;
        Vector3 forward = camTran.forward;
        Vector3 pos = camTran.position;

        DebugLog(raysCount.ToString() + " RaysInCone around " + forward.ToString());

        // Example: 8 rays at 20 degrees give turn angles 0, 45, 90 and so on to 315. Each ray is
        // forward tilted by 20 degrees about the right axis, then turned by that angle about
        // forward.
        for (int i = 0; i < raysCount; i++)
        {
            var rotAngle = i * 360.0f / raysCount;

            Vector3 dir = currentRotation * forward;
            dir = Quaternion.AngleAxis(rotAngle, forward) * dir;

            RaycastHit hit;
            if (aux.UnityHelpers.Raycast(new UnityEngine.Ray(pos, dir), out hit))
            {
                DebugLog("hit: " + hit.distance);
                distance = hit.distance;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Because logging returns true, every call writes a warning.
    /// </summary>
    private void DebugLog(string str)
    {
        if (logging)
        {
            UnityEngine.Debug.LogWarning(str);
        }
    }

    /// <summary>
    /// Reads the scene's active clipping as issue planes. The result is empty without a scene, with
    /// clipping off, or when the clipping is not section clipping. A clipping cube gives its box
    /// planes, and anything else gives the single clipping plane.
    /// </summary>
    private List<vim.Marker.Plane> GetCurrentCut()
    {
        List<vim.Marker.Plane> cut = new List<vim.Marker.Plane>();
        if (SceneBuilder.Instance != null && SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping)
        {
            if (SceneBuilder.Instance.IsClippingCube)
            {
                cut.AddRange(SceneBuilder.Instance.clippingBoxPlanes.ConvertAll(p => MarkersHelper.toMinusMarkerPlane(p)));
            }
            else
            {
                cut.Add(MarkersHelper.toMinusMarkerPlane(SceneBuilder.Instance.ClippingPlane));
            }
        }
        return cut;
    }

    /// <summary>
    /// Shortcut to the mode toggle singleton, used where the current issue mode decides behaviour.
    /// </summary>
    private ToggleIssueModes issueModes { get { return ToggleIssueModes.Instance; } }

    /// <summary>
    /// Raises the event, then compares the GUI selection with what it was before, because the
    /// listeners may change the selected issue or clash.
    /// </summary>
    public void MarkerClashGroupIconClickedInGUI(MarkerComponent component, bool openClashMode)
    {
        var elem = GUIMarkersList.Instance.selectedIssueElem;
        var clash = GUIMarkersList.Instance.selectedClash;

        OnMarkerClashGroupIconClickedInGUI?.Invoke(component, openClashMode);

        // Compares the selection before and after the listeners run, to see whether the click
        // changed the chosen issue or clash. Only a change of issue moves the camera. A clash
        // change alone keeps the current view.
        bool markerDiffers = elem != GUIMarkersList.Instance.selectedIssueElem;
        bool clashGroupDiffers = clash != GUIMarkersList.Instance.selectedClash;
        bool somethingDifferes = markerDiffers || clashGroupDiffers;


        if (somethingDifferes)
        {
            // Clash mode requested while markup mode is on opens the issue in 3D. This happens
            // only when the project has a scene.
            if (openClashMode && issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                if (LoadedProject.ProjectHasScene())
                {
                    OpenIn3D(component, GUIMarkersList.Instance.selectedClashId);
                }
            }
            Reposition reposition = markerDiffers ? Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR : Reposition.DONT;

            SetCurrentMarkerView(reposition);
        }
    }

    /// <summary>
    /// Sends the selection to the external viewer with no clash, before raising the GUI event.
    /// </summary>
    public void MarkerDoubleClickedInGUI(MarkerComponent component)
    {
        SendMarkerSelectionOutside(component.selectedData, null, true);

        OnMarkerDoubleClickedInGUI?.Invoke(component);
    }

    /// <summary>
    /// The handler reads the 3D camera when it runs. After a flight, the camera sent out is
    /// therefore the end pose.
    /// </summary>
    public void ClashDoubleClickedInGUI(MarkerComponent component, ClashId ClashId)
    {
        Action handler = ()=> {
            var cam = aux.UnityHelpers.Camera3d;
            var camTran = aux.UnityHelpers.CameraTransform;
            var v = new vim.Marker.CameraTransform(camTran.position.ToMrkrV3(), camTran.forward.ToMrkrV3(), camTran.up.ToMrkrV3(), cam.fieldOfView);
            SendMarkerSelectionOutside(component.selectedData, ClashId, true, v); 
        };

        bool isRun = false;
        
        if (SceneLoader.IsLoaded)
        {
            var cam = aux.UnityHelpers.Camera3d;
            var clashData = MarkersHelper.GetClashItem(component.data, ClashId);
            if (clashData != null)
            {
                // Flies to a point 9 units back from the clash centre along the current view line.
                // The selection is sent out only when the flight ends. If no flight starts, it is
                // sent right away.
                float distance = 9.0f;
                Vector3 center = clashData.Center.ToV3();
                Vector3 currentPos = aux.UnityHelpers.Camera3d.transform.position;
                // With the camera exactly at the clash centre there is no direction to fly along,
                // so no flight starts and the handler runs at once.
                if (center != currentPos)
                {
                    Vector3 forward = (center - currentPos).normalized;
                    Vector3 up = AdvancedCamera.CalculateUp(forward);
                    Vector3 endPos = center - forward * distance;

                    // Passed in the position where other FlyCamera calls pass their immediately
                    // flag. It is true unless the issue tracker is visible in 3D mode.
                    bool clashAnimOverRender = (!IssueTrackerScreen.Instance.Visible) || !(issueModes.current == ToggleIssueModes.Mode.Mode3D);
                    isRun = true;
                    AdvancedCamera.Instance.FlyCamera(endPos, forward, up, clashAnimOverRender, handler);
                }
            }
        }

        if(!isRun)
        {
            handler();
        }
    }

    /// <summary>
    /// Forwards the issue view to the external viewer master when one exists. Otherwise nothing is
    /// sent. A null marker returns at once.
    /// </summary>
    public void SendMarkerSelectionOutside(vim.Marker marker, ClashId clashId, bool markerDoubleClick, vim.Marker.CameraTransform camera = null)
    {
        if(marker == null)
        {
            return;
        }

        // -1 means no clash. Otherwise the clash index is sent.
        int UUID4 = -1;

        if(clashId != null)
        {
            UUID4 = clashId.index;
        }
        
        if (DorviLin.ViewerMaster.instance != null)
        {
            // The clash toolbar's current flags are sent with the request.
            var flags = aux.Singleton<ClashToolbar>.Instance.GetFlags();
            DorviLin.ViewerMaster.instance.OpMarkerView(marker, markerDoubleClick, flags, UUID4, camera, OnMarkerViewFinish);
        }
    }

    void OnMarkerViewFinish(int result)
    {
        // -101 is the result for a refused view while a perspective view is open.
        if (result == -101)
        {
            aux.Trace.Warning("This operation is not allowed when Perspective View is shown in Revit.You must close or minimize current view.");
            return;
        }

        // A result of 0 records a statistic, and every other result besides -101 is ignored.
        if (result == 0)
        {
            Statistics.AddStat(vim.StatActionType.RevitCommandLine, null);
        }
    }

    public void OnIssueCommentClicked()
    {
    }

    /// <summary>
    /// Scene clicks do nothing while markers are disabled.
    /// </summary>
    public void HandleMarkerMouseDown(SceneIssueBase gObj)
    {
        if (!IsMarkersEnabled())
        {
            return;
        }

        MarkerComponent mrk = gObj.mcomp;
        if (mrk != null)
        {
            // Clicking a clash bubble outside the map screen keeps the camera where it is.
            bool leftClash = gObj.IsClash() && aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState != application.logic.ScreensEnum.MAP_SCREEN;
            var reposition = leftClash ? Reposition.DONT : Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR;
            HandleMarkerMouseDown(mrk, reposition);
        }
    }

    /// <summary>
    /// Finds the first component whose selected data has the given Id, and opens it as if clicked.
    /// Returns false when markers are disabled or no issue matches.
    /// </summary>
    public bool SimulateMarkerClick(int issueId)
    {
        if (!IsMarkersEnabled())
        {
            return false;
        }

        var mrk = this.markers.Find(m => m.selectedData.Id == issueId);
        if (mrk != null)
        {
            OpenIssue(mrk, Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The event is raised before the view is applied, so listeners can update the GUI selection
    /// that SetCurrentMarkerView reads.
    /// </summary>
    public void MarkerClicked(IssueClick clickData, bool canOpenMarkup = true, Reposition reposition = Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR)
    {
        OnMarkerClicked?.Invoke(clickData);
        if (canOpenMarkup)
        {
            // The default reposition is turned into DONT for clash clicks, so selecting a clash
            // does not move the camera.
            if(reposition == Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR && clickData.clashId != null)
            {
                reposition = Reposition.DONT;
            }
            SetCurrentMarkerView(reposition);
        }
    }

    /// <summary>
    /// Map-screen clicks record a statistic. The mode is chosen before OpenIssue so the view below
    /// sees it.
    /// </summary>
    void HandleMarkerMouseDown(MarkerComponent marker, Reposition reposition)
    {
        if (aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.MAP_SCREEN)
        {
            Statistics.AddStat(vim.StatActionType.ViewTypeDoubleClickIssue, null);
        }

        var mode = ToggleIssueModes.Mode.ModeMarkup;
        // When the VR GUI is visible with the issue tracker, 3D mode is forced instead of markup
        // mode.
        bool needForce3D = IssueTrackerScreen.Instance.Visible && ui.VRGUI.IsGUIVisible();
        if (needForce3D)
        {
            mode                = ToggleIssueModes.Mode.Mode3D;
        }
        ToggleIssueModes.Instance.ToggleOn(mode);

        OpenIssue(marker, reposition);
    }

    /// <summary>
    /// Open the selected issue in markup mode.  If the issue is on a sheet, open the 2D
    /// view of the sheet with the markup backed.  If the issue is on a 3d view, or not on
    /// a sheet, then open the markup in the 3D view with the markup backed.
    /// </summary>
    private void OpenIssue(MarkerComponent marker, Reposition reposition)
    {
        // The click is reported with inScene true, so listeners can select the issue before the
        // view is applied.
        if (OnMarkerClicked != null)
        {
            IssueClick clickData = new IssueClick(marker, true);
            OnMarkerClicked(clickData);
        }

        // Sheet issues open on their sheet in 2D unless VR is forced, in which case they open in
        // the scene.
        if (MarkersHelper.IsMarkerCreatedOnSheet(marker.selectedData) && !VRManager.VRForced)
        {
            OpenSelectedIssueMarkup();
        }
        else
        {
            ui.screens.SceneScreen.Instance.OpenWithIssueTracker();
        }

        SetCurrentMarkerView(reposition);
    }

    /// <summary>
    /// SetViewFromMarker passes the value through ResolveReposition first. After that, DONT leaves
    /// the camera, the default picks animation by screen, IMMEDIATELY jumps, and any other value
    /// animates.
    /// </summary>
    public enum Reposition
    {
        REPOSITION_BY_DEFAULT_BEHAVIOUR,
        DONT,
        IMMEDIATELY,
        FLY_CAMERA,
        IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_SCENE,
        IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_ISSUE_LIST
    }

    /// <summary>
    /// When overrideWithThis is set, it is shown in place of the component's selected data.
    /// </summary>
    public struct SetViewFromMarkerData
    {
        public Reposition reposition;
        public vim.Marker overrideWithThis;
    }

    /// <summary>
    /// Where the user came from, and so where navigation returns: the 2D stamp sheet, the 3D stamp
    /// mode, or the issue tracker chat.
    /// </summary>
    public enum eGoBackToChatModes
    {
        Stamps2D,
        Stamps3D,
        IssueTracker,
    }
    /// <summary>
    /// Returns to the issue after the gallery. If the issue was deleted meanwhile, it returns to
    /// the mode's general screen.
    /// </summary>
    public void ToMarkerFromGallery(Guid mrkGuid, IAttachId attach, eGoBackToChatModes mode)
    {
        var mrkr = this.markers.Find(m => m.data.GUID == mrkGuid);
        if (mrkr == null)
        {
            ToDeletedMarkerFromGallery(mode);
            return;
        }
        ToExistingMarkerFromGallery(mrkr, attach, mode);
    }

    /// <summary>
    /// The 2D stamp path reopens the last shown sheet by its stored UUID.
    /// </summary>
    public void ToDeletedMarkerFromGallery(eGoBackToChatModes mode)
    {
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            SheetOpenData data = new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, SheetOpenData.Mode.STAMPS);
            SheetFullscreenLogic.Instance.Open(data);
        }
        else
        if (mode == eGoBackToChatModes.Stamps3D)
        {
            ui.screens.SceneScreen.LoadSceneAndOpenStamps3D(new SelectStampMode3D.SpecificOpenData());
        }
        else
        {
            GUIMarkers.Instance.OpenChatPanel();

            OpenSelectedIssueMarkup();
        }
    }

    /// <summary>
    /// Selects the issue if needed, which also applies its view. It then opens the stamp screen
    /// when the issue is a stamp of the matching kind, or the chat with the attachment focused
    /// otherwise, and applies the view again.
    /// </summary>
    private void ToExistingMarkerFromGallery(MarkerComponent issue, IAttachId attach, eGoBackToChatModes mode)
    {
        //select marker
        if (GUIMarkersList.Instance.selectedIssue != issue)
        {
            MarkerClicked(new IssueClick(issue, false));
        }

        //open

        bool flagSamm3d = false;
        // flagSamm3d is true when any stamp screen was opened, 2D or 3D, and it stops the chat
        // fallback.
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            SheetOpenData data = PrepareDataForOpeningStampMode2D(issue, null);
            if (data != null)
            {
                data.stampOpenData.attachIdToSelect = attach;
                SheetFullscreenLogic.Instance.Open(data);
                flagSamm3d = true;
            }
        }
        else
        if (mode == eGoBackToChatModes.Stamps3D)
        {
            if (PrepareDataForOpeningStampMode3D(issue, null, attach, out var spcificData))
            {
                ui.screens.SceneScreen.LoadSceneAndOpenStamps3D(spcificData);
                flagSamm3d = true;
            }
        }

        if ( ! flagSamm3d)
        {
            GUIMarkers.Instance.SetChatFocusAttach(attach);
            GUIMarkers.Instance.OpenChatPanel();

            OpenSelectedIssueMarkup();
        }
        //set camera view
        SetCurrentMarkerView(Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
    }

    /// <summary>
    /// Same selection and opening pattern as returning from the gallery, passing the chat input
    /// into the stamp screens or the chat panel.
    /// </summary>
    public void OpenIssueChat(MarkerComponent issue, ChatMessageController.Data inputData, eGoBackToChatModes mode)
    {
        //select marker
        if (GUIMarkersList.Instance.selectedIssue != issue)
        {
            MarkerClicked(new IssueClick(issue, false));
        }

        //open

        bool flagSamm3d = false;
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            SheetOpenData data = PrepareDataForOpeningStampMode2D(issue, inputData);
            if(data != null)
            {
                SheetFullscreenLogic.Instance.Open(data);
                flagSamm3d = true;
            }
        }
        else
        if (mode == eGoBackToChatModes.Stamps3D)
        {
            if (PrepareDataForOpeningStampMode3D(issue, inputData, null, out var spcificData))
            {
                ui.screens.SceneScreen.LoadSceneAndOpenStamps3D(spcificData);
                flagSamm3d = true;
            }
        }

        if (!flagSamm3d)
        {
            GUIMarkers.Instance.OpenChatPanel(inputData);
            OpenSelectedIssueMarkup();
        }
        //set camera view
        SetCurrentMarkerView(Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
    }

    /// <summary>
    /// Returns null unless the issue is a 2D stamp. The sheet comes from the selected data, and its
    /// position is set only when the cache lists that sheet for the issue.
    /// </summary>
    private SheetOpenData PrepareDataForOpeningStampMode2D(MarkerComponent issue, ChatMessageController.Data? inputData)
    {
        if (issue != null && StampsHelper.IsStamp2D(issue.data))
        {
            //open sheet
            SheetOpenData data = new SheetOpenData(issue.selectedData.sheet.UUID, SheetOpenData.Mode.STAMPS, forceFilter: true);
            SheetOpenData_StampMode stampOpenData = new SheetOpenData_StampMode(issue);
            stampOpenData.chatInputData = inputData;
            data.stampOpenData = stampOpenData;

            var sheetsOfIssue = issueSheetCache.GetMarkerSheets(issue, null);
            var idx = sheetsOfIssue.FindIndex(s => s.UUID == issue.selectedData.sheet.UUID);
            if (idx >= 0)
            {
                var sheet = sheetsOfIssue[idx];
                data.SetPosition(sheet.pos);
            }
            return data;
        }
        return null;
    }

    /// <summary>
    /// spcificData is always allocated and carries the chat input. It returns true, with the issue
    /// and attachment set, only for 3D stamps.
    /// </summary>
    private bool PrepareDataForOpeningStampMode3D(MarkerComponent issue, ChatMessageController.Data? inputData, IAttachId attach, out SelectStampMode3D.SpecificOpenData spcificData)
    {
        spcificData          = new SelectStampMode3D.SpecificOpenData();
        spcificData.chatInputData = inputData;
        if (issue != null && StampsHelper.IsStamp3D(issue.data))
        {
            //show it
            spcificData.stampIssueToSelect = issue;
            spcificData.attachToFocus = attach;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The edited pasted image becomes a new attachment named "clipboard", added after the existing
    /// ones, and the message text is kept.
    /// </summary>
    public static void CameBackFromEditionPasteTexture(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, markup.create.ReturnData returnData, eGoBackToChatModes goBackTo)
    {
        var data = new ChatMessageController.PasteFinishTextureData(pasteData, inputData, returnData);

        vim.Marker.AttachmentComment att = aux.Singleton<Markers2>.Instance.CreateAttach(data, "clipboard");

        var newAttaches = new List<MarkerMessageContent.Attach>(inputData.attaches);
        newAttaches.Add(new MarkerMessageContent.Attach(att, MarkerMessageContent.eAttachType.IMG));

        ChatMessageController.Data newData = new ChatMessageController.Data(newAttaches, inputData.text);

        aux.Singleton<Markers2>.Instance.ReturnToChatPanel(pasteData.marker, newData, goBackTo);
    }

    /// <summary>
    /// Replaces the attachment at editedTextureIndex, keeping its 360 flag and base name. Example:
    /// "photo.png" becomes a new "photo.jpg".
    /// </summary>
    public static void CameBackFromEditionTexture(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData, markup.create.ReturnData returnData, eGoBackToChatModes goBackTo)
    {
        var data = new ChatMessageController.PasteFinishTextureData(pasteData, inputData, returnData);

        vim.Marker.BaseAttachmentComment originalAttach = (vim.Marker.BaseAttachmentComment)inputData.attaches[inputData.editedTextureIndex].attach;
        bool is360 = originalAttach.Is360;
        string maskedName = System.IO.Path.GetFileNameWithoutExtension(originalAttach.Filename);


        vim.Marker.AttachmentComment att = aux.Singleton<Markers2>.Instance.CreateAttach(data, maskedName, is360);

        var newAttaches = new List<MarkerMessageContent.Attach>(inputData.attaches);
        newAttaches[inputData.editedTextureIndex] = new MarkerMessageContent.Attach(att, MarkerMessageContent.eAttachType.IMG);

        ChatMessageController.Data newData = new ChatMessageController.Data(newAttaches, inputData.text);

        aux.Singleton<Markers2>.Instance.ReturnToChatPanel(pasteData.marker, newData, goBackTo);
    }

    /// <summary>
    /// The file name gets ".jpg" appended, and the author is the signed-in user.
    /// </summary>
    vim.Marker.AttachmentComment CreateAttach(ChatMessageController.PasteFinishTextureData data, string fileName, bool is360 = false)
    {
        // Textures are scaled down to fit within 4096x4096. An empty texture, or one whose
        // snapshot exceeds the upload limit, gives a null attachment.
        var pastedTarget = new aux.LocalTexture(aux.TextureOperations.FitTextureIfLarger(data.editedPastedTexture.texture, 4096, 4096));

        if (pastedTarget.texture.height == 0 || pastedTarget.texture.width == 0)
        {
            return null;
        }

        var snapshotAndPreview = new aux.SnapshotAndPreview(pastedTarget, true);

        // The size check covers only the full snapshot, not the preview.
        if (snapshotAndPreview.Snapshot.Length > amazon.lib.Web.MAX_UPLOAD_SIZE)
        {
            aux.TextureOperations.ShowAttachmentTooLargeMsg();
            return null;
        }

        MemoryStream snapshotStream = new MemoryStream(snapshotAndPreview.Snapshot);
        MemoryStream previewStream = new MemoryStream(snapshotAndPreview.Preview);

        var att = new vim.Marker.AttachmentComment(aux.Singleton<services.AccountController>.Instance.UserEmail, vim.Marker.BaseAttachmentComment.Mime[1], snapshotStream.Length, fileName + ".jpg", snapshotStream, previewStream, is360);

        return att;
    }

    /// <summary>
    /// Like OpenIssueChat, but after the chat panel opens, the texture edit in the chat is ended
    /// with the updated input.
    /// </summary>
    void ReturnToChatPanel(MarkerComponent issue, ChatMessageController.Data inputData, eGoBackToChatModes mode)
    {
        //select marker
        if (GUIMarkersList.Instance.selectedIssue != issue)
        {
            MarkerClicked(new IssueClick(issue, false));
        }

        //open
        bool flagSamm3d = false;
        if (mode == eGoBackToChatModes.Stamps2D)
        {
            SheetOpenData data = PrepareDataForOpeningStampMode2D(issue, inputData);
            if (data != null)
            {
                data.stampOpenData.chatInputData = inputData;
                SheetFullscreenLogic.Instance.Open(data);
                flagSamm3d = true;
            }
        }
        else
        if (mode == eGoBackToChatModes.Stamps3D)
        {
            if (PrepareDataForOpeningStampMode3D(issue, inputData, null, out var spcificData))
            {
                spcificData.chatInputData = inputData;
                ui.screens.SceneScreen.LoadSceneAndOpenStamps3D(spcificData);
                flagSamm3d = true;
            }
        }

        if(!flagSamm3d)
        {
            OpenSelectedIssueMarkup();

            GUIMarkers.Instance.OpenChatPanel();

            GUIMarkers.Instance.markerChat.EndEditTexture(inputData);
        }
    }

    /// <summary>
    /// Only reads the cache. It never computes a position, and returns null until SetViewFromMarker
    /// has stored one for this GUID.
    /// </summary>
    public BestLookAt2DIssue.LookTransform TryGetBestIssueLookPosition(MarkerComponent comp)
    {
        var id = comp.data.GUID; 
        if (this.marker2bestPosCache.TryGetValue(id, out var result))
        {
            return result;
        }
        return null;
    }

    /// <summary>
    /// Returns true when the issue is among the changes that affect the scene view. A null issue
    /// gives false.
    /// </summary>
    public bool IsChangedSceneView(MarkerComponent issue, List<IssueChange> changes)
    {
        if (issue != null)
        {
            HashSet<MarkerComponent> issues = new HashSet<MarkerComponent>(
                changes.
                FindAll(change => IssueChange.IsSceneViewChanged(change)).
                ConvertAll(ch => ch.issue)
            );
            if (issues.Contains(issue))
            {
                return true;
            }
        }
        return false;
    }

    // this method set 3d camera settings from current marker and marker update data, like clipping planes, visibility, selection, camera view
    public void SetCurrentMarkerView(Reposition reposition = Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR)
    {
        // Works on the GUI list's selected issue and clash. Does nothing when no issue is
        // selected.
        var l = GUIMarkersList.Instance;
        var elem = l.selectedIssueElem;
        if (elem != null)
        {
            SetViewFromMarkerData viewData = new SetViewFromMarkerData();
            viewData.reposition = reposition;

            SetViewFromMarker(viewData, elem.markerComponent, l.selectedClashId);
        }
    }

    public bool IsRepositionedOnThisIssue(MarkerComponent component)
    {
        return component == lastRepositionedOnIssue;
    }

    /// <summary>
    /// Applies an issue's stored view to the scene in a fixed order: clipping, isolation, 3D sheet,
    /// highlighting, visibility, colours and phases, then camera. Does nothing without a scene or
    /// component.
    /// </summary>
    public void SetViewFromMarker(SetViewFromMarkerData viewParams, MarkerComponent component, ClashId calshId = null)
    {
        if (SceneBuilder.Instance == null)
        {
            return;
        }

        if (component == null)
        {
            return;
        }

        // The override, when given, replaces the selected data for every step below.
        vim.Marker data = viewParams.overrideWithThis != null ? viewParams.overrideWithThis : component.selectedData;
        viewParams.reposition = ResolveReposition(viewParams.reposition, component);

        // section cuts
        List<vim.Marker.Plane> cuts = data.Sectioncuts;
        // One plane is applied as a section plane. Six planes are applied as a section box, or,
        // for clash issues, as the clash section settings. Any other non-zero count leaves the
        // clipping unchanged. An empty or null list turns clipping off.
        if (cuts != null && cuts.Count > 0)
        {
            if (cuts.Count == 1)
            {
                aux.Singleton<SectionPlaneModel>.Instance.SetSectionPlane(MarkersHelper.toMinusUnityPlane(cuts[0]), Vector3.zero);
            }
            else if (cuts.Count == 6)
            {
                if (data.IsExistClash())
                {
                    aux.Singleton<ClashToolbar>.Instance.ApplyCurrentSectionSettings(data);
                }
                else
                {
                    aux.Singleton<SectionBoxModel>.Instance.SetSectionBox(data);
                }
            }
        }
        else
        {
            SceneBuilder.Instance.DisableClipping(false);
        }

        // Isolation is applied after clipping and before highlighting.
        ApplyIssueIsolateState(data);

        // sheet placed in 3d
        bool sheetShown = false;
        // A 3D sheet is shown only when its document and viewport are found. In every other case
        // the scene sheet is cleared.
        vim.Marker.Sheet sheetData = data.sheet;
        if (sheetData != null && sheetData.Is3d)
        {
            var sheetDoc = SheetsHelper.GetSheetDoc(sheetData);
            if (sheetDoc != null && sheetDoc.sheet != null)
            {
                var port = sheetDoc.sheet.viewPorts.Find(p => p.Id == sheetData.PortId);
                if (port != null)
                {
                    sheetShown = true;
                    SceneSheet.Instance.SetSheet(sheetDoc, port, sheetData.Position3d.ToV3(), false);
                }
            }
        }
        if (!sheetShown)
        {
            aux.Singleton<SectionPlaneModel>.Instance.ClearSheet();
        }

        // highlighting, visibility, colors, phases
        bool hasClash = data.IsExistClash();
        // The clash argument decides whether one clash is highlighted at once or all clashes load
        // async.
        TryHighlightSelections(data, calshId);
        ApplyIssueVisiblityOrReset(data);
        // For clash issues, colours and phases are always reset and the clash transparency setting
        // is applied. An issue's stored colours and phases are used only when it has no clash.
        if (hasClash)
        {
            ResetColors();
            ResetPhases();
            aux.Singleton<ClashToolbar>.Instance.ApplyCurrentTransparencySetting();
        }
        else if (Scene.vimRoot != null)
        {
            if (data.colorSelect != null)
            {
                Scene.vimRoot.SetColors(data.colorSelect.group);
            }
            else
            {
                ResetColors();
            }

            if (data.phaseSelect != null)
            {
                Scene.vimRoot.ActivePhaseId = SceneBuilder.Instance.PhaseIndex(data.phaseSelect.activeName);
                // If the stored filter or state does not map to an enum value, the scene's current
                // value is kept.
                Scene.vimRoot.PhaseFilter = aux.EnumUtil.FromInt<PhaseFilterEnum>(data.phaseSelect.filter, Scene.vimRoot.PhaseFilter);
                Scene.vimRoot.ScenePhaseState = aux.EnumUtil.FromInt<ScenePhaseStateEnum>(data.phaseSelect.sceneState, Scene.vimRoot.ScenePhaseState);
            }
            else
            {
                ResetPhases();
            }
        }

        // camera
        if (viewParams.reposition != Reposition.DONT)
        {
            // Whether the camera jumps or flies.
            bool immediately;
            if (viewParams.reposition == Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR)
            {
                // The default behaviour animates the camera only when the issue tracker is shown
                // in 3D mode or the 3D stamps mode is visible. In every other case it jumps
                // immediately.
                immediately = !(IssueTrackerScreen.Instance.Visible && issueModes.current == ToggleIssueModes.Mode.Mode3D || aux.LSingleton<StampsMode3D>.Instance.VisibleProp.Value);
            }
            else
            {
                immediately = viewParams.reposition == Reposition.IMMEDIATELY;
            }

            // Recorded even when the camera does not move in the end. OpenIn3D uses it to skip
            // repositioning on the same issue.
            lastRepositionedOnIssue = component;

            bool flown = false;
            // For issues placed on a sheet, the look position is worked out from the viewport
            // direction and up vector and then cached by GUID. The cache entry is removed when the
            // position changes, when the issue is deleted, when the scene reloads, or when the
            // project changes.
            if (MarkersHelper.IsMarkerCreatedOnSheet(data) && component != null)
            {
                if (component.issuePos.HasValue)
                {
                    if (this.marker2bestPosCache.TryGetValue(data.GUID, out var look))
                    {
                        AdvancedCamera.Instance.FlyCamera(look.bestPos, look.forward, look.up, immediately, null);
                        flown = true;
                    }
                    else
                    {
                        // The look position is computed from the sheet document listed in
                        // SheetsHelper that matches the issue's sheet UUID.
                        var docWithPort = SheetsHelper.GetSheets().Find(sh => sh.UUID == data.sheet.UUID);
                        if (docWithPort != null && docWithPort.sheet != null && docWithPort.sheet.viewPorts != null && !string.IsNullOrEmpty(sheetData.PortId))
                        {
                            var viewPort = docWithPort.sheet.viewPorts.Find(p => p.Id == sheetData.PortId);
                            if (viewPort != null)
                            {
                                // The camera looks against the viewport's view direction, so the
                                // issue is seen from the viewport's side.
                                Vector3 viewDir = -SheetsHelper.GetPortViewDir(docWithPort, viewPort);
                                Vector3 portUp = SheetsHelper.GetPortUp(docWithPort, viewPort);
                                Vector3 bestPos = new BestLookAt2DIssue(component.issuePos.Value, viewDir, portUp).pos;
                                Vector3 lookForward = (component.issuePos.Value - bestPos).normalized;
                                Vector3 lookUp = AdvancedCamera.CalculateUp(lookForward);
                                look = new BestLookAt2DIssue.LookTransform() { bestPos = bestPos, forward = lookForward, up = lookUp };
                                this.marker2bestPosCache[data.GUID] = look;
                                AdvancedCamera.Instance.FlyCamera(bestPos, lookForward, lookUp, immediately, null);
                                flown = true;
                            }
                        }
                    }
                }
            }

            // Falls back to the stored issue camera when there is no sheet look position, for
            // example with no issuePos, no matching viewport or an empty PortId.
            if (!flown && data.Camera != null)
            {
                var cameraTransform = data.Camera;
                Vector3 forward = cameraTransform.Forward.ToV3();
                Vector3 up = cameraTransform.Up.ToV3();
                // Adjusts up by reference before the flight.
                aux.UnityHelpers.ToCameraEuler(forward, ref up);
                Vector3 position = cameraTransform.Position.ToV3();
                AdvancedCamera.Instance.FlyCamera(position, forward, up, immediately, null);
            }
        }
    }

    /// <summary>
    /// Restores the stored scene visibility, states and discipline, or resets them when the issue
    /// has none. Values that do not map to the enum keep the current scene setting.
    /// </summary>
    void ApplyIssueVisiblityOrReset(vim.Marker data)
    {
        if (Scene.vimRoot != null)
        {
            if (data != null && data.visSelect != null)
            {
                Scene.vimRoot.SceneVisibility = aux.EnumUtil.FromInt<SceneVisibilityEnum>(data.visSelect.sceneVisibility, Scene.vimRoot.SceneVisibility);
                Scene.vimRoot.SetStates(data.visSelect.group);
                // Scenes whose format version is below 0x10002 get the default discipline filter
                // instead of the stored one.
                Scene.vimRoot.DisciplineFilter = (int)Scene.vimRoot.SceneFormatVersion < 0x10002 ? default(vim.SViewPoint.ViewDiscipline) : (vim.SViewPoint.ViewDiscipline)data.visSelect.discipline;
            }
            else
            {
                ResetVisibility();
            }
        }
    }

    /// <summary>
    /// Chooses in priority order: clash isolation, then selection isolation, then normal rendering.
    /// A null marker also resumes rendering.
    /// </summary>
    public void ApplyIssueIsolateState(vim.Marker data)
    {
        if (data != null)
        {
            if (data.IsExistClash())
            {
                SceneBuilder.isolateController.ApplyLastClashIsolate();
            }
            else if (data.GetSelectionsCount() > 0)
            {
                SceneBuilder.isolateController.ApplyLastIssueSelectionIsolate();
            }
            else
            {
                SceneBuilder.isolateController.ResumeRendering();
            }
        }
        else
        {
            SceneBuilder.isolateController.ResumeRendering();
        }
    }

    /// <summary>
    /// The three reset helpers do nothing while there is no scene root.
    /// </summary>
    void ResetColors()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.ResetColors();
        }
    }

    void ResetVisibility()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.ResetSceneVisibilityAndStatesAndDiscipline();
        }
    }

    void ResetPhases()
    {
        if (Scene.vimRoot != null)
        {
            Scene.vimRoot.ResetPhases();
        }
    }

    /// <summary>
    /// Holds the instant highlights, plus the ones added by async clash callbacks. Async selection
    /// callbacks do not add to it.
    /// </summary>
    public List<ObjectHighlighter.HighlightData> lastHighlightedObjects { get; private set; }
    public void TryHighlightSelections(vim.Marker data, ClashId calshId)
    {
        if(aux.UnityHelpers.Camera3d != null)
        {
            // Turns on the depth texture for the 3D camera before highlighting starts, and never
            // turns it off.
            aux.UnityHelpers.Camera3d.depthTextureMode |= DepthTextureMode.Depth;
        }

        TryHighlightSelectionsAsync(data, calshId);
    }

    /// <summary>
    /// Builds up to three kinds of highlight work. A specific clash pair is highlighted at once.
    /// Without a specific clash, all clash ids load async. Ordinary selections also load async. The
    /// clash and selection branches exclude each other, so at most one async pass starts per call.
    /// </summary>
    private void TryHighlightSelectionsAsync(vim.Marker data, ClashId calshId)
    {
        List<string> asyncClashIdsList = new List<string>();
        List<vim.Marker.Selection> asyncSelectionList = null;

        HashSet<string> reds = null;
        bool redClashOpaque = false;

        //special data for ObjectHighlighter
        List<ObjectHighlighter.HighlightData> instantHighlights = new List<ObjectHighlighter.HighlightData>();

        if (SceneBuilder.Instance != null)
        {
            int clashIds = MarkersHelper.GetClashesCount(data);
            if (clashIds > 0)
            {
                // Reds are worked out over all the issue's clashes, so one id keeps its colour
                // whichever clash is shown.
                reds = DetermineClashRedIds(data);

                redClashOpaque = aux.Singleton<ClashToolbar>.Instance.RedClashOpaque;

                Func<int, MarkersHelper.ClashIds> GetClashIds;
                // Clash data with a version below 1 is read through the old id layout, and version
                // 1 or higher through the new one.
                if ((int)data.clash.version < 1)
                {
                    GetClashIds = ((int indx) => { return MarkersHelper.GetClashIDsOldVersionNoCheck(data, indx); });
                }
                else
                {
                    GetClashIds = ((int indx) => { return MarkersHelper.GetClashIDsNewVersionNoCheck(data, indx); });
                }

                // A specific clash is highlighted at once with its two ids.
                if (calshId != null && data.HasClashes())
                {
                    Action<string> highlightId = delegate (string id)
                    {
                        Color color;
                        bool opaque;
                        if (reds.Contains(id))
                        {
                            color = clashOneColor;
                            // redClashOpaque decides which side is opaque. Red ids are opaque
                            // exactly when it is true, and the other side is opaque exactly when
                            // it is false.
                            opaque = redClashOpaque ? true : false;
                        }
                        else
                        {
                            color = clashSecondColor;
                            opaque = redClashOpaque ? false : true;
                        }

                        var infos = ObjectHighlighter.GetRelatives(id, color, clash: true, opaque: opaque);
                        instantHighlights.AddRange(infos);
                    };

                    // When the ids for that index cannot be read, nothing is highlighted for the
                    // clash.
                    if(MarkersHelper.GetClashIDs(data, calshId.index, out var id1, out var id2))
                    {
                        highlightId(id1);
                        highlightId(id2);
                    }
                }
                else
                {
                    //optimisation, full clash highlight delayed if did not select specific element

                    int n = clashIds;
                    // Ids are stored in pairs, so entry 2k is id1 and entry 2k+1 is id2 of clash
                    // k. Example: 3 clashes give 6 ids.
                    asyncClashIdsList = new List<string>(n * 2);
                    for (int indx = 0; indx < n; indx++)
                    {
                        MarkersHelper.ClashIds ids = GetClashIds(indx);
                        asyncClashIdsList.Add(ids.id1);
                        asyncClashIdsList.Add(ids.id2);
                    }
                }
            }
            else
            {
                List<vim.Marker.Selection> selection = data.Selections;
                if (selection != null && selection.Count > 0)
                {
                    int n = selection.Count;
                    // At most 128 selections are highlighted. Any beyond that are dropped.
                    int MAXIMUM_AMOUNT_OF_SELECTIONS_TO_HIGHLIGHT = 128;
                    if (n > MAXIMUM_AMOUNT_OF_SELECTIONS_TO_HIGHLIGHT)
                    {
                        n = MAXIMUM_AMOUNT_OF_SELECTIONS_TO_HIGHLIGHT;
                    }

                    // Takes the first n selections in stored order.
                    asyncSelectionList = selection.GetRange(0, n);
                }

            }
        }

        // Instant highlights replace the current highlighting. When there are none, highlighting
        // is cleared first, and any async results are then added on top of the empty state.
        bool instantUsed = instantHighlights.Any();
        if (instantUsed)
        {
            ObjectHighlighter.Instance.HighLightObjects(instantHighlights);

            lastHighlightedObjects = new List<ObjectHighlighter.HighlightData>(instantHighlights);
        }
        else
        {
            ObjectHighlighter.Instance.RemoveHighlighting();

            lastHighlightedObjects = null;
        }

        if (asyncClashIdsList.Any())
        {
            // A new token for this pass, so callbacks from any older pass stop at their next
            // index.
            object highlightGuard = StartAsyncHighlight();
            // The callback runs once per id with its relatives, and returning false stops the
            // walk.
            SceneBuilder.Instance.GetObjRelativesAsync(asyncClashIdsList,
                (int indx, List<SceneBuilder.Obj> objs) =>
                {
                    return GetClashIdsHandler(asyncClashIdsList, reds, redClashOpaque, indx, objs, highlightGuard);
                });
        }

        if (asyncSelectionList != null)
        {
            object highlightGuard = StartAsyncHighlight();
            SceneBuilder.Instance.GetObjRelativesAsync(asyncSelectionList,
                (int indx, List<SceneBuilder.Obj> objs) =>
                {
                    return GetSelectionHandler(asyncSelectionList, Markers2.selectionColor, clash: false, opaque: false, indx, objs, highlightGuard);
                });
        }
    }

    /// <summary>
    /// Each new async highlight pass replaces this token. Callbacks from an older pass compare
    /// their own token against it and stop once it differs. A highlighting change that is not async
    /// clears the token, which stops every pass that is still running.
    /// </summary>
    object asyncHighlightGuard;
    /// <summary>
    /// Replaces the token, which invalidates the token held by any earlier pass.
    /// </summary>
    private object StartAsyncHighlight()
    {
        this.asyncHighlightGuard = new object();
        return this.asyncHighlightGuard;
    }

    private void StopAsyncHighlight()
    {
        this.asyncHighlightGuard = null;
    }

    private bool ShouldContinueAsyncHighlight(object guard)
    {
        return this.asyncHighlightGuard == guard;
    }

    /// <summary>
    /// Colours the relatives of one id from the async clash walk, with the same red and opacity
    /// rule as the instant path.
    /// </summary>
    private bool GetClashIdsHandler(List<string> idsList, HashSet<string> reds, bool redClashOpaque, int indx, List<SceneBuilder.Obj> objs, object guard)
    {
        // Returning false from this handler tells the async relatives walk to stop. Returning true
        // lets it continue with the next index.
        bool result = ShouldContinueAsyncHighlight(guard);

        if (result)
        {
            Color color;
            bool opaque;
            string id = idsList[indx];
            if (reds.Contains(id))
            {
                color = clashOneColor;
                opaque = redClashOpaque ? true : false;
            }
            else
            {
                color = clashSecondColor;
                opaque = redClashOpaque ? false : true;
            }

            var infos = objs.ConvertAll(coldRelative => new ObjectHighlighter.HighlightData(coldRelative, color, clash: true, opaque: opaque));

            aux.Singleton<ObjectHighlighter>.Instance.AddHighLightObjects_SpecialEvent(infos);

            if (lastHighlightedObjects == null)
            {
                lastHighlightedObjects = new List<ObjectHighlighter.HighlightData>();
            }
            lastHighlightedObjects.AddRange(infos);

            // Only the callback for the last index fires the regular change event, so listeners
            // get one notification after all async highlights have been added.
            if (indx == idsList.Count - 1)
            {
                ObjectHighlighter.Instance.CallRegular_ChangeEvent_OnFinishedHighlighting();
                return result;
            }
        }
        else
        {
            UnityEngine.Debug.LogWarning($"routine stopped on clash {indx} from {idsList.Count()}");
        }

        return result;
    }

    /// <summary>
    /// Colours the relatives of one selection in the async walk. The last index fires the regular
    /// change event once.
    /// </summary>
    private bool GetSelectionHandler(List<vim.Marker.Selection> selection, Color color, bool clash, bool opaque, int indx, List<SceneBuilder.Obj> objs, object guard)
    {
        bool result = ShouldContinueAsyncHighlight(guard);

        if (result)
        {
            var infos = objs.ConvertAll(obj => new ObjectHighlighter.HighlightData(obj, color, clash: clash, opaque: opaque));
            ObjectHighlighter.Instance.AddHighLightObjects_SpecialEvent(infos);

            if (indx == selection.Count - 1)
            {
                ObjectHighlighter.Instance.CallRegular_ChangeEvent_OnFinishedHighlighting();
                return result;
            }
        }
        else
        {
            UnityEngine.Debug.LogWarning($"routine stopped on {indx} from {selection.Count()}");
        }

        return result;
    }

    /// <summary>
    /// Async additions report their change as async, so only outside highlighting changes stop a
    /// running pass.
    /// </summary>
    private void HandleHiglightningChanged(bool isAsyncHighlight)
    {
        bool noAsync = !isAsyncHighlight;
        if (noAsync)
        {
            StopAsyncHighlight();
        }
    }

    /// <summary>
    /// Splits the ids of every clash pair into two colour groups, so that the two sides of one pair
    /// get different colours. The first pair seen puts id1 in reds and id2 in blues. Each later
    /// pair that shares an id places its other id in the opposite group. An id that would have to
    /// be in both groups is only logged as a colour conflict, and the first placement is kept.
    /// </summary>
    public HashSet<string> DetermineClashRedIds(vim.Marker data)
    {
        HashSet<string> reds = new HashSet<string>();

        int clashIds = MarkersHelper.GetClashesCount(data);
        if (clashIds > 0)
        {
            Func<int, MarkersHelper.ClashIds> GetClashIds;

            if ((int)data.clash.version < 1)
            {
                GetClashIds = ((int indx) => { return MarkersHelper.GetClashIDsOldVersionNoCheck(data, indx); });
            }
            else
            {
                GetClashIds = ((int indx) => { return MarkersHelper.GetClashIDsNewVersionNoCheck(data, indx); });
            }

            HashSet<string> blues = new HashSet<string>();

            // Example: pairs (A,B), (B,C), (C,A). The first pair gives red A and blue B. The
            // second finds B blue, so C goes red. The third finds C red and tries to put A into
            // blue, but A is already red, so the conflict is logged and reds is {A,C}.
            for (int i = 0; i < clashIds; i++)
            {
                var ids = GetClashIds(i);
                string first = ids.id1;
                string secon = ids.id2;

                bool firstRed = reds.Contains(first);
                bool firstBlue = blues.Contains(first);
                bool secondRed = reds.Contains(secon);
                bool secondBlue = blues.Contains(secon);

                // The chain below checks in order: first red, first blue, second blue, second red.
                // Only the first condition that matches decides which group the other id goes to.
                if (firstRed || firstBlue || secondRed || secondBlue)
                {
                    if (firstRed)
                    {
                        PutIntoHashIfNotPresent(secon, secondRed, blues);
                    }
                    else if (firstBlue)
                    {
                        PutIntoHashIfNotPresent(secon, secondBlue, reds);
                    }
                    else if (secondBlue)
                    {
                        PutIntoHashIfNotPresent(first, firstBlue, reds);
                    }
                    else if (secondRed)
                    {
                        PutIntoHashIfNotPresent(first, firstRed, blues);
                    }
                }
                else
                {
                    // Neither id has been coloured yet, so this pair starts a new red/blue split.
                    reds.Add(first);
                    blues.Add(secon);
                }
            }
        }

        return reds;
    }

    /// <summary>
    /// Adds the id only when it is not already in the other group. Otherwise it logs the conflict
    /// and leaves the groups unchanged.
    /// </summary>
    private static void PutIntoHashIfNotPresent(string id, bool inOtherHash, HashSet<string> hash)
    {
        if (inOtherHash)
        {
            UnityEngine.Debug.LogWarning("colors conflict");
        }
        else
        {
            hash.Add(id);
        }
    }

    /// <summary>
    /// The comment is authored by the signed-in user, named "snapshot", and carries the snapshot's
    /// mime type and the given background reference.
    /// </summary>
    public static vim.Marker.MarkupsComment CreateMarkupComment(aux.SnapshotAndPreview snapshot, List<vim.Marker.Markup> vimMarkups, string backgroundName, int backgroundType)
    {
        MemoryStream snapshotStream = new MemoryStream(snapshot.Snapshot);
        MemoryStream previewStream = new MemoryStream(snapshot.Preview);
        string mime = snapshot.MimeType;
        return new vim.Marker.MarkupsComment(aux.Singleton<services.AccountController>.Instance.UserEmail, vimMarkups, mime, snapshotStream.Length, "snapshot", snapshotStream, previewStream, backgroundName, backgroundType);
    }

    /// <summary>
    /// Replaces the background snapshot first when one is given. It then reads the snapshot after
    /// that call, so the markup comment names the current background.
    /// </summary>
    public void SendMarkup(vim.Marker marker, List<vim.Marker.Markup> markups, issue.TextureInfo? newIssueBackground, aux.SnapshotAndPreview snapshot)
    {
        if (newIssueBackground.HasValue)
        {
            var newScreenshot = newIssueBackground.Value.texture; 
            var snapshotAndPreview = new aux.SnapshotAndPreview(newScreenshot.texture, false, true);

            System.IO.MemoryStream snapshotStream = new System.IO.MemoryStream(snapshotAndPreview.Snapshot);
            System.IO.MemoryStream previewStream = new System.IO.MemoryStream(snapshotAndPreview.Preview);

            vim.Marker.api.ChangeSnapshot(marker, snapshotStream, previewStream, (int)newIssueBackground.Value.etype, vim.SMarkerOperation.Src.User);
        }

        string back_name  = null;
        var back_type     = 0;
        var last_snapshot = MarkersHelper.GetSnapshot(marker);

        if (last_snapshot != null)
        {
            back_name       = last_snapshot.Filename;
            back_type       = last_snapshot.sub_markups_type;
        }

        vim.Marker.MarkupsComment markupsComment = CreateMarkupComment(snapshot, markups, back_name, back_type);
        Send(marker, new List<vim.Marker.Comment>() { markupsComment });
    }

    /// <summary>
    /// Creation times are updated just before sending.
    /// </summary>
    public void Send(vim.Marker marker, List<vim.Marker.Comment> comments)
    {
        vim.Marker.api.UpdateCreatedTime(comments);
        vim.Marker.api.AddComments(marker, comments);
    }

    /// <summary>
    /// Input for UserRequestedMarkerZENROVEXLinksAttach: a display name, the file link that gives
    /// provider and file id, and a URL.
    /// </summary>
    public struct VimZenrovexLinkData
    {
        public readonly string name;
        public readonly ZenrovexFileLink linkData;
        public readonly string url;
        public VimZenrovexLinkData(string name, ZenrovexFileLink linkData, string url)
        {
            this.name = name;
            this.linkData = linkData;
            this.url = url;
        }
    }

    /// <summary>
    /// Deletes each issue through the API, then removes the components locally in one batch.
    /// </summary>
    public void DeleteMarkers(List<MarkerComponent> components)
    {
        foreach (var component in components)
        {
            vim.Marker.api.Delete(component.data);
        }
        // Removed from the server first and then locally. The API's delete event finds no
        // component afterwards, so it does nothing.
        DeleteMarkersLocaly(components);
    }

    /// <summary>
    /// Removes each component from the list, destroys its game object, and drops its attachments
    /// and cached look position. The sheet cache, listeners and notification count are then updated
    /// once for the batch.
    /// </summary>
    void DeleteMarkersLocaly(List<MarkerComponent> components)
    {
        foreach (var component in components)
        {
            this.markers.Remove(component);
            component.DestroyGameObject();
            // The sheet cache is updated once for the whole batch, after the per-item clean-up.
            storage.DeleteMarker(component.data);
            marker2bestPosCache.Remove(component.data.GUID);
        }

        DisableScreenshot.Call();

        this.issueSheetCache.RemoveMarkersFromSheetsCache(components);

        OnMarkersDeleted?.Invoke(components);

        RefreshNotifications();
    }

    /// <summary>
    /// True only for components currently in the list. Deleted or closed components give false.
    /// </summary>
    public bool MarkerExists(MarkerComponent component)
    {
        if (component == null)
        {
            return false;
        }

        return this.markers.Contains(component);
    }

    /// <summary>
    /// True only when the last project open returned success.
    /// </summary>
    public bool IsMarkersEnabled()
    {
        return this.openMarkersResult.res == amazon.lib.Result.SUCCESS;
    }
    /// <summary>
    /// Viewing is also allowed when the startup settings mark the binary as consolidated, even if
    /// opening failed.
    /// </summary>
    public bool IsMarkersEnabledForView()
    {
        return IsMarkersEnabled() || config.StartupSettings.IsBinaryConsolidated;
    }

    public void ShowMarkersLockedMessage()
    {
        ShowMarkersLockedMessage(true);
    }

    public void ShowAttachmentsLockedMessage()
    {
        ShowMarkersLockedMessage(false);
    }

    /// <summary>
    /// Only the markers-off and read-only results show a message. Any other failure shows nothing.
    /// </summary>
    private void ShowMarkersLockedMessage(bool markers)
    {
        if (this.openMarkersResult.res == amazon.lib.Result.FAIL_MARKERS_OFF)
        {
            if (markers)
            {
                aux.Trace.Warning(aux.UserText.issueTrackerCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
            }
            else
            {
                aux.Trace.Warning(aux.UserText.attachmentsCannotBeOpenedWhileYouAreNotLoggedInOrInTheDemoProject);
            }
        }
        else if(this.openMarkersResult.res == amazon.lib.Result.FAL_MARKERS_IS_READONLY)
        {
            aux.Trace.Warning(aux.UserText.issuesAreLockedByAnotherProgram);
        }
    }

    /// <summary>
    /// Reads the unread count before the API call, because the call marks the comments as read.
    /// </summary>
    public void ReadComments(MarkerComponent markerComp)
    {
        // Listeners and notifications are triggered only when the state actually goes from unread
        // to read.
        var wasUnread = markerComp.data.UnreadComments > 0;
        vim.Marker.api.ReadedComments(markerComp.data);
        if (wasUnread)
        {
            OnCommentsReaded?.Invoke(markerComp);
            RefreshNotifications();
        }
    }

    /// <summary>
    /// Same pattern for the issue's own unread flag.
    /// </summary>
    public void ReadMarker(MarkerComponent markerComp)
    {
        var wasUnread = markerComp.data.Unread;
        vim.Marker.api.Readed(markerComp.data);
        if (wasUnread)
        {
            OnMarkerReaded?.Invoke(markerComp);
            RefreshNotifications();
        }
    }

    /// <summary>
    /// Each of the three methods sets one slot of the shared hide flags, and any slot set hides the
    /// bubbles.
    /// </summary>
    public void ToogleMarkersForScreenShot(bool isScreenshot)
    {
        forceDisableIssueBubbles.Set((int)MarkersForceDisableFlags_Enum.ScreenShot, isScreenshot, false);
    }

    public void ToogleMarkersForIssuePosition(bool isPositioning)
    {
        forceDisableIssueBubbles.Set((int)MarkersForceDisableFlags_Enum.PositionIssue, isPositioning, false);
    }

    public void ToogleMarkersForHomeViewpointScreenShot(bool isScreenshot)
    {
        forceDisableIssueBubbles.Set((int)MarkersForceDisableFlags_Enum.ScreenShotHome, isScreenshot, false);
    }

    /// <summary>
    /// Builds game objects for every component once a scene finishes loading.
    /// </summary>
    private void HandleSceneLoaded()
    {
        foreach (var mrk in this.markers)
        {
            mrk.CreateGameObject();
        }
    }

    /// <summary>
    /// Components are created only for new GUIDs, their attachments are refreshed, and new ones go
    /// through AddMarkersInternal as a batch. Notifications are refreshed even when nothing was
    /// new.
    /// </summary>
    private void API_HandleMarkersAdded(List<vim.Marker> datas)
    {
        List<MarkerComponent> added = new List<MarkerComponent>();
        foreach (var data in datas)
        {
            // Markers that are already known are treated as changed and not added again, so
            // duplicate add events create no second component.
            var mrk = this.markers.Find(m => m.data.GUID == data.GUID);
            if (mrk == null)
            {
                this.storage.RefreshAttaches(data);
                var comp = CreateMarkerByData(data);
                this.markers.Add(comp);
                added.Add(comp);
            }
            else
            {
                CallMarkerChange(mrk);
            }
        }
        if (added.Any())
        {
            AddMarkersInternal(added);
        }
        RefreshNotifications();
    }

    /// <summary>
    /// Reports a known issue as changed with an empty field mask. Used when the API adds an issue
    /// that is already in the list.
    /// </summary>
    private void CallMarkerChange(MarkerComponent issue)
    {
        if (OnMarkersChanged != null)
        {
            var changes = new List<IssueChange>();
            changes.Add(new IssueChange(issue));
            OnMarkersChanged(changes);
        }
    }

    /// <summary>
    /// After a sync, the notification count is recomputed before listeners are told.
    /// </summary>
    private void API_OnMarkersSynced()
    {
        RefreshNotifications();
        DisableScreenshot.Call();


        OnMarkersSynced?.Invoke();
    }

    /// <summary>
    /// A scene reload invalidates all sheet positions and look positions. Both caches are emptied
    /// before the changes are handled.
    /// </summary>
    private void API_HandleMarkersChangedOnSceneReload(List<vim.MarkerChanged> changes)
    {
        this.issueSheetCache.Clear();
        this.marker2bestPosCache.Clear();
        HandleMarkersChanged(changes);
    }

    private void FirePermissionsChanged()
    {
        OnPermissionsChanged?.Invoke();
    }

    /// <summary>
    /// A single API change is wrapped into a one-item list and handled like a batch.
    /// </summary>
    private void API_HandleMarkerChanged(vim.Marker data, vim.Marker.Field changes)
    {
        var change = new vim.MarkerChanged() { marker = data, filds = changes };
        HandleMarkersChanged(new List<vim.MarkerChanged>() { change });
    }

    /// <summary>
    /// Unknown GUIDs are skipped. Every known issue gets its status colour refreshed, and moved
    /// issues also refresh their position, sheet cache entry and cached look position. Listeners
    /// and notifications are updated only when at least one known issue changed.
    /// </summary>
    private void HandleMarkersChanged(List<vim.MarkerChanged> changes)
    {
        var result = new List<IssueChange>();
        for (int i = 0; i < changes.Count; i++)
        {
            var data = changes[i].marker;
            var changed = changes[i].filds;

            var mrk = this.markers.Find(m => m.data.GUID == data.GUID);
            if (mrk != null)
            {
                bool camTransform = ((changed & vim.Marker.Field.camTransform) != 0);
                bool positionOnSheet = ((changed & vim.Marker.Field.pin1) != 0);
                bool positionOn3d = ((changed & vim.Marker.Field.position3d) != 0);
                // For clash issues, a camera change counts as a position change because the bubble
                // follows the clash camera.
                bool changePos =  positionOnSheet || positionOn3d || (data.HasClashes() && camTransform);
                mrk.SetStatusColor(data.Status);
                if (changePos)
                {
                    mrk.RefreshIssuePosition();

                    this.issueSheetCache.RefreshMarkerCache(mrk);

                    this.marker2bestPosCache.Remove(mrk.data.GUID);
                }
                result.Add(new IssueChange(mrk, changed, changePos));
            }
        }
        if (result.Any())
        {
            OnMarkersChanged?.Invoke(result);
            RefreshNotifications();
        }
    }

    /// <summary>
    /// Shows other data, such as an older state from a comment, on the component. The sheet cache
    /// and look cache are refreshed because the position may differ. The change is always reported
    /// as a position change.
    /// </summary>
    public void SetIssueReplacementView(MarkerComponent issue, vim.Marker data, vim.Marker.Comment cmnt, vim.Marker.Field changes)
    {
        issue.SetReplacementData(data, cmnt);
        this.issueSheetCache.RefreshMarkerCache(issue);
        this.marker2bestPosCache.Remove(issue.data.GUID);

        // Listeners are told only when at least one field changed.
        if (changes != default(vim.Marker.Field))
        {
            if (OnMarkersChanged != null)
            {
                var change = new IssueChange(issue, changes, true);
                OnMarkersChanged(new List<IssueChange>() { change });
            }
        }
    }

    /// <summary>
    /// Events for issues already removed, for example by DeleteMarkers, find no component and are
    /// ignored.
    /// </summary>
    private void API_HandleMarkerDeleted(vim.Marker data)
    {
        var mrk = this.markers.Find(m => m.data.GUID == data.GUID);
        if (mrk != null)
        {
            DeleteMarkersLocaly(new List<MarkerComponent>() { mrk });
        }
    }

    private void API_HandleAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments)
    {
        OnMarkerAddedComments(marker, comments);
    }

    /// <summary>
    /// Attachments are refreshed for any marker, known or not. The event and the notification
    /// refresh happen only for a known component with listeners attached.
    /// </summary>
    private void OnMarkerAddedComments(vim.Marker marker, List<vim.Marker.Comment> comments)
    {
        this.storage.RefreshAttaches(marker);

        var com = markers.Find(m => m.data.GUID == marker.GUID);
        if (com != null && this.OnMarkerCommentsAdded != null)
        {
            this.OnMarkerCommentsAdded(com, comments);
            RefreshNotifications();
        }
    }

    /// <summary>
    /// One task per list sync. The callback may run several times with progress.
    /// </summary>
    private void SyncList()
    {
        IncreaseTasks();
        vim.Marker.api.SyncList(SyncListFinished);
    }

    /// <summary>
    /// The task ends on 100% progress or on the first failure, so the counter goes down only once
    /// for each sync.
    /// </summary>
    private void SyncListFinished(amazon.lib.ResultInfo result, int progress)
    {
        if (progress == 100 || result.res != amazon.lib.Result.SUCCESS)
        {
            DecreaseTasks();
        }
    }

    /// <summary>
    /// onFinish runs once, when the task ends with 100% progress or on the first failure.
    /// </summary>
    public void SyncComments(vim.Marker marker, Action onFinish)
    {
        IncreaseTasks();
        Action<amazon.lib.ResultInfo, int, vim.Marker> handler = (amazon.lib.ResultInfo result, int progress, vim.Marker mrk) =>
        {
            if (progress == 100 || result.res != amazon.lib.Result.SUCCESS)
            {
                DecreaseTasks();
                if (onFinish != null)
                {
                    onFinish();
                }
            }
        };
        vim.Marker.api.SyncComments(marker, handler);
    }

    /// <summary>
    /// Example: two calls give 2 with one start event. Two later decreases reach 0 and fire the
    /// finish event once.
    /// </summary>
    public void IncreaseTasks()
    {
        tasks++;
        // The start event fires only when going from 0 to 1 tasks. The finish event fires whenever
        // the count drops to zero or below.
        if (tasks == 1)
        {
            taskStarted?.Invoke();
        }
    }

    public void DecreaseTasks()
    {
        tasks--;
        if (tasks <= 0)
        {
            taskFinished?.Invoke();
        }
    }

    /// <summary>
    /// Example: last 2 and now 3 gives the change event and the sound. Last 2 and now 1 gives the
    /// change event only.
    /// </summary>
    private void RefreshNotifications()
    {
        var notif = this.markers.Count(m => MarkersHelper.HasAnyNotification(m.data));
        // Listeners are told only on a change, and only while the top toolbar exists. A sound
        // plays only when the count goes up.
        if ((this.lastNotificationsCount != notif) && (SuperTopToolbar.Instance != null))
        {
            this.OnNotifiactionsChanged(notif);
        }
        if (AudioPlayer.Instance != null && notif > this.lastNotificationsCount)
        {
            AudioPlayer.Instance.PlayNewMessage();
        }
        this.lastNotificationsCount = notif;
    }

    /// <summary>
    /// Tells the API the project is closing. Notifications are refreshed unless the application is
    /// quitting.
    /// </summary>
    private void OnBeforeProjectClosed(Project project, bool onApplicatioQuit)
    {
        vim.Marker.api.BeforeCloseProject();

        if (!onApplicatioQuit)
        {
            RefreshNotifications();
        }
    }

    /// <summary>
    /// Clears everything tied to the open project: game objects, the issue list, stored attachments
    /// and stamps. The sheet and look caches are not cleared here; OpenProject and the project
    /// change handler clear them.
    /// </summary>
    private void Api_OnProjectBeforeClose()
    {
        // Cached issue data is flushed before the components are destroyed and the list is
        // cleared.
        if (LoadedProject.Instance != null)
        {
            RevisionControl.MarkesrApi_FlushCache();
        }
        else
        {
            UnityEngine.Debug.LogError("NULL PROJECT");
        }

        foreach (var m in this.markers)
        {
            m.DestroyGameObject();
        }

        DisableScreenshot.Call();
        this.markers.Clear();

        if (this.storage != null)
        {
            this.storage.Clear();
        }

        UnloadStamps();

        OnMarkersClosedWhenProjectClosed?.Invoke();
    }

    /// <summary>
    /// Last pause state seen, used to ignore repeated pause callbacks with the same value.
    /// </summary>
    private bool paused = false;
    private void OnApplicationPause(bool _paused)
    {
        // Reacts only to real pause changes, and flushes only when going into pause.
        if (paused != _paused)
        {
            paused = _paused;
            if (paused)
            {
                if (LoadedProject.Instance != null)
                {
                    RevisionControl.MarkesrApi_FlushCache();
                }
            }
        }
    }
}
