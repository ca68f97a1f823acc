/*
 * Opens a scene from folder storage, loads it in progress-reporting stages, tears it down, and
 * keeps the selection, visibility and render-list state the renderer reads. Open validates the
 * storage and version. PreLoadLocal is then iterated by the caller; it builds the memory tables,
 * collider and object wrappers and render buffers, then starts the worker thread and settles the
 * camera. Close runs close and then clean, and clears the static instance. Selection helpers edit
 * mapSelected and raise change flags. Render lists rotate between worker and main thread through a
 * locked middle buffer. The two GetObjRelativesAsync overloads share one request token, so
 * starting either one ends any earlier lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using UnityEngine;
using amazon;
using ralveto;
using vim;
using layout;
using ui;
using ui.screens;
using ui.panels.markers;
using SVG4;
using addInStuff;
using layout.anim;
using amazon.lib;
using scene;
using scene.environment;
using MP;
using Sublime;
using ViewpointWatcherService;
using SettingsManager;

#pragma warning disable 0168
#pragma warning disable 0219

public sealed partial class SceneBuilder2 : SceneBuilder
{
	/// <summary>
	/// For each authoring tool id, this finds the colliders whose evvirel_id appears in that id's
	/// relatives from sceneProps, and passes answer one list per id together with the id's position
	/// in the input. A pool thread gathers up to four lists, or fewer once about 30 ms have passed.
	/// It posts them to the main thread, which calls answer for each and then starts the next
	/// batch. If answer returns false, the chain stops.
	/// </summary>
	public override void GetObjRelativesAsync(   List<String>  authoring_tool_ids, Func<int,List<Obj>,bool> answer )
    {
        // Index of the next entry to report. Only the posted main-thread action advances it, and
        // the next worker starts only after those advances, so batches never overlap or skip
        // entries.
        int indx = 0;

        var this2 = THIS;
        // A fresh token is stored in the shared field. Every later check compares it and the
        // captured builder against the current ones, so a newer request or a replaced or closed
        // builder makes pending work return quietly.
        var requestInstance = new object();
        instanceGetObjectCollidersRelativesAsync = requestInstance;

        // Assigned null first so the lambda can refer to itself and schedule the next batch.
        Action step = null;
        step = () =>
        {
            if (indx < authoring_tool_ids.Count)
            {
                ThreadPool.QueueUserWorkItem((_state) => {
                    try
                    {
                        int tickBegin = Environment.TickCount;

                        List<List<Obj>> ress = new List<List<Obj>>();
                        for (int i = 0; i < 4; i++)
                        {
                            // The time check comes before each entry, so the first entry of a
                            // batch is always processed. For example, with 10 ids and fast lookups
                            // the batches cover 0-3, 4-7 and 8-9, and then step sees indx 10 and
                            // ends.
                            if (indx + i >= authoring_tool_ids.Count || DeltaTicks(Environment.TickCount, tickBegin) > 30) // 30ms
                            {
                                break;
                            }
                            // Checked before and after GetRelatives because that call can take a
                            // while and the scene may close in between. A return here drops the
                            // whole batch without calling answer.
                            if (this2 != THIS || instanceGetObjectCollidersRelativesAsync != requestInstance || sceneProps == null)
                            {
                                return;
                            }
                            String authoring_tool_id = authoring_tool_ids[indx + i];
                            List<long> rels = sceneProps.GetRelatives(authoring_tool_id);
                            if (this2 != THIS || instanceGetObjectCollidersRelativesAsync != requestInstance || sceneProps == null)
                            {
                                return;
                            }
                            // When no relatives are found, the list stays empty but is still
                            // added, so list positions keep matching input positions.
                            List<Obj> res = new List<Obj>();
                            if (rels != null)
                            {
                                foreach (long id in rels)
                                {
                                    // Scans every collider for each relative id. Several colliders
                                    // may share one id, and all of them are added.
                                    List<ObjectColliderMem> objs = objectsColliderList.FindAll(_obj => _obj.evvirel_id == id);
                                    if (objs != null)
                                    {
                                        foreach (ObjectColliderMem collider in objs)
                                        {
                                            res.Add(collider);
                                        }
                                    }
                                }
                            }
                            ress.Add(res);
                        }

                        // answer always runs on the main thread. The token is checked again
                        // because the queued action runs some time after the worker finished.
                        vim.MainThreadActions.Add(new System.Action( () => {
                            if (this2 != THIS || instanceGetObjectCollidersRelativesAsync != requestInstance || sceneProps == null)
                            {
                                return;
                            }
                            foreach (List<Obj> res in ress) {
                                // Passes the current index, then advances it. A false result
                                // returns before step, so no further batch is queued.
                                if (!answer(indx++, res)) {
                                    return;
                                }
                            }
                            step();
                        }));
                    } catch (System.Exception e) {
                        Log.Write(e.ToString());
                    }
                });
            }
            else return;
        };
        // Starts the first batch. With an empty list, step returns at once and answer is never
        // called.
        step();
    }

	/// <summary>
	/// Works with the same batching, cancellation, time limit and main-thread delivery as the id
	/// overload, but each selection entry supplies its own relative ids. Each item in the entry's
	/// items contributes its object_id if that is non-negative. Otherwise it goes through
	/// object_relative_index to the first identependent with a non-null compat_id in that entry's
	/// objects_info.
	/// </summary>
	public override void GetObjRelativesAsync(   List<vim.Marker.Selection>  selection_list, Func<int,List<Obj>,bool> answer )
    {
        int indx = 0;

        var this2 = THIS;
        var requestInstance = new object();
        instanceGetObjectCollidersRelativesAsync = requestInstance;

        Action step = null;
        step = () =>
        {
            if (indx < selection_list.Count)
            {
                ThreadPool.QueueUserWorkItem((_state) => {
                    try
                    {
                        int tickBegin = Environment.TickCount;

                        List<List<Obj>> ress = new List<List<Obj>>();
                        for (int i = 0; i < 4; i++)
                        {
                            if (indx + i >= selection_list.Count || DeltaTicks(Environment.TickCount, tickBegin) > 30) // 30ms
                            {
                                break;
                            }
                            if (this2 != THIS || instanceGetObjectCollidersRelativesAsync != requestInstance || sceneProps == null)
                            {
                                return;
                            }

                            List<long> rels = new List<long>();
                            foreach( vim.Marker.Selection s in selection_list[indx + i].items )
                            {
                                // A usable object_id takes priority, and continue skips the
                                // relative-index lookup for this item.
                                if ( s.object_id != null && s.object_id >= 0 )
                                {
                                    rels.Add( (long) s.object_id );
                                    continue;
                                }
                                if ( s.object_relative_index != null && s.object_relative_index >= 0 )
                                {
                                    // The relative index points into the same selection entry's
                                    // objects_info, not a scene-wide table. For example, index 2
                                    // with a first compat_id of 17L adds 17.
                                    vim.Marker.ObjectInfo inf = selection_list[indx + i].objects_info[ (int) s.object_relative_index ];
                                    foreach( vim.Marker.ObjectIdentependent ident in inf.identependents )
                                    {
                                        if ( ident.compat_id != null )
                                        {
                                            // Only a long compat_id is added; any other type is
                                            // logged and skipped. The break after the first
                                            // non-null compat_id means an item adds at most one id
                                            // through this path.
                                            if ( ident.compat_id is long )
                                            {
                                                rels.Add( (long) ident.compat_id );
                                            }
                                            else
                                            {
                                                Log.Write( "SceneBuilder2::GetObjRelativesAsync - compat_id is not long wait that long is not possible in future!" );
                                                Log.OffHighPriority();
                                            }
                                            break;
                                        }
                                    }
                                }
                            }

                            if (this2 != THIS || instanceGetObjectCollidersRelativesAsync != requestInstance || sceneProps == null)
                            {
                                return;
                            }
                            
                            // Each gathered id goes through the same full collider scan as the
                            // other overload. An entry with no usable ids still produces an empty
                            // list at its position.
                            List<Obj> res = new List<Obj>();
                            foreach (long id in rels)
                            {
                                List<ObjectColliderMem> objs = objectsColliderList.FindAll(_obj => _obj.evvirel_id == id);
                                if (objs != null)
                                {
                                    foreach (ObjectColliderMem collider in objs)
                                    {
                                        res.Add(collider);
                                    }
                                }
                            }
                            ress.Add(res);
                        }

                        vim.MainThreadActions.Add(new System.Action( () => {
                            if (this2 != THIS || instanceGetObjectCollidersRelativesAsync != requestInstance || sceneProps == null)
                            {
                                return;
                            }
                            foreach (List<Obj> res in ress) {
                                if (!answer(indx++, res)) {
                                    return;
                                }
                            }
                            step();
                        }));
                    } catch (System.Exception e) {
                        Log.Write(e.ToString());
                    }
                });
            }
            else return;
        };
        step();
    }

    /// <summary>
    /// Returns the static THIS, which the constructor sets and Close resets to null.
    /// </summary>
    public static SceneBuilder2 Instance
    {
        get
        {
            return THIS;
        }
    }
    /// <summary>
    /// Open assigns storage before the version check, so this is true after an UnsupportedVersion
    /// result as well as after a successful open.
    /// </summary>
    public override Boolean IsOpened
    {
        get
        {
            return storage != null;
        }
    }
    public vim.SceneDef sceneDef
    {
        get { return _sceneDef; }
        private set { _sceneDef = value; }
    }
    /// <summary>
    /// Returns null rather than throwing when there is no scene definition, no blob list, or the
    /// index is outside 0..Count-1.
    /// </summary>
    String getBlobPath( int index )
    {
        if ( sceneDef == null || index < 0 || sceneDef.blobs == null || index >= sceneDef.blobs.Count ){
            return null;
        }
        return sceneDef.blobs[ index ].path;
    }
    /// <summary>
    /// Called by the worker thread to publish a finished list. It swaps its list with the middle
    /// buffer instead of copying, so it goes on filling the list that was the buffer. The flag
    /// tells the main thread that new data is waiting.
    /// </summary>
    private void toRenderListBuf(){
        lock( renderListBufLock ) {
            List<ObjectMem> tmp = renderListBuf;
            renderListBuf = renderListThread;
            renderListThread = tmp;
            renderListBufChanged = true;
        }
    }
    /// <summary>
    /// Called on the main thread. It takes the middle buffer only when a new list was published,
    /// and hands back its previous renderList in exchange. It also adopts the camera pose the list
    /// was built for, which IsAviModeFrameReady compares with the live camera.
    /// </summary>
    private void fromRenderListBuf(){
        lock( renderListBufLock ) {
            if ( renderListBufChanged ) {
                List<ObjectMem> tmp = renderListBuf;
                renderListBuf = renderList;
                renderList = tmp;

                renderListCameraPosition = _renderListCameraPosition;
                renderListCameraRotation = _renderListCameraRotation;

                renderListBufChanged = false;
                // The count is reset to -1 each time a newly adopted list becomes renderList.
                _renderListLoadedCount = -1;
            }
        }
    }
    /// <summary>
    /// Acts only on a real change: it sets the mode, raises showMode_changed and calls
    /// renderDisableScreenshotRequest, the same pattern the selection helpers follow.
    /// </summary>
    private ShowMode showMode
    {
        get { return _showMode; }
        set {
            if ( _showMode != value ){
                _showMode = value;
                showMode_changed = true;
                renderDisableScreenshotRequest();
            }
        }
    }

    /// <summary>
    /// mapSelected is used as a set, with null values. Each of these three helpers raises
    /// mapSelected_changed and calls renderDisableScreenshotRequest only when the set actually
    /// changes.
    /// </summary>
    private void select( ObjectColliderMem obj )
    {
        if ( !mapSelected.containsKey( obj ) ){
            mapSelected.put( obj, null );
            mapSelected_changed = true;
            renderDisableScreenshotRequest();
        }
    }
    private void unSelect( ObjectColliderMem obj )
    {
        if ( mapSelected.containsKey( obj ) ){
            mapSelected.remove( obj );
            mapSelected_changed = true;
            renderDisableScreenshotRequest();
        }
    }
    private void unSelectAll()
    {
        if ( mapSelected.size() > 0 ){
            mapSelected.clear();
            mapSelected_changed = true;
            renderDisableScreenshotRequest();
        }
    }

    List<ObjectColliderMem> collectItems = new List<ObjectColliderMem>();

    Dictionary<ralveto.ShaderType,Material> highLightingMaterials = new Dictionary<ralveto.ShaderType, Material> ();

    object unloadCollidersMonitor = new object();

    bool checkCameraEnable = true;
    object envLock = new object();
    /// <summary>
    /// The default sun direction points straight down.
    /// </summary>
    Vector3 envFromSun = -1 * Vector3.up;
    Plane[] envFrustumPlanesClip1 = new Plane[1];
    Plane[] envFrustumPlanesClip6 = new Plane[6];
    float envFarClipPlane = 500.0f;
    float envShadowClipPlane = 500.0f;
    LinkedList<MeshMemExt> removeMeshList = new LinkedList<MeshMemExt>();
    object renderLock = new object();

    // highlighting
    private readonly Dictionary<ObjectColliderMem, BacklightObjectWrapper> backlightObjects = new Dictionary<ObjectColliderMem, BacklightObjectWrapper>();
    private readonly Dictionary<ObjectColliderMem, ObjectHighlighter.HighlightColor> backlightObjectsRequest = new Dictionary<ObjectColliderMem, ObjectHighlighter.HighlightColor>();
    private readonly List<ObjectColliderMem> backlightObjectsTmp = new List<ObjectColliderMem>();

    object renderListBufLock = new object();
    HashMapExt mapSelected = new HashMapExt();
    HashMapExt envMapSelected = new HashMapExt();

    bool _water = true;

    MaterialPropertyBlock tmpPropertyBlock = new MaterialPropertyBlock();
    List<RenderItemInstance> renderItems = new List<RenderItemInstance>();
    List<Matrix4x4> renderMatrices = new List<Matrix4x4>();

    int _renderListLoadedCount = -1;

    int updateTickPrev = -1;
    float _upadteDeltaTime = 0.1f;

    [NonSerialized]
    Dictionary<int, FileMap> fileMap = new Dictionary<int, FileMap>();
    [NonSerialized]
    List<FileMap> fileMeshList = new List<FileMap>();
    RayCast rayCast = new RayCast();
    object strategy_lock_mem = new object();
    String lightingType = String.Empty;

    QuantizedBvh.PriorityQueueFB thread_priorityStackFB = new QuantizedBvh.PriorityQueueFB();
    PriorityQueueGC thread_priorityStackGC = new PriorityQueueGC();
    QuantizedBvh.WalkerRoot thread_walkerRoot = new QuantizedBvh.WalkerRoot();
    QuantizedBvh.WalkerFrontToBackPlanes thread_walkerFrontToBackPlanes = new QuantizedBvh.WalkerFrontToBackPlanes();
    QuantizedBvh.WalkerFrontToBackPlanes thread_walkerFrontToBackPlanesShadow = new QuantizedBvh.WalkerFrontToBackPlanes();
    QuantizedBvh.WalkerFrontToBackPlanes thread_walkerFrontToBackPlanesCollider = new QuantizedBvh.WalkerFrontToBackPlanes();
    AutoResetEvent threadEvent = new AutoResetEvent( false );
    AutoResetEvent threadLoadListEvent = new AutoResetEvent( false );
    CycleList<ObjectBaseMem> threadLoadList = new CycleList<ObjectBaseMem>();
    CycleList<ObjectBaseMem> threadLoadingList = new CycleList<ObjectBaseMem>();
    HashMapExt threadMapSelected = new HashMapExt();
    HashMapExt threadMapObjSelected = new HashMapExt();
    List<MeshMemExt> threadRemoveMeshList = new List<MeshMemExt>();
    Plane[] threadFrustumPlanesClip1 = new Plane[7];
    Plane[] threadFrustumPlanesClip6 = new Plane[12];
    QuantizedBvh.WalkerMOCFrontToBackPlanes thread_walkerMOCFrontToBackPlanes = new QuantizedBvh.WalkerMOCFrontToBackPlanes();

    /// <summary>
    /// Only one builder is meant to be registered at a time, so an existing instance is closed
    /// before this one stores itself in THIS and SceneBuilder.instance. The BVH callback delegates
    /// are created once here and kept in fields.
    /// </summary>
    public SceneBuilder2()
    {
        if ( Instance != null ){
            Instance.Close();
        }
        THIS = this;
        SceneBuilder.instance = this;
        initCycleBufMem();
        threadBvhFProcessObject = new QuantizedBvh.NodeOverlapContextFunc( threadBvhFuncObject );
        threadBvhFProcessCollider = new QuantizedBvh.NodeOverlapContextFunc( threadBvhFuncCollider );
        threadBvhProcessCollider = new QuantizedBvh.NodeOverlapCallback( threadBvhCallbackCollider );
        collectBvhProcess = new QuantizedBvh.NodeOverlapCallback( collectBvhItem );
    }

    /// <summary>
    /// Calls close first to release the previous scene's runtime state. A null storage gives
    /// Failed. The version is checked after sceneDef is read from storage. Only a fully successful
    /// open subscribes RefreshCulling and applies it once at once. Because close unsubscribes
    /// first, reopening does not add a second handler.
    /// </summary>
    public ResultInfo Open( ralveto.Project project )
    {
        close();
        storage = ralveto.FolderStorage.Open( project.Prj4_FolderPath(), project.Prj4_ViewerScene_DefinitionLocalFileName() );
        if ( storage == null ){
            return new ResultInfo( Result.Failed, "failed to open project", null );
        }
        sceneDef = storage.sceneDef;
        if ( !vim.SceneDef.IsSupportedVersion( sceneDef.major_version, sceneDef.minor_version ) ){
            String message = String.Format( "Unknown scene version {0}.{1}", sceneDef.major_version, sceneDef.minor_version );
            Log.Write( "SceneBuilder2: " + message );
            return new ResultInfo( Result.UnsupportedVersion, message, null );
        }
        SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += RefreshCulling;
        RefreshCulling();
        return ResultInfo.Ok;
    }

    /// <summary>
    /// Releases the runtime state in order: unsubscribes from settings, disposes sceneProps, stops
    /// the worker thread, deletes the screenshot unless VR is forced, ends file maps, removes
    /// highlighting and closes the loaded scene. The memory tables are kept; clean drops them.
    /// </summary>
    private void close()
    {
        SettingsService.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged -= RefreshCulling;
        if ( sceneProps != null ){
            sceneProps.Dispose();
            sceneProps = null;
        }
        threadStop();
        if ( !VRManager.VRForced ){
            renderDeleteScreenshot();
        }
        FileMap_End();
        if ( aux.Singleton<ObjectHighlighter>.Instance != null ){
            aux.Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
        }
        SceneLoader.Instance.CloseLoadedScene();
        IsInstancingModeEnabled = false;
    }

    /// <summary>
    /// Drops references to every memory table, render list, BVH and load queue. Its only caller
    /// here is Close, right before THIS is cleared.
    /// </summary>
    private void clean()
    {
        textures = null;
        lightMaps = null;
        materials = null;
        meshes = null;
        colliders = null;
        objectsList = null;
        objectsColliderList = null;
        highLightingMaterials = null;
        renderList = null;
        renderListBuf = null;
        renderListThread = null;
        phasesMap = null;
        thread_priorityStackFB = null;
        thread_priorityStackGC = null;
        bvhObjects = null;
        bvhColliders = null;
        threadLoadList = null;
        threadLoadingList = null;
    }

    public override void Close()
    {
        close();
        clean();
        THIS = null;
        SceneBuilder.instance = null;
        // Runs a collection so the tables dropped by clean are reclaimed at once.
        GC.Collect();
    }

    /// <summary>
    /// Uses the DXT texture set only when the platform reports DXT support and that set is
    /// non-empty. Otherwise it uses the default textures.
    /// </summary>
    private List<vim.TextureDef> selectTexturesDef()
    {
        List<vim.TextureDef> texturesDef = sceneDef.textures;
        if ( supportedTextureFormat == SupportedTextureFormat.DXT && sceneDef.textures_dxt != null && sceneDef.textures_dxt.Count > 0 ){
            texturesDef = sceneDef.textures_dxt;
        }
        return texturesDef;
    }

    /// <summary>
    /// Drops the large definition lists once wrappers are built and the thread is running. Levels,
    /// grids, phases, blobs and version fields stay, and the properties below keep reading them.
    /// </summary>
    private void clearSceneDef()
    {
        sceneDef.tree_objects = null;
        sceneDef.tree_colliders = null;
        sceneDef.objectsCollider = null;
        sceneDef.objectsDescrip = null;
        sceneDef.colliders = null;
        sceneDef.objects = null;
        sceneDef.meshes = null;
        sceneDef.materials = null;
        sceneDef.textures = null;
        sceneDef.lightMaps = null;
        sceneDef.textures_dxt = null;
        sceneDef.textures_pvrtc = null;
    }

    /// <summary>
    /// Wrappers are created in definition order with their list position as index, so textures[i]
    /// wraps definition i. Lightmaps pass true as the second argument, which tells them apart from
    /// regular textures. This must run before clearSceneDef nulls these lists.
    /// </summary>
    private void createMemTables()
    {
        List<vim.TextureDef> texturesDef = selectTexturesDef();
        textures = new List<TextureMem>( texturesDef.Count );
        int index = 0;
        foreach( vim.TextureDef def in texturesDef ){
            textures.Add( new TextureMem( index++, false, def ) );
        }

        lightMaps = new List<TextureMem>( sceneDef.lightMaps.Count );
        index = 0;
        foreach( vim.TextureDef def in sceneDef.lightMaps ){
            lightMaps.Add( new TextureMem( index++, true, def ) );
        }

        materials = new List<MaterialMem>( sceneDef.materials.Count );
        material_counter = sceneDef.materials.Count;
        index = 0;
        foreach( vim.MaterialDef def in sceneDef.materials ){
            materials.Add( new MaterialMem( index++, def ) );
        }

        meshes = new List<MeshMem>( sceneDef.meshes.Count );
        index = 0;
        foreach( vim.MeshDef def in sceneDef.meshes ){
            meshes.Add( new MeshMem( index++, def ) );
        }

        colliders = new List<ColliderMem>( sceneDef.colliders.Count );
        foreach( vim.ColliderDef def in sceneDef.colliders ){
            colliders.Add( new ColliderMem( def ) );
        }
    }

    /// <summary>
    /// Yields progress fractions from 0 to 1 and must be iterated to the end. The stages run in
    /// this order: an optional format conversion, memory tables and root object, collider wrappers,
    /// object wrappers, props and render buffers, strategy init and the first thread step, thread
    /// start, and finally a one-second settle before the camera fix.
    /// </summary>
    public IEnumerable<float> PreLoadLocal( ralveto.Project project )
    {
        yield return 0.01f;

        // Scenes older than 1.2 are converted on a pool thread; for example 1.1 converts while 1.2
        // and 2.0 skip this. The finally block sets converted even if prepare44 throws. In that
        // case res keeps its Failed default, so loading stops with Close and the result is shown.
        if ( sceneDef.major_version == 1 && sceneDef.minor_version < 2 ){
            ProgressScreen.Information = aux.UserText.GetLocalizedString( "Converting 3D scene to the latest format. This could take some time." );
            bool converted = false;
            ResultInfo res = new ResultInfo( Result.Failed, null, null );
            ThreadPool.QueueUserWorkItem( ( _state ) => {
                try {
                    ViewerScene44 converter = new ViewerScene44();
                    res = converter.prepare44( LoadedProject.Instance, storage as ralveto.FolderStorage );
                } finally {
                    converted = true;
                }
            } );
            while ( !converted ){
                yield return updateObjectsTime;
            }
            if ( !res.IsOk ){
                Close();
                aux.Singleton<ProjectOpener>.Instance.OperationResult = res;
                aux.Singleton<ProjectOpener>.Instance.showOperationResult();
                yield break;
            }
        }

        ProgressScreen.Information = aux.UserText.GetLocalizedString( "Loading..." );
        GC.Collect();
        yield return 0.15f;

        createMemTables();
        Scene.vimRoot = new GameObject( vimRootName, typeof( Scene2 ) ).GetComponent<Scene2>();
        Shader.SetGlobalFloat( "_alphaBlendGlobal", 0.25f );
        applyEnvironment( project );
        bMakeTextureReadOnly = true;
        yield return 0.2f;

        int hashIndex = 0;
        objectsColliderList = new List<ObjectColliderMem>( sceneDef.objectsCollider44.Count );
        List<vim.ObjectColliderDef44> colliderDefs = sceneDef.objectsCollider44;
        // Each definition slot is nulled as soon as it is wrapped, so definitions can be collected
        // during the loop. A collection runs every 100000 items, at i = 0, 100000 and so on.
        // hash_index counts up from 0, so it equals the wrapper's list position.
        for ( int i = 0; i < colliderDefs.Count; i++ ){
            vim.ObjectColliderDef44 def = colliderDefs[ i ];
            colliderDefs[ i ] = null;
            if ( i % 100000 == 0 ){
                GC.Collect();
            }
            // PreCreate fills the wrapper from its definition before the use counter is
            // initialised.
            ObjectColliderMem collider = new ObjectColliderMem() { hash_index = hashIndex++ };
            collider.PreCreate( def );
            objectsColliderList.Add( collider );
            collider.InitUseCounter();
        }
        sceneDef.objectsCollider44 = null;
        colliderDefs = null;
        GC.Collect();

        hashIndex = 0;
        objectsList = new List<ObjectMem>( sceneDef.objects.Count );
        int semanticTypesCount = 0;
        if ( sceneDef.semanticTypes != null ){
            semanticTypesCount = sceneDef.semanticTypes.Count;
        }
        List<vim.ObjectDef> objectDefs = sceneDef.objects;
        for ( int i = 0; i < objectDefs.Count; i++ ){
            vim.ObjectDef def = objectDefs[ i ];
            objectDefs[ i ] = null;
            if ( i % 100000 == 0 ){
                GC.Collect();
            }
            ObjectMem obj = new ObjectMem() { hash_index = hashIndex++ };
            obj.PreCreate( this, semanticTypesCount, def );
            objectsList.Add( obj );
            obj.InitUseCounter();
        }
        sceneDef.objects = null;
        objectDefs = null;
        // Temporary pre-create data is cleared only after every object has been created.
        foreach( ObjectMem obj in objectsList ){
            obj.ClearPreCreateTmpData();
        }
        GC.Collect();
        yield return 0.25f;

        sceneProps = project.ViewerSceneOpenProps();
        FileMap_Begin();
        preWorksList = new CycleList<ObjectBaseMem>();
        worksList = new CycleList<ObjectBaseMem>();
        // The three lists that take part in the render-list rotation are preallocated to the
        // object count.
        renderList = new List<ObjectMem>( objectsList.Count );
        renderListBuf = new List<ObjectMem>( objectsList.Count );
        renderListThread = new List<ObjectMem>( objectsList.Count );
        yield return 0.3f;

        srategyInit();
        threadStep0();
        yield return 0.4f;

        threadStart();
        yield return 0.5f;

        clearSceneDef();
        // Camera checks are turned off during a 1000 ms settle while the worker thread runs.
        // Progress goes from 0.5 to 1.0, so 400 ms elapsed yields 0.5 + 0.4 * 0.5 = 0.7.
        checkCameraEnable = false;
        int wait = 1000;
        int tickBegin = Environment.TickCount;
        for ( int tick = tickBegin; DeltaTicks( tick, tickBegin ) < wait; tick = Environment.TickCount ){
            yield return 0.5f + (float) DeltaTicks( tick, tickBegin ) / wait * 0.5f;
        }
        checkCameraEnable = true;
        fixCameraStartPos();
    }

    /// <summary>
    /// Casts a downward ray from the controller position minus its center, reaching half the
    /// height. The height is raised to at least twice the radius, so radius 0.5 and height 0.8 give
    /// a height of 1.0 and a reach of 0.5. A hit at distance 0.3 gives delta -0.2, which lifts the
    /// controller by 0.2. After that, the navigation pivot is set to the center of the object BVH
    /// bounds.
    /// </summary>
    private void fixCameraStartPos()
    {
        KinematicController controller = UnityEngine.Object.FindObjectOfType( typeof( KinematicController ) ) as KinematicController;
        if ( controller != null ){
            Vector3 position = controller.transform.position - controller.center;
            Ray ray = new Ray( position, new Vector3( 0.0f, -1.0f, 0.0f ) );
            float height = controller.height;
            if ( height < 2.0f * controller.radius ){
                height = 2.0f * controller.radius;
            }
            float halfHeight = height * 0.5f;
            RaycastHitObj hit;
            if ( Raycast( ray, out hit, halfHeight, 268435199, false ) ){
                float delta = hit.distance - halfHeight;
                if ( delta <= 0.0f ){
                    position.y -= delta;
                    controller.transform.position = position + controller.center;
                }
            }
        }
        QuantizedBvh bvh = bvhObjects;
        if ( bvh != null ){
            Vector3 pivot = ( bvh.m_bvhAabbMin + bvh.m_bvhAabbMax ) * 0.5f;
            if ( Scene.vimRoot != null ){
                Scene.vimRoot.navigatePivot = pivot;
            }
        }
    }

    /// <summary>
    /// Reopens scene props after an upload, but only when props are currently open.
    /// </summary>
    public override void OnProjectUploadToCloud( ralveto.Project project )
    {
        if ( sceneProps != null ){
            sceneProps.Dispose();
            sceneProps = project.ViewerSceneOpenProps();
        }
    }

    /// <summary>
    /// Returns the size stored on the tree definition's storage, or 0 when there is no tree.
    /// </summary>
    private long memSizeQuantizedBvh( vim.TreeDef def )
    {
        if ( def == null ){
            return 0;
        }
        return def.storage.lenght;
    }

    /// <summary>
    /// Counts how many baked LOD 0 surfaces match a surface of the referenced object's LOD 0 mesh.
    /// A match needs the same start index and the same index count, where start indices are running
    /// sums of the surface index counts. With surface counts 30 and 12, the starts are 0 and 30, so
    /// baked start 30 with count 12 matches the second surface. It logs the matches against the
    /// total.
    /// </summary>
    private void testIndeces()
    {
        int equalCount = 0;
        int differentCount = 0;
        for ( int i = 0; i < objectsColliderList.Count; i++ ){
            vim.ObjectColliderDefExt ext;
            if ( !HierarchyLoader.Instance.GetExt( objectsColliderList[ i ].ext_offset_div4, out ext ) || ext.baked_mesh_info == null ){
                continue;
            }
            foreach( vim.BakedMeshInfo info in ext.baked_mesh_info ){
                if ( info.lods == null || info.lods.Count < 1 ){
                    continue;
                }
                int objectIndex = info.object_index;
                if ( objectIndex < 0 || objectIndex >= objectsList.Count ){
                    continue;
                }
                // Colliders without ext data, and baked entries without LODs or with an object
                // index outside objectsList, were skipped above and do not add to either count.
                List<vim.SurfaceDef> surfaces = objectsList[ objectIndex ].meshMem.def.lods[ 0 ].surfaces;
                foreach( vim.SurfaceInfo surfaceInfo in info.lods[ 0 ].surfaces ){
                    bool found = false;
                    int startIndex = 0;
                    for ( int n = 0; n < surfaces.Count; n++ ){
                        vim.SurfaceDef surface = surfaces[ n ];
                        if ( startIndex == surfaceInfo.start_index && surface.indicesCount == surfaceInfo.index_count ){
                            found = true;
                            break;
                        }
                        startIndex += surface.indicesCount;
                    }
                    if ( found ){
                        equalCount++;
                    } else {
                        differentCount++;
                    }
                }
            }
        }
        Log.Write( "-------------------------------------Scene backed surfaces equals {0} / {1}", equalCount, equalCount + differentCount );
    }

    public override List<vim.LevelDef> Levels
    {
        get
        {
            // Returns null when no scene is loaded instead of throwing.
            if( sceneDef == null ) return null;
            return sceneDef.levels;
        }
    }
    public override List<vim.GridDef> Grids
    {
        get
        {
            if( sceneDef == null ) return null;
            return sceneDef.grids;
        }
    }

    public override Boolean IsExistPhases
    {
        get { return sceneDef.phases != null && sceneDef.phases.Count > 0; }
    }
    public override Int32 PhasesCount
    {
        get
        {
            if ( sceneDef.phases != null ) {
                return sceneDef.phases.Count;
            }
            return 0;
        }
    }
    /// <summary>
    /// The name-to-index map is built on first use and cached in phasesMap, which clean clears.
    /// Phases with null names are left out. With duplicate names, the last index wins, so two
    /// phases named alike at 1 and 3 give 3. A null or unknown name gives -1.
    /// </summary>
    public override Int32 PhaseIndex( String phaseName )
    {
        if ( phaseName == null ){
            return -1;
        }
        if ( phasesMap == null )
        {
            phasesMap = new Dictionary<string, int>();
            if ( sceneDef.phases != null ){
                for ( int i = 0; i < sceneDef.phases.Count; ++i ){
                    vim.PhaseDef phase = sceneDef.phases[ i ];
                    if ( phase.name != null ) {
                        phasesMap[ phase.name ] = i;
                    }
                }
            }
        }
        int res = -1;
        if ( phasesMap.TryGetValue( phaseName, out res ) ){
            return res;
        }
        return -1;
    }

    /// <summary>
    /// Returns null for a negative index, an index past the end, or a scene without phases.
    /// </summary>
    public override String PhaseName( Int32 phaseIndex )
    {
        if ( phaseIndex < 0 || sceneDef.phases == null || phaseIndex >= sceneDef.phases.Count ){
            return null;
        }
        return sceneDef.phases[ phaseIndex ].name;
    }

    public override Boolean IsExistRooms
    {
        // A negative rooms index in the semantic types means the scene has no rooms.
        get { return sceneDef.roomsIndexInSemanticTypes >= 0; }
    }

    override protected void EnvClippingModeChanged()
    {
        // Only raises a flag; the work happens wherever envClippingModeChanged is read.
        envClippingModeChanged = true;
    }

    /// <summary>
    /// Does nothing when the state is unchanged. Otherwise it toggles only water objects whose
    /// instance already exists.
    /// </summary>
    void ToggleWater( Boolean enable ) {
        if ( _water == enable ){
            return;
        }
        _water = enable;
        foreach( ObjectMem obj in objectsList ){
            if ( obj.IsWater && obj.instance != null ){
                obj.instance.SetActive( enable );
            }
        }
    }

    /// <summary>
    /// Returns early when both the transparency and the culling state already match. Transparency
    /// takes priority over culling-off when the suffix is chosen, and with neither the base shader
    /// is used. Each material is switched at most once per materials_change_tick, so a material
    /// shared by several objects is handled by the first of them.
    /// </summary>
    void tryChangeShader( ObjectMem obj, bool isTransparent ) {
        if ( obj.IsTransparent == isTransparent && obj.IsCulling == IsCullingOn )
        {
            return;
        }
        obj.IsTransparent = isTransparent;
        obj.IsCulling = IsCullingOn;
        if ( obj.materialsMem == null )
        {
            return;
        }

        string newShaderSufficx = String.Empty;
        if ( isTransparent )
        {
            newShaderSufficx = TransparencyShaderSuffix;
        }
        else if ( !IsCullingOn ) 
        {
            newShaderSufficx = CullingOffShaderSuffix;
        }

        foreach( MaterialMem material in obj.materialsMem )
        {
            if ( material.change_tick != materials_change_tick )
            {
                material.change_tick = materials_change_tick;

                if( material.instance != null && material.instance.shader != null )
                {
                    string shaderName = material.instance.shader.name;

                    string suffix = String.Empty;
                    // The current suffix is found by LastIndexOf and counts only at a position
                    // above 0. For example, a base name plus the culling-off suffix, switching to
                    // transparent, loses the culling-off suffix and gains the transparency suffix.
                    int pos = shaderName.LastIndexOf( TransparencyShaderSuffix );
                    if ( pos > 0 )
                    {
                        suffix = TransparencyShaderSuffix;
                    } else {
                        pos = shaderName.LastIndexOf( CullingOffShaderSuffix );
                        if ( pos > 0 )
                        {
                            suffix = CullingOffShaderSuffix;
                        }
                    }
                    if( suffix != newShaderSufficx ){
                        if ( pos > 0 )
                        {
                            shaderName = shaderName.Remove( pos );
                        }
                        if ( newShaderSufficx != String.Empty ) {
                            shaderName += newShaderSufficx;
                        }
                        // If no shader with the new name exists, the material keeps its shader,
                        // while the object flags and change_tick are already updated.
                        Shader newShader = Shader.Find( shaderName );
                        if ( newShader != null )
                        {
                            // _uv2Step is read before the shader swap and written back afterwards,
                            // so its value carries into the new shader.
                            Vector4 tmpSave = new Vector4( 0.0f, 0.0f, 0.0f, 0.0f );
                            bool has_uv2Step = material.instance.HasProperty( "_uv2Step" );
                            if ( has_uv2Step ){
                                tmpSave = material.instance.GetVector( "_uv2Step" );
                            }
                            material.instance.shader = newShader;
                            if ( has_uv2Step ){
                                material.instance.SetVector( "_uv2Step", tmpSave );
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A null or childless state clears the selection and returns to Normal. Otherwise mapSelected
    /// ends up equal to the set of children with a non-negative index and Flags None. The mode is
    /// ExcludeSelected when that set is non-empty and Normal when it is empty.
    /// </summary>
    public void ChangeObjectsVisibility( NodeVisibility states )
    {
        if ( states == null || states.Children == null || states.Children.Count == 0 )
        {
            // all visible
            unSelectAll();
            showMode = ShowMode.Normal;
            return;
        }
        {
            HashMapExt states2 = mapSelected;

            IList<NodeState> states3 = states.Children;
            // The previous selection is cloned, so the select and unSelect calls below do not
            // change the set being walked. Whatever is left in the clone at the end was selected
            // before but is not listed now.
            states2 = states2.Clone() as HashMapExt;

            foreach( NodeVisibility node in states3 )
            {
                Int32 ind = node.Id.Index;
                if( ind >= 0 )
                {
                    if( node.Flags == vim.VisGroup.Flags.None )
                    {
                        // visible item
                        ObjectColliderMem obj = objectsColliderList[ind];
                        // Example: previous {A,B}, listed A and C. A is removed from the clone, C
                        // gets selected, and B is left in the clone. B is then unselected, giving
                        // {A,C}.
                        if( states2.containsKey( obj ) )
                        {
                            states2.remove( obj );
                        }
                        else
                        {
                            select( obj );
                        }
                    }
                }
            }

            // unselect items earlier visible
            HashMapExt.IEntry entry = states2.nextEntry( null );
            while( entry != null )
            {
                ObjectColliderMem obj = entry.getKey() as ObjectColliderMem;
                unSelect( obj );
                entry = states2.nextEntry( entry );
            }
        }

        if ( mapSelected.size() == 0 )
        {
            // all visible
            showMode = ShowMode.Normal;
            return;
        }
        showMode = ShowMode.ExcludeSelected;

    }

    public override bool IsAviModeFrameReady {
        get
        {
            // Outside AVI mode, the frame is never reported ready.
            if( !IsAviMode ) return false;

            // Ready only when the render list in use was built for a camera position within
            // updateObjectsTime of the current one and a rotation within 0.001 in Euler angles,
            // and no scene streaming is running.
            if( Vector3.Distance( renderListCameraPosition, cameraTransform.position ) < updateObjectsTime )
            {
                if( Vector3.Distance( renderListCameraRotation.eulerAngles, cameraTransform.rotation.eulerAngles ) < 0.001f )
                {
                    return !SceneStreamingInProgress;
                }
            }
            return false;
        }
    }
}
