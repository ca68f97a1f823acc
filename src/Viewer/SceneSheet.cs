using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using amazon.lib;
using aux;
using UnityEngine;
using static ralveto.Project;
using vim;
using Debug = UnityEngine.Debug;
using Document = ralveto.Project.Document;
using Input = UnityEngine.Input;
using Object = UnityEngine.Object;
using Trace = aux.Trace;

//VIM-9568
/// <summary> Class to load big tiled image into 3d scene and manipulate this.
/// Image is replaced with tiles during zoom or move actions (by terrain for example).
/// When section plane is visible the SceneSheet displays a little pink cross for positioning. The displayed 
/// cross is actually the pivot point of the sheet. The user can drag it around with the mouse cursor. Dragging   
/// the pivot point has no effect on the visibility in the Cut / 3D View.
/// If dragging the cross and holding Left Control or Right Control, the pivot point itself is moved on the sheet.
/// Otherwise the default action (i.e. positioning the sheet) is executed if user pressed left mouse button and 
/// holds on the pivot point.
/// The sheet's position is used for building a section cut view for the project. For details please see SectionPlaneModel.cs.
/// </summary>
public partial class SceneSheet : MonoBehaviour
{
    public static SceneSheet Instance { get { return aux.Singleton<SceneSheet>.Instance; } }
    private readonly List<SheetParams> zoom2sheetParams = new List<SheetParams>();

    [SerializeField]
    private float sizeKff = 0.13f;

    private class SheetParams
    {
        public Rect portRectPixels;
        public float pixels2units;
        public Vector2 tilesOffset;
        public Material maskMaterial;
        public float tileSizeInPixels;
    }

    private vim.TiledImage tiledImageDescriptor;
    private GameObject tilesContainer;
    private GameObject sceneSheetContainer;

    /// <summary> Return an image sheet description class from VimServer
    /// 	(can be null in case of vector image)
    /// </summary>
    public Sheet currentSheetDoc { get; private set; }

    /// <summary> Return an image sheet description from VimServer
    /// 	(can be null in case of vector image)
    /// </summary>
    public SSheet currentSSheet =>
        currentSheetDoc == null ? null : currentSheetDoc.sheet;

    /// <summary> Return port info from VimServer </summary>
    public SViewPort sheetPort { get; private set; }

    private VectorDocumentData DocumentDesc { get; set; }
    private VectorDocumentPageDesc PageDesc { get; set; }
    private string SheetPath { get; set; }
    private string pendingSheetUUID;
    private string pendingPortId;
    private IntPtr RenderBufferHandle { get; set; }

    /// <summary> A root transform in a hierarchy of tiles and pivot points </summary>
    private Transform tilesParentTransform;
    /// <summary> Camera transform for calculations by LoadUnload coroutine </summary>
    private Transform cameraTransform;

    private float border;
    private float fullSize;
    private float uniqueImgSize;

    private const int vectorSheetTileSizeInPixels = 256;
    private const int MaxTilesToAcquire = 8*4*4*4;
    private const int dpiForVectorSheets = 240;

    [SerializeField] private SheetPivotPin pinPrefab;

    private SheetPivotPin pivotPoint1;
    private SheetPivotPin pivotPoint2;

    private SheetPivotPin draggedPivot;

    private Vector2 pivot1OnPortUV;
    private Vector2 pivot2OnPortUV;

    private bool allowRepositionSheet;

    /// <summary> sectionDist needs by section cut to correct invalidate position when auto apply sheet rotation </summary>
    private float sectionDist;
    private int layerSectionCut;

    /// <summary>
    /// Looked up by layer name on every access, and the layer must exist. layerSheetTiles is the
    /// matching bit mask.
    /// </summary>
    private int _numSheetTiles => LayerMask.NameToLayer("SheetTiles");
    public int layerSheetTiles => 1 << _numSheetTiles;

    private TileParams[][,] tilesByZoom;
    private readonly List<TileParams> tilesData = new List<TileParams>();

    private float lastOffsetZ;
    private bool forceTilesSignUpdate;
    private float prevFov;
    private bool prevOrtho;

    // Allows selecting the best mip depending on screen or world space error
    private IBestMipSelector bestMipSelector;
    private IBestMipSelector prevBestMipSelector;
    private readonly OrthoViewBestMipSelector orthoViewBestMipSelector = new OrthoViewBestMipSelector();
    private readonly PerspectiveViewBestMisSelector perspectiveViewBestMipSelector = new PerspectiveViewBestMisSelector();

    private bool colliderEnabled;

    /// <summary> Event called when currently visible sheet / port is changed to new sheet (or when no sheet is 
    /// visible, i.e. both params are equals to null). </summary>
    public event Action<string, string, Vector3> visibleSheetChanged;
    /// <summary> Event called when SheetContainer's position had changed. </summary>
    public event Action<Vector3> positionChanged;

    /// <summary> State variable. Is any of pivot points being dragged with mouse.</summary>
    private bool _dragging;

    private Ray prevRay;
    private bool lastModeIsChangePivot;
    private Vector3 prevCamPos = Vector3.zero;
    [SerializeField] private float pow = .5f;
    private bool forceUpdateTiles = true;

    private void Awake()
    {
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        cameraTransform = UnityHelpers.Camera3d.transform;

        // create a gameObject in which the sheet will be loaded
        sceneSheetContainer = new GameObject("Scene sheet container");

        // create a term  in which all tiles will be placed
        tilesContainer = new GameObject("sheet tiles container");
        tilesContainer.SetActive(false);

        // cache a Transform component of tilesContainer
        tilesParentTransform = tilesContainer.transform;
        tilesParentTransform.SetParent(sceneSheetContainer.transform);

        StartCoroutine(UpdateTilesOffset());
        StartCoroutine(LoadUnload());
        StartCoroutine(DeferredActionsExecute());

        ProjectManager.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        ProjectManager.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        RenderBufferHandle = VectorDocumentProcessor.Instance.AcquireDocRenderBuffer();
    }

    /// <summary> Returns true when sheet is loaded (i.e. the scene sheet is actively
    ///						displaying a sheet in the view port). </summary>
    public bool IsActive()
    {
        return tilesContainer.activeSelf
            && currentSheetDoc != null
            && sheetPort != null;
    }

    /// <summary> Return true when sheet is active and visible (i.e. the scene sheet
    /// 					is displaying a sheet in the viewport and is being rendered). </summary> 
    public bool IsVisible()
    {
        return sceneSheetContainer.activeSelf && IsActive();
    }

    /// <summary> Main switch to overlay 3D view with sheet. Create scene sheet if necessary. </summary>
    public void SetSheetVisible(bool value)
    {
        sceneSheetContainer.SetActive(value);
        DispatchVisibleSheetChanged();
    }

    /// <summary> Return a hierarchy root
    /// 	(in a parent editor, path: "3DView -> VectorImage Sheet container -> sheet tiles container")
    /// </summary>
    public Transform GetSheetContainer()
    {
        return tilesParentTransform;
    }

    /// <summary> Remove the sheet from the scene (completely delete from the scene) </summary>
    public void Clear()
    {
        TilesTextureCache.Instance.ClearTextureQueue();

        DocumentDesc?.Release();
        DocumentDesc = null;
        PageDesc = null;

        // hide pivot points
        if (pivotPoint1 != null)
        {
            pivotPoint1.gameObject.SetActive(false);
        }

        if (pivotPoint2 != null)
        {
            pivotPoint2.gameObject.SetActive(false);
        }

        sectionDist = 0f;

        // remove all tiles and their resources (like textures)
        foreach (TileParams tileParams in tilesData)
        {
            // Mark the tile deleted before removing it, so visibility-change callbacks and late
            // async texture results ignore it instead of building it again.
            tileParams.deleted = true; // to avoid creating Tile again in Tile_visibilityFlags_OnStateChanged
            RemoveTile(tileParams);
        }

        tilesByZoom = null;
        tilesData.Clear();
        zoom2sheetParams.Clear();

        tilesContainer.SetActive(false);
        tilesParentTransform.localScale = Vector3.one;

        if (tiledImageDescriptor != null)
        {
            // close the tiled image
            tiledImageDescriptor.Close();
            tiledImageDescriptor = null;
        }

        if (visibleSheetChanged != null)
        {
            visibleSheetChanged(null, null, Vector3.zero);
        }
        dragging = false;
    }

    /// <summary> Enable / disable sheet positioning mode. If enabled pivot points are displayed. 
    /// 					User can drag them via mouse. </summary>
    public void ToggleSheetRepositionMode(bool value)
    {
        if (allowRepositionSheet == value) return;

        allowRepositionSheet = value;

        if (!allowRepositionSheet)
        {
            // hide pivot points
            if (pivotPoint1 != null)
            {
                pivotPoint1.gameObject.SetActive(false);
            }

            if (pivotPoint2 != null)
            {
                pivotPoint2.gameObject.SetActive(false);
            }
        }
        else if (IsActive())
        {
            CreatePivotPointsForSheetReposition();
        }
    }

    /// <summary> Calls MoveSheet if IsActive() is true. </summary>
    public void PositionSheet(Vector3 pos)
    {
        if (IsActive())
        {
            MoveSheet2Position(pos);
        }
    }

    /// <summary> Move sheet along its normal vector. </summary>
    public void MoveSheet(Vector3 delta)
    {
        tilesParentTransform.position += delta;

        if (pivotPoint1 != null) pivotPoint1.position += delta;
        if (pivotPoint2 != null) pivotPoint2.position += delta;

        sectionDist += Vector3.Dot(delta, tilesParentTransform.forward);
        SendPositionChanged();
    }

    /// <summary> Set sheet's position so that it is inside (or on border) the given position. </summary>
    private void MoveSheet2Position(Vector3 pos)
    {
        Plane plane = GetPlane();
        float distance = plane.GetDistanceToPoint(pos);
        if (distance != 0f)
        {
            Vector3 delta = distance * tilesParentTransform.forward;
            MoveSheet(delta);
        }
    }

    /// <summary> Set sheet from data from other camera (for camera mate) </summary>
    public void SetSheetFromCameraShare(string sheetUUID, string portID, Vector3 pos)
    {
        if (sheetUUID == null)
        {
            Clear();
            return;
        }

        if (IsActive() && currentSheetDoc.UUID == sheetUUID && sheetPort.Id == portID)
        {
            MoveSheet2Position(pos);
        }
        else
        {
            Sheet newSheetDoc = SheetsHelper.GetSheetDocByUUID(sheetUUID);
            if (newSheetDoc != null)
            {
                SViewPort newSheetPort = newSheetDoc.sheet.viewPorts.Find(p => p.Id == portID);
                if (newSheetPort != null)
                {
                    SetSheet(newSheetDoc, newSheetPort, pos, false);
                }
            }
        }
    }

    /// <summary> Main function to set sheet into 3D world. </summary>
    public void SetSheet(Sheet sheetDoc, SViewPort port, bool lookAtSheet = false)
    {
        Matrix4x4 viewportMatrix = SheetsHelper.GetViewportMatrix(sheetDoc, port);
        SetSheet(sheetDoc, port, viewportMatrix.MultiplyPoint(Vector3.zero), lookAtSheet);
    }
    
    public void SetSheet(Sheet sheetDoc, SViewPort port, Vector3 pos, bool lookAtSheet = false)
    {
        // In reposition mode the sheet is always cleared first, so the pins are made again for the
        // new sheet.
        if (allowRepositionSheet)
        {
            Clear();
        }

        string requestedSheetUUID = sheetDoc.UUID;
        string requestedPortId = port.Id;
        pendingSheetUUID = requestedSheetUUID;
        pendingPortId = requestedPortId;

        Action successFinalizer = () =>
        {
            if (allowRepositionSheet)
            {
                CreatePivotPointsForSheetReposition();
            }
        };

        Action<string> openSheet = newSheetPath =>
        {
            // calling this line to avoid a bug with the Window->Scene canvas,
            // when on a new application start we are open the crash dump sheet,
            // but the scene dialog is not active yet
            SetSheetVisible(true);

            if (!sheetDoc.IsVector())
            {
                // image port
                bool sheetsNotChanged = currentSSheet != null && currentSSheet.guid == sheetDoc.sheet.guid;
                if (IsActive() && sheetsNotChanged && sheetPort.Id == port.Id) // only move the sheet's position
                {
                    MoveSheet2Position(pos);
                    if (lookAtSheet)
                    {
                        LookAtSheet();
                    }

                    successFinalizer();
                    return;
                }

                //=== close the previous sheet and all its mips ===
                Clear();

                // create a tiledImageDescriptor holder class
                var newPath = vim.TiledImage.Open(newSheetPath);
                if (newPath == null)
                {
                    return;
                }

                // open a new sheet
                OpenSheet(newSheetPath, sheetDoc, port, newPath, pos, null, lookAtSheet, successFinalizer);
            }
            else
            {
                // is vector sheet

                if (SheetPath != newSheetPath && currentSheetDoc.IsVector())
                {
                    DocumentDesc?.Release();
                    DocumentDesc = null;
                }

                Debug.Log("SceneSheet: before load new sheet");

                Action<VectorDocumentProcessor.OpenResultCode,
                        VectorDocumentData,
                        VectorDocumentPageDesc>
                    openCallback =
                        (result, newDocumentDesc, newPageDesc) =>
                        {
                            // The requested UUID and port id are captured at call time. If a
                            // newer request for another sheet or port was made meanwhile, the
                            // loaded document is released and dropped.
                            if (requestedSheetUUID != pendingSheetUUID || requestedPortId != pendingPortId) // sheet was loaded too late
                            {
                                newDocumentDesc.Release();
                                Debug.Log("SceneSheet: sheet loaded too late 2");
                                return;
                            }

                            Debug.Log("SceneSheet: after load new sheet");

                            bool sheetsNotChanged = currentSSheet != null && currentSSheet.guid == sheetDoc.sheet.guid;
                            // Same sheet and port are already shown, so only move the sheet and
                            // release the duplicate document, which avoids rebuilding all tiles.
                            if (IsActive() && sheetsNotChanged && sheetPort.Id == port.Id) // only move the sheet's position
                            {
                                newDocumentDesc.Release();
                                MoveSheet2Position(pos);
                                if (lookAtSheet)
                                {
                                    LookAtSheet();
                                }

                                successFinalizer();
                                return;
                            }

                            //=== close the previous sheet and all its mips ===
                            Clear();

                            if (newPageDesc != null && newPageDesc.IsValid)
                            {
                                // Clear will release it
                                DocumentDesc = newDocumentDesc;

                                PageDesc = newPageDesc;

                                // Create the tiledImageDescriptor on the main thread
                                TiledImage mipsDescript = GenerateMipmapDataForVectorImage(newPageDesc, sheetDoc, port);

                                // open the new sheet
                                OpenSheet(newSheetPath, sheetDoc, port, mipsDescript, pos, newPageDesc, lookAtSheet, successFinalizer);
                            }
                            else
                            {
                                newDocumentDesc.Release();
                            }
                        };

                VectorDocumentProcessor.Instance.AsyncGetDocument(newSheetPath, sheetDoc.PageNumber, openCallback);
            }
        };

        Action<ResultInfo, string> onContentReceived = (result, sheetPath) =>
        {
            // Checks the same identity again for the content request, because SetSheet may be
            // called again before this asynchronous callback runs.
            if (requestedSheetUUID != pendingSheetUUID || requestedPortId != pendingPortId) // sheet was loaded too late
            {
                Debug.Log("SceneSheet: sheet loaded too late");
                return;
            }

            if (!string.IsNullOrEmpty(sheetPath)) //the file has been migrated or downloaded yourself
            {
                openSheet(sheetPath);
            }
            else
            {
                Trace.Error(UserText.ErrorOnDocumentOpen);
            }
        };

        if (!TryUseDocumentLink(onContentReceived)) RevisionControl.Prj4_RequestContent(sheetDoc.Body, ContentSubtype.ST_EDITED_FILE, onContentReceived, null, -1, 1);
    }

    //VIM-10169
    private TiledImage GenerateMipmapDataForVectorImage(VectorDocumentPageDesc pageDesc, Sheet sheetDoc, SViewPort port)
    {
        //extent in TMP docpoints
        Vector2 extent = SheetsHelper.GetRotatedExtent(pageDesc, sheetDoc);
        Rect vpRectUV = SheetsHelper.GetPortRectUV(sheetDoc.sheet, port);

        // Extents are in points (72 per inch), so this converts the port's share of the page into
        // pixels at dpiForVectorSheets. Example: 720 pt across a full-width port gives 720 * 240 /
        // 72 = 2400 px.
        int imageWidthPixels  = (int)(extent.x * vpRectUV.width  * dpiForVectorSheets / 72f);
        int imageHeightPixels = (int)(extent.y * vpRectUV.height * dpiForVectorSheets / 72f);
        int tileSize = vectorSheetTileSizeInPixels;

        // Ceiling division, so a partial tile at the edge still gets its own tile. Here the outer
        // index counts rows of height and the inner one counts columns of width, despite the
        // names.
        int tileColsCount = (imageHeightPixels + tileSize - 1) / tileSize;
        int tileRowsCount = (imageWidthPixels + tileSize - 1) / tileSize;

        int cols = tileColsCount;
        int rows = tileRowsCount;
        int mipCount = 1;
        // Add mip levels, halving the grid with rounding up, until the coarsest level holds at
        // most 16 tiles. Example: 10 x 7 tiles becomes 5 x 4 = 20, then 3 x 2 = 6, so mipCount is
        // 3.
        while (cols * rows > 16)
        {
            mipCount++;
            cols = (cols + 1) / 2;
            rows = (rows + 1) / 2;
        }

        TiledImage vectorImageMip = new TiledImage
        {
            tileSize = tileSize,
            borderSize = 0,
            width = imageWidthPixels,
            height = imageHeightPixels,
            mip = new List<TiledImage.Mip>()
        };

        int levelCols = tileColsCount;
        int levelRows = tileRowsCount;

        for (int i = 0; i < mipCount; i++)
        {
            //create mip level
            TiledImage.Mip mipRow = new TiledImage.Mip { row = new List<TiledImage.Row>() };

            for (int c = 0; c < levelCols; c++)
            {
                //create row of tiles
                TiledImage.Row tileRow = new TiledImage.Row { tileId = new List<string>() };
                for (int r = 0; r < levelRows; r++)
                {
                    //create tile name. only vector

                    string tileName = string.Format("{0} {1} {2}", i, c, r);
                    tileRow.tileId.Add(tileName);
                }

                mipRow.row.Add(tileRow);
            }

            vectorImageMip.mip.Add(mipRow);

            levelCols = (levelCols + 1) / 2;
            levelRows = (levelRows + 1) / 2;
        }

        return vectorImageMip;
    }

    //VIM-10353
    private void HandleChangedDocuments(List<DocumentChange> docChanges)
    {
        if (!IsActive() || docChanges == null || currentSheetDoc == null)
        {
            return;
        }

        int index = docChanges.FindIndex(d => d.doc.UUID == currentSheetDoc.UUID);
        if (index < 0)
        {
            return;
        }

        if ((docChanges[index].fields & DocumentProperty.ModificationTime) != DocumentProperty.None)
        {
            Clear();
        }
    }

    private void HandleRemovedSheets(List<IDocument> docChanges)
    {
        if (!IsActive() || docChanges == null || currentSheetDoc == null)
        {
            return;
        }

        if (docChanges.Exists(d => d.UUID == currentSheetDoc.UUID))
        {
            Clear();
        }
    }

    private void SendPositionChanged()
    {
        if (positionChanged != null)
        {
            positionChanged(tilesParentTransform.position);
        }
    }

    /// <summary> Update position offsets of tiles based on zoom increment and camera position.
    ///						Because of perspective projection the tiles with different zoom levels
    ///						are located on different offsets from the camera. </summary>
    private IEnumerator UpdateTilesOffset()
    {
        while (true)
        {
            if (tilesContainer.activeSelf)
            {
                int upperMip = tiledImageDescriptor.mip.Count - 1;
                // Scaled-down distance from the camera to the sheet plane along the sheet normal.
                // Coarser mips are pushed this far per level behind finer ones, so finer tiles
                // draw on top without z-fighting.
                float offsetZ = Vector3.Dot(tilesParentTransform.forward, tilesParentTransform.position - cameraTransform.position) / 1000f;

                if (offsetZ != lastOffsetZ || forceTilesSignUpdate)
                {
                    forceTilesSignUpdate = false;
                    lastOffsetZ = offsetZ;
                    for (int i = 0; i < tilesData.Count; i++)
                    {
                        GameObject tileObj = tilesData[i].sceneObj;

                        // The coarsest mip stays at offset zero; every other level is offset by
                        // (zoom - upperMip) times the step, which is negative, so finer levels end
                        // up nearer the camera.
                        if (tilesData[i].zoom < upperMip &&
                            tileObj != null)
                        {
                            // update local pos

                            Vector3 tileLocalPos = tileObj.transform.localPosition;
                            // Reset the local z before adding the new world offset; otherwise the
                            // offsets would add up on every pass.
                            tileObj.transform.localPosition = new Vector3(tileLocalPos.x, tileLocalPos.y, 0f);

                            // update world pos

                            tileObj.transform.position += tileObj.transform.forward * ((tilesData[i].zoom - upperMip) * lastOffsetZ);

                        }
                    }

                    //update pivot points

                    if (pivotPoint1 != null && pivotPoint1.gameObject.activeSelf &&
                        pivotPoint2 != null && pivotPoint2.gameObject.activeSelf)
                    {
                        // Pins get the same offset as the finest mip, so they stay in front of
                        // every tile.
                        pivotPoint1.SetOffset(-upperMip * lastOffsetZ);
                        pivotPoint2.SetOffset(-upperMip * lastOffsetZ);
                    }
                }

                yield return new WaitForSeconds(0.3f);
            }
            else
            {
                yield return new WaitForSeconds(1f);
            }
        }
    }

    private int CalcTilesCountToAcquire()
    {
        SceneBuilder2 sc2 = SceneBuilder2.Instance;
        if (sc2 == null)
        {
            return 0;
        }

        int sizeBytesForTile = tiledImageDescriptor.tileSize * tiledImageDescriptor.tileSize * 4;
        // Budget in tiles from the free memory headroom at 4 bytes per pixel, capped at
        // MaxTilesToAcquire and never below 4, so the coarsest tiles can still load when memory is
        // exhausted. Example: 256 px tiles take 262144 bytes each, so 8 MB of headroom gives 32
        // tiles.
        return Math.Max((int)Math.Min((sc2.Strategy_red_mem - sc2.Strategy_cur_mem) / sizeBytesForTile, MaxTilesToAcquire), 4);
    }

    //VIM-10153
    /// <summary> Allow delaying actions that must be executed at the end of current frame or even at the beginning of
    /// 					next frame. This is achieved through WaitForEndOfFrame used internally. </summary>
    private IEnumerator DeferredActionsExecute()
    {
        while (true)
        {
            // Only the actions present now run after the frame ends; actions added meanwhile
            // remain for the next pass.
            int count = deferredActions.Count;

            if (count > 0)
            {
                yield return new WaitForEndOfFrame();

                for (int i = 0; i < count; i++)
                {
                    deferredActions[i]();
                }

                deferredActions.RemoveRange(0, count);
            }
            else
            {
                yield return null;
            }
        }
    }

    private List<Action> deferredActions = new List<Action>();

    /// <summary> Main cycle for loading tiles from VimBuilder or HD files. </summary>
    private IEnumerator LoadUnload()
    {
        while (true)
        {
            if (tilesContainer.activeSelf && // scene sheet is visible
                    currentSSheet != null && // and image is loaded
                    SceneBuilder.Instance != null && // and builder exists
                    !AdvancedCamera.Instance.IsCoroutineRunning) // and not in transition state
            {
                float fov;

                if (UnityHelpers.Camera3d.orthographic)
                {
                    fov = UnityHelpers.Camera3d.orthographicSize * 2;
                    bestMipSelector = orthoViewBestMipSelector;
                }
                else
                {
                    fov = GetHorizontalFOV();
                    bestMipSelector = perspectiveViewBestMipSelector;
                }

                Vector3 localCamPos = tilesParentTransform.InverseTransformPoint(cameraTransform.position);
                if (bestMipSelector != prevBestMipSelector || localCamPos != prevCamPos ||
                        prevFov != fov || forceUpdateTiles)
                {
                    forceUpdateTiles = false;

                    prevCamPos = localCamPos;
                    prevFov = fov;
                    prevBestMipSelector = bestMipSelector;

                    Vector3 tilesForwardLocal = tilesParentTransform.InverseTransformVector(cameraTransform.forward);
                    bestMipSelector.SetCamera(localCamPos, tilesForwardLocal, fov);

                    //===============================================
                    #region Calculate distance for every tile

                    // 1. Calc distance for LoadUnload_byDist()
                    {
                        int upperMip = tiledImageDescriptor.mip.Count;
                        for (int i = 0; i < upperMip; i++)
                        {
                            bestMipSelector.SetSheetParams(zoom2sheetParams[i], i);

                            TileParams[,] paramsByTile = tilesByZoom[i];
                            for (int y = 0; y < paramsByTile.GetLength(0); y++)
                            {
                                for (int x = 0; x < paramsByTile.GetLength(1); x++)
                                {
                                    TileParams tileP = paramsByTile[y, x];
                                    bestMipSelector.SetTilePosition(tileP.position);

                                    tileP.priority = bestMipSelector.Priority;

                                    // The coarsest mip is always marked visible and has
                                    // priorityZoom -1, so after sorting it comes first and the
                                    // sheet never shows gaps.
                                    if (i == upperMip - 1) // visible by default: bottom mip (it is always visible as constantly loaded in cache)
                                    {
                                        tileP.Visible = true;
                                        tileP.priorityZoom = -1f;
                                    }
                                    else
                                    {
                                        tileP.priorityZoom = bestMipSelector.PriorityZoom;

                                        // 2. If any child tile is visible, keep this tile visible too
                                        if (tileP.children != null) // children tiles are higher res images that fully cover area of parent tile
                                        {
                                            int visibleChildCount = 0;
                                            for (int j = 0; j < 4; j++)
                                            {
                                                if (tileP.children[j] != null && tileP.children[j].Visible)
                                                {
                                                    visibleChildCount++;
                                                }
                                            }

                                            if (visibleChildCount > 0) // some children are visible
                                            {
                                                tileP.Visible = true;
                                                continue;
                                            }
                                        }

                                        tileP.Visible = bestMipSelector.IsTileVisible;
                                    }

                                }
                            }

                        }
                    }

                    #endregion

                    int tilesToAcquireCount = CalcTilesCountToAcquire();
                    // The sort puts visible tiles first, then lower priorityZoom (the
                    // better-matching mip), then lower priority (nearer). Only the first
                    // tilesToAcquireCount entries may keep textures.
                    tilesData.Sort();

                    // 3. Assign textures, et of visible tiles until max amount is reached
                    TilesTextureCache.Instance.ClearTextureQueue();
                    for (int i = 0; i < tilesData.Count; i++)
                    {
                        if (i < tilesToAcquireCount)
                        {
                            if (tilesData[i].Visible)
                            {
                                LoadTileImg(tilesData[i]);
                            }
                        }
                        else
                        {
                            // free up eventual remaining textures
                            RemoveTile(tilesData[i]);
                        }
                    }
                }
            }
            yield return new WaitForSeconds(0.3f);
        }
    }

    private float GetHorizontalFOV()
    {
        float verticalFOV = UnityHelpers.Camera3d.fieldOfView * Mathf.Deg2Rad;
        float horizontalFOV =
            2f * (float)Math.Atan(Mathf.Tan(verticalFOV / 2f) * UnityHelpers.Camera3d.aspect);
        return horizontalFOV * Mathf.Rad2Deg;
    }

    /// <summary> Allows seeing the sheet in the middle of 3d view at a best angle for viewing and positioning. </summary>
    private void LookAtSheet()
    {
        if (IsActive())
        {
            Vector2 vpSize = SheetsHelper.GetViewportSize_Units(sheetPort);
            float verticalFOV = UnityHelpers.Camera3d.fieldOfView * Mathf.Deg2Rad;
            float horizontalFOV = GetHorizontalFOV() * Mathf.Deg2Rad;
            float fovFit = Mathf.Max(vpSize.y / Mathf.Tan(verticalFOV * 0.5f),
                vpSize.x / Mathf.Tan(horizontalFOV * 0.5f));
            fovFit *= 0.5f;

            float borderMul = 1.3f;
            float offsetFromEyePoint = borderMul * fovFit; // half the diagonal form [-border;border, -border;border]
            Vector3 viewDir = SheetsHelper.GetPortViewDir(currentSheetDoc, sheetPort);

            Vector3 newUp = -SheetsHelper.GetPortUp(currentSheetDoc, sheetPort);

            float atRandom;

            if (Mathf.Abs(Vector3.Dot(viewDir, Vector3.up)) > 0.84f)
            {
                //turn viewDir to 30 degree
                Quaternion turn = Quaternion.AngleAxis(30f, Vector3.Cross(newUp, viewDir));
                viewDir = turn * viewDir;
                newUp = turn * newUp;
                atRandom = 0.43f;
            }
            else
            {
                atRandom = 0.57f;
            }

            newUp = AdvancedCamera.CalculateUp(viewDir);

            Vector3 centerPos = SheetsHelper.TransformPortPos2Scene(currentSheetDoc, sheetPort, new Vector2(0.5f, atRandom));
            AdvancedCamera.Instance.FlyCamera(centerPos - offsetFromEyePoint * viewDir, viewDir, newUp);
        }
    }

    private bool TryGetMatchingViewport(VectorDocumentPageDesc pageDesc,
                                        Rect portRectUV,
                                        out VectorDocumentProcessor.DocumentViewport dvp)
    {
        dvp = default(VectorDocumentProcessor.DocumentViewport);

        IEnumerable<VectorDocumentProcessor.DocumentViewport> viewports = pageDesc.GetDocumentViewports();
        if (viewports == null)
            return false;

        Vector2 extent = pageDesc.Extents;

        foreach (VectorDocumentProcessor.DocumentViewport viewport in viewports)
        {
            Vector2 a = new Vector2((float)viewport.minX / extent.x,
                                    (float)viewport.minY / extent.y);

            if ((   a - portRectUV.position).sqrMagnitude < 0.0001f)
            {
                dvp = viewport;
                return true;
            }
        }

        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private T AccessArray<T>(T[,] a, int y, int x)
    {
        return a[y, x];
    }

    private void OpenSheet(string sheetName, Sheet sheetDoc, SViewPort port, TiledImage image, Vector3 origPosition, VectorDocumentPageDesc pageDesc, bool lookAtSheet = false, Action successFinalizer = null)
    {
        if (sheetDoc.sheet?.outline == null)
        {
            return;
        }

        if (image == null)
        {
            return;
        }

        tiledImageDescriptor = image;
        SheetPath = sheetName;
        if (tiledImageDescriptor.mip == null)
        {
            Debug.Log("TiledImage with name: " + image.Name + " has null mip list.");
            return;
        }

        //=== Assign all fields ===
        currentSheetDoc = sheetDoc;
        sheetPort = port;

        //=== Cache some values ===
        bool isVector = sheetDoc.IsVector();

        Rect portRectUV = SheetsHelper.GetPortRectUV(sheetDoc.sheet, port);
        float? scaleFromDocumentViewport = null;
        if (isVector && port.creationType != SViewPort.CreationType.AUTO_ASSISTED)
        {
            VectorDocumentProcessor.DocumentViewport matchingViewport;
            if (TryGetMatchingViewport(pageDesc, portRectUV, out matchingViewport))
            {
                scaleFromDocumentViewport = (float)matchingViewport.scaleX;
            }

            Debug.Log($"scaleFromDocumentViewport = {scaleFromDocumentViewport}");
        }

        int tileSize = tiledImageDescriptor.tileSize;
        uniqueImgSize = tileSize - 2 * tiledImageDescriptor.borderSize;
        border = 2 * tiledImageDescriptor.borderSize;
        fullSize = uniqueImgSize + 2 * border;
        
        //=== Allocate data structures ===
        tilesByZoom = new TileParams[tiledImageDescriptor.mip.Count][,];

        //=== Create all tiles with indices ===
        int parentMinTileX = 0;
        int parentMinTileY = 0;

        for (int zoom = 0; zoom < tiledImageDescriptor.mip.Count; zoom++)
        {
            //get sheet params
            SheetParams sheetParams = GetSheetParams(tiledImageDescriptor, zoom, port, 
                portRectUV, isVector, scaleFromDocumentViewport);
            zoom2sheetParams.Add(sheetParams);
            //one tile's breadth in real-world units
            float tileBreadth = sheetParams.pixels2units * tileSize;

            int maxNumRows = tiledImageDescriptor.mip[zoom].row.Count;
            int maxNumTilesInRow = tiledImageDescriptor.mip[zoom].row[0].tileId.Count;

            // Only the tiles that overlap the port's pixel rectangle are created, clamped to the
            // tile grid of this mip.
            int minTileNum_x = Math.Max((int)(sheetParams.portRectPixels.xMin / tileSize), 0);
            int minTileNum_y = Math.Max((int)(sheetParams.portRectPixels.yMin / tileSize), 0);

            int maxTileNum_x = Math.Min(Mathf.CeilToInt(sheetParams.portRectPixels.xMax / tileSize), maxNumTilesInRow);
            int maxTileNum_y = Math.Min(Mathf.CeilToInt(sheetParams.portRectPixels.yMax / tileSize), maxNumRows);

            int numRenderedColumns = maxTileNum_x - minTileNum_x;
            int numRenderedRows = maxTileNum_y - minTileNum_y;

            tilesByZoom[zoom] = new TileParams[numRenderedRows, numRenderedColumns];

            TileParams[,] parentTiles = (zoom > 0) ? tilesByZoom[zoom - 1] : null;

            int parentUpperY = (zoom > 0) ? parentTiles.GetUpperBound(0) : 0;
            int parentUpperX = (zoom > 0) ? parentTiles.GetUpperBound(1) : 0;

            Vector2 renderRectSizeOnSheet = Vector2.zero;
            Vector2 vecRectMin = Vector2.zero;
            if (isVector)
            {
                // For vector sheets this is the size of the whole page in pixels at this mip: the
                // port's pixel size divided by the port's UV share, then halved once per level.
                renderRectSizeOnSheet = new Vector2((int)(tiledImageDescriptor.width / portRectUV.width) >> zoom,
                                                    (int)(tiledImageDescriptor.height / portRectUV.height) >> zoom);

                // V runs from the top, so the port's y origin is flipped before computing where
                // the page starts relative to the port.
                Vector2 portOriginInImage = new Vector2(portRectUV.position.x, 1f - portRectUV.position.y);
                vecRectMin = -renderRectSizeOnSheet * portOriginInImage;
            }

            for (int y = 0; y < numRenderedRows; y++)
            {
                for (int x = 0; x < numRenderedColumns; x++)
                {
                    string tileName = tiledImageDescriptor.mip[zoom].row[y + minTileNum_y].tileId[x + minTileNum_x];
                    TileParams tile = new TileParams
                    {
                        zoom = zoom,
                        x = x + minTileNum_x,
                        y = y + minTileNum_y,
                        tileID = tileName
                    };

                    // position itself
                    tile.position = new Vector2(0.5f + tile.x, 0.5f + tile.y) * tileBreadth +
                                    sheetParams.tilesOffset;

                    // create a onStateChangedEvent common facility
                    tile.visibilityFlags.OnChanged += (v => Tile_visibilityFlags_OnStateChanged(tile, v));

                    if (isVector)
                    {
                        Vector2 renderRectPos = new Vector2(-x * tileSize, (1 + y) * tileSize);
                        renderRectPos += vecRectMin;
                        tile.renderRect = new Rect(renderRectPos, renderRectSizeOnSheet);
                    }

                    // link between parent and its children tiles
                    if (zoom > 0)
                    {
                        // A tile at (x, y) corresponds to the tiles at (2x, 2y) through (2x+1,
                        // 2y+1) one level finer, shifted by that level's minimum tile index. Each
                        // child link is set only when its index passes the bound checks.
                        int parentTileIndexX = (x + minTileNum_x << 1) - parentMinTileX;
                        int parentTileIndexY = (y + minTileNum_y << 1) - parentMinTileY;

                        tile.children = new TileParams[4];
                        if (parentTileIndexY >= 0 && parentTileIndexX >= 0)
                            tile.children[0] = AccessArray(parentTiles, parentTileIndexY, parentTileIndexX);

                        if (parentTileIndexY + 1 < parentUpperY && parentTileIndexX >= 0)
                            tile.children[1] = AccessArray(parentTiles, parentTileIndexY + 1, parentTileIndexX);

                        if (parentTileIndexY + 1 < parentUpperY && parentTileIndexX + 1 < parentUpperX)
                            tile.children[2] = AccessArray(parentTiles, parentTileIndexY + 1, parentTileIndexX + 1);

                        if (parentTileIndexY >= 0 && parentTileIndexX + 1 < parentUpperX)
                            tile.children[3] = AccessArray(parentTiles, parentTileIndexY, parentTileIndexX + 1);
                    }

                    tilesData.Add(tile);

                    tilesByZoom[zoom][y, x] = tile;
                }
            }

            parentMinTileX = minTileNum_x;
            parentMinTileY = minTileNum_y;
        }

        tilesContainer.SetActive(true);
        // Reset the rotation before applying the port transform, so nothing remains from the
        // previous sheet's orientation.
        tilesParentTransform.rotation = Quaternion.identity;
        SheetsHelper.SetTransformFromPort(currentSheetDoc, sheetPort, tilesParentTransform);
        MoveSheet2Position(origPosition);

        if (successFinalizer != null)
        {
            successFinalizer();
        }

        DispatchVisibleSheetChanged();

        forceTilesSignUpdate = true;
        SectionPlaneModel.Instance.UseSheet(GetSheetContainer());

        forceUpdateTiles = true;

        if (lookAtSheet)
        {
            LookAtSheet();
        }
    }

    private void DispatchVisibleSheetChanged()
    {
        if (visibleSheetChanged != null)
        {
            if (IsVisible())
            {
                visibleSheetChanged(currentSheetDoc.UUID, sheetPort.Id, tilesParentTransform.position);
            }
            else
            {
                visibleSheetChanged(null, null, Vector3.zero);
            }
        }
    }

    /// <summary> Handle texture / appearance loading and unloading for tile. </summary>
    private void Tile_visibilityFlags_OnStateChanged(TileParams tileParams, bool state)
    {
        if (tileParams.deleted) return;

        if (state)
        {
            //BoolWithEvent state changed from false to true => create Tile's GameObject and load texture
            if (tileParams.sceneObj == null)
            {
                CreateTile(tileParams); // create gameObject and load texture
            }

            if (tileParams.sceneObj != null) // may not yet be created
            {
                tileParams.sceneObj.SetActive(true);
                // The material getter makes a separate instance per renderer, and that instance
                // takes the tile texture.
                Material mat = tileParams.sceneObj.GetComponent<MeshRenderer>().material;
                if (mat != null)
                {
                    mat.mainTexture = tileParams.texture; // texture may be null
                }
            }
        }
        else
        {
            if (tileParams.sceneObj != null)
            {
                tileParams.sceneObj.SetActive(false);
            }
        }
    }

    /// <summary> Get a plane in scene world space in which the whole sheet's image is located. </summary>
    public Plane GetPlane()
    {
        return new Plane(tilesParentTransform.forward, tilesParentTransform.position);
    }

    private static SheetParams GetSheetParams(TiledImage tiledImageDescriptor, int zoom,
                                               SViewPort sheetPort, Rect portRect, bool isVector,
                                               float? scaleFromDocumentViewport)
    {
        //===get some sheet params===
        Vector2 portMin, portMax;
        SheetsHelper.GetPortMinMax_Raw(sheetPort, out portMin, out portMax);
        float portScaleFactor = SheetsHelper.GetViewportScale(sheetPort);

        portMin *= portScaleFactor;

#pragma warning disable 162
        float scale;
        Vector2 sheetSize;

        // The scale from a matching document viewport, when found, takes precedence over the
        // port's own scale factor.
        scale = scaleFromDocumentViewport ?? portScaleFactor;
        Vector2 terrainSizeOnSheet = SheetsHelper.GetViewportSize_Raw(sheetPort) * scale;

        //calc port rect in pixels for one of mips
        Vector2 rectMin = Vector2.zero;
        if (isVector)
        {
            sheetSize = new Vector2(tiledImageDescriptor.width >> zoom, tiledImageDescriptor.height >> zoom);
            rectMin = new Vector2(0f, 0f); // do not change anything, because picture is rescalable
        }
        else
        {
            // For raster sheets the port covers only part of the image, so both the size and the
            // origin are scaled by portRect.
            Vector2 sheetByMip = new Vector2(tiledImageDescriptor.width >> zoom, tiledImageDescriptor.height >> zoom);
            sheetSize = sheetByMip * portRect.size;
            rectMin = portRect.position * sheetByMip;
        }
#pragma warning restore 162

        // World units per pixel at this mip, taken from the width only. Example: 10 units across
        // 2000 px gives 0.005.
        float pixels2units = terrainSizeOnSheet.x / sheetSize.x;

        Vector2 tilesOffset = -rectMin * pixels2units + portMin;

        Rect portRectPixels = new Rect(rectMin, sheetSize);
        Material maskMaterial = new Material(Shader.Find("Custom/Mask"));

        int tileSizeInPixels = tiledImageDescriptor.tileSize;

        return new SheetParams
        {
            pixels2units = pixels2units,
            portRectPixels = portRectPixels,
            tilesOffset = tilesOffset,
            maskMaterial = maskMaterial,
            tileSizeInPixels = tileSizeInPixels
        };
    }

    /// <summary> Check if texture has been loaded for given tile. </summary>
    private void LoadTileImg(TileParams tileParams)
    {
        if (!tileParams.TextureLoaded)
        {
            //download new tile
            if (currentSheetDoc.IsVector())
            {
                UseVectorImage(tileParams);
            }
            else
            {
                UseImage(tileParams);
            }

        }
    }

    /// <summary> Destroy Tile's GameObject and unload tile's texture. </summary>
    private void RemoveTile(TileParams tileParams)
    {
        // delete gameObject
        if (tileParams.sceneObj != null)
        {
            Destroy(tileParams.sceneObj);
            tileParams.sceneObj = null;
        }

        // delete texture
        UnloadTexture(tileParams);
    }

    /// <summary> Unload tile's texture on memory. </summary>
    private void UnloadTexture(TileParams tileParams)
    {
        if (tileParams.texture != null)
        {
            // delete texture
            tileParams.texture = null;
            string tileName = tiledImageDescriptor.mip[tileParams.zoom].row[tileParams.y].tileId[tileParams.x];
            TilesTextureCache.Instance.RemoveTileTextureFromCache(currentSSheet.guid, tileName);
        }
    }
    
    /// <summary> Creates the tile's GameObject (that has texture, mesh and collider) 
    /// 					and adds it to tree's container. </summary>
    private void CreateTile(TileParams tileParams)
    {
        if (currentSSheet == null)
        {
            return;
        }

        int tileY = tileParams.y;
        int tileX = tileParams.x;
        int tileZoom = tileParams.zoom;

        SheetParams sheetParams = zoom2sheetParams[tileZoom];
        //one tile's breadth in pixels
        float tileBreadth = sheetParams.tileSizeInPixels;

        //calc tile rect in Sheet's local space
        Rect tileRect = new Rect(tileX * tileBreadth, tileY * tileBreadth, tileBreadth, tileBreadth);

        //calc intersection
        Rect intersection = Intersect(tileRect, sheetParams.portRectPixels);

        //if no intersection then skip this tile
        if (intersection.height <= 0f || intersection.width <= 0f)
        {
            return;
        }

        //calc additional rectangle offset
        Vector2 intersOffset = Vector2.zero;
        if (intersection.width < tileBreadth)
        {
            intersOffset.x = Math.Max(sheetParams.portRectPixels.x - tileRect.x, 0f);
        }

        if (intersection.height < tileBreadth)
        {
            intersOffset.y = Math.Max(sheetParams.portRectPixels.y - tileRect.y, 0f);
        }

        // UVs cover only the part of the tile inside the port, skipping half of the padding at the
        // tile edges. fullSize is the padded tile size.
        Rect unormRect = new Rect
        {
            size = intersection.size / fullSize,
            position = (intersOffset + new Vector2(border / 2, border / 2)) / fullSize
        };

        if (currentSheetDoc.IsVector())
        {
            // Revert V
            unormRect.Set(
                unormRect.x,
                1f - unormRect.y,
                unormRect.width,
                -unormRect.height);
        }

        Vector2 sheetTileSize = intersection.size * sheetParams.pixels2units;

        // ========== create Mesh

        GameObject tileObj = CreateTileObj(sheetTileSize, unormRect, tileZoom);

        MeshCollider tileCollider = null;

        {
            {
                // Each mip gets its own group of render queue values, so finer mips draw later.
                // The mask copy takes the next slot so it draws after its own tile.
                int idx = 3010 + tileZoom * 4;
                tileObj.GetComponent<Renderer>().material.renderQueue = idx;

                GameObject newChild = Instantiate(tileObj);
                newChild.transform.parent = tileObj.transform;
                newChild.transform.localPosition = new Vector3(0, 0, 0);

                newChild.GetComponent<Renderer>().material = sheetParams.maskMaterial;
                newChild.GetComponent<Renderer>().material.renderQueue = idx + 1; // front renderQueue from last piece

                tileCollider = newChild.AddComponent<MeshCollider>();
                tileCollider.gameObject.layer = _numSheetTiles;
                tileCollider.enabled = colliderEnabled;

                tileParams.sceneObj = tileObj;
                tileParams.collider = tileCollider; // store tile's collider for disabling / enabling further
            }

            // ========== position created object in world space

            tileObj.name = $"{tileZoom}, [{tileX}, {tileY}]";

            // put to parent node
            tileObj.transform.SetParent(tilesParentTransform, false);

            Vector3 tileLocalPos =
                sheetParams.tilesOffset +
                ((Vector2)tileRect.position + intersOffset) * sheetParams.pixels2units;
            int hiRenderQueue = zoom2sheetParams.Count - 1;
            // Uses the same depth offset as UpdateTilesOffset, so a new tile fits in before the
            // next offset pass runs.
            tileLocalPos.z = lastOffsetZ * (tileZoom - hiRenderQueue);
            tileObj.transform.localPosition = tileLocalPos;
            tileObj.transform.localRotation = Quaternion.identity;
        }
    }

    public void ToggleCollisionMode(bool colliderEnabled)
    {
        this.colliderEnabled = colliderEnabled;

        for (int i = 0; i < tilesData.Count; i++)
        {
            Collider col = tilesData[i].collider;
            if (col != null)
            {
                col.enabled = colliderEnabled;
            }
        }
    }

    public static Rect Intersect(Rect rect, Rect borders)
    {
        return new Rect(rect)
        {
            max = new Vector2(
                Mathf.Min(rect.max.x, borders.max.x),
                Mathf.Min(rect.max.y, borders.max.y)
            ),
            min = new Vector2(
                Mathf.Max(rect.min.x, borders.min.x),
                Mathf.Max(rect.min.y, borders.min.y)
            )
        };
    }

    private void UseImage(TileParams tileParams)
    {
        Action<Texture2D> tileOnFinish = GetOnTileFinishedAction(tileParams);
        TilesTextureCache.Instance.GetTexture(tiledImageDescriptor, currentSSheet.guid, tileParams.tileID, tileOnFinish);
    }

    private void UseVectorImage(TileParams tileParams)
    {
        Action<Texture2D> doOnFinished = GetOnTileFinishedAction(tileParams);

        int tilesize = tiledImageDescriptor.tileSize;
        Rect rect = tileParams.renderRect;
        int rotation = currentSheetDoc.Rotation;

        Func<Action<Texture2D>, Texture2D> onAquire = (onRendered) =>
        {
            //VIM-10356
            if (!tileParams.Visible || tileParams.deleted)
            {
                onRendered(null);
                return null;
            }

            Texture2D tex = VectorDocumentProcessor.Instance.AcquireNewTexture(tilesize, tilesize);

            Action<VectorDocumentProcessor.RenderToken> renderAction = CreateRenderTask(rect, rotation, tex);
            VectorDocumentProcessor.Instance.AsyncRenderQueued(renderAction, tex,
                t => onRendered(tex));

            return tex; // Note: not yet painted
        };

        TilesTextureCache.Instance.GetTextureQueued(currentSSheet.guid, tileParams.tileID, onAquire, VectorDocumentProcessor.Instance.CancelRender, doOnFinished);
    }

    /// <summary> Create the main sheet rendering task. </summary>
    private Action<VectorDocumentProcessor.RenderToken> CreateRenderTask(Rect sheetRect, int rotation, Texture texture)
    {
        var bufferParams = new VectorDocumentProcessor.ImageBufferParams
        {
            pageHandle = PageDesc.Handle,
            left = (int)sheetRect.xMin,
            top = (int)sheetRect.yMin,
            width = (int)sheetRect.width,
            height = (int)sheetRect.height,
            rotation = rotation,

            textureWidth = texture.width,
            textureHeight = texture.height,
            texturePointer = texture.GetNativeTexturePtr(),
            flags = VectorDocumentProcessor.ERenderFlags.ForceRedraw |
                    VectorDocumentProcessor.ERenderFlags.Clear,
            destX = 0,
            destY = 0,
            destWidth = texture.width,
            destHeight = texture.height
        };

        return rt =>
        {
            // The render runs later; it is skipped if the token was cancelled or the page was
            // closed or replaced since the task was created.
            if (!rt.IsValid || !PageDesc.IsValid || bufferParams.pageHandle != PageDesc.Handle)
                return;

            bool yFlip = true;
            VectorDocumentProcessor.Instance.DoRender(RenderBufferHandle, bufferParams, ref yFlip);
        };
    }

    /// <summary> Action to be executed when texture has been created in async mode. </summary>
    /// <remarks> You must cache the sheetId of current mounted sheet. If, for example, the main thread set Load/Free properties to true/false,
    ///	the sheetId is changed but the texture from cache is still loading. </remarks>
    private Action<Texture2D> GetOnTileFinishedAction(TileParams tileParams)
    {
        string sheetGuid = currentSSheet.guid;

        // The sheet guid is captured now, so a late result removes its texture from the cache of
        // the sheet it was loaded for.
        return (tex) =>
        {
            //if result of async load action is loaded succesfully and on time, then assing it to tile
            if (!tileParams.deleted)
            {
                tileParams.texture = tex; // this is final tile's image that is derived from the VimBuilder server
                if (tileParams.Visible)
                {
                    DisableScreenshot.Call();
                }
            }
            else // if async load is to late
            {
                TilesTextureCache.Instance.RemoveTileTextureFromCache(sheetGuid, tileParams.tileID);
            }
        };
    }

    /// <summary> Create tile GameObject (consists of MeshFilter and MeshRenderer components). </summary>
    /// <returns> Return newly created GameObject that has name "tile". </returns>
    private GameObject CreateTileObj(Vector2 size, Rect uv, int mip)
    {
        GameObject tileObj = new GameObject("tile");

        //add plane's mesh for picture and put all directions on it
        tileObj.AddComponent<MeshFilter>().mesh = CreatePlane(size, uv);

        //prepare the renderer... do not cast shadows
        MeshRenderer mr = tileObj.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.material.shader = Shader.Find("Custom/SheetShader");
        
        return tileObj;
    }

    /// <summary> Generate a plane mesh from the following parameters: 'size' - mesh size in Units, 
    /// 'uv' - mesh texture coordinates. </summary>
    public static Mesh CreatePlane(Vector2 size, Rect uv)
    {
        Mesh plane = new Mesh
        {
            vertices = new[]
            {
                new Vector3(0                                            , 0                                            , 0),
                new Vector3(             size.x                            , 0                                            , 0),
                new Vector3(             size.x                            , size.y                                       , 0),
                new Vector3(0                                            , size.y                                       , 0)
            },

            uv = new[]
            {
                new Vector2(uv.x                                         , uv.y                                         ),
                new Vector2(uv.x + uv.width                              , uv.y                                         ),
                new Vector2(uv.x + uv.width                              , uv.y + uv.height                             ),
                new Vector2(uv.x                                         , uv.y + uv.height                             )
            },

            triangles = new[]
            {
                0, 1, 2, 0, 2, 3,//one side

                3, 2, 0, 2, 1, 0 //another side
            }
        };

        plane.RecalculateNormals();
        return plane;
    }

    /// <summary> Instantiate two pivot points and display them on top of the corners of image for sheet positioning. </summary>
    private void CreatePivotPointsForSheetReposition()
    {
        // no matter from which mip we get viewport, because it is not published to port
        if (pivotPoint1 == null || pivotPoint2 == null)
        {
            SheetPivotPin pin = Instantiate(pinPrefab, Vector3.zero, Quaternion.identity);
            pin.gameObject.SetActive(false);

            pin.SetDrag(false);
            pin.SetMode(true);

            pivotPoint1 = pin;

            pin = Instantiate(pinPrefab, Vector3.zero, Quaternion.identity);
            pin.gameObject.SetActive(false);
            
            pin.SetDrag(false);
            pin.SetMode(true);

            pivotPoint2 = pin;
        }

        Vector2 vecMin, vecMax;
        SheetsHelper.GetPortMinMax_Units(sheetPort, out vecMin, out vecMax);

        // The pins are placed with unit scale, because the port bounds in units already include
        // the crop scale. Any scale from earlier drags is put back afterwards.
        Vector3 prevScale = tilesParentTransform.localScale;
        tilesParentTransform.localScale = Vector3.one;
        
        pivotPoint1.position = tilesParentTransform.TransformPoint(vecMin);
        pivotPoint2.position = tilesParentTransform.TransformPoint(vecMax);

        tilesParentTransform.localScale = prevScale;

        pivotPoint1.gameObject.SetActive(true);
        pivotPoint2.gameObject.SetActive(true);

        pivotPoint1.transform.forward = tilesParentTransform.forward;
        pivotPoint2.transform.forward = tilesParentTransform.forward;

        // The pins start at the port corners: pivot1 at UV (0, 0), pivot2 at UV (1, 1).
        pivot1OnPortUV.Set(0, 0);
        pivot2OnPortUV.Set(1, 1);
    }

    private bool dragging
    {
        get { return _dragging; }
        set
        {
            if (_dragging != value)
            {
                _dragging = value;
                //disable camera navigation
                SettingsService.Instance.CurrentSettings.NavigationEnable = !IsDragging();
            }
        }
    }

    public bool IsDragging()
    {
        return dragging;
    }

    /// <summary> For sheet positioning.
    /// 	1. Do raycast (only for pivot points).
    /// 	2. If mouse has been clicked on pivot, then mode will depend on current state (see IsChangePivotsMode()).
    /// 	3. If is being dragged by user a pivot point - handle the action. 
    /// </summary>
    private void Update()
    {
        if (!IsActive()) return;

        if (!allowRepositionSheet) return;

        bool pivotChangeMode = IsChangePivotsMode();

        if (Input.GetMouseButtonDown(0))
        {
            // on mouse click: check if we hit the sheet
            SheetPivotPin hitPin = GetSheetManipulator();
            if (hitPin != null)
            {
                draggedPivot = hitPin;
                draggedPivot.SetDrag(true);
                dragging = true;
            }
        }

        if (Input.GetMouseButton(0))
        {
            if (draggedPivot != null) // if dragged a pivot point
            {
                if (pivotChangeMode)
                {
                    RepositionPivotPoint(draggedPivot);
                }
                else
                {
                    RepositionSheet(draggedPivot);
                }
            }
        }
        if (Input.GetMouseButtonUp(0))
        {
            if (draggedPivot != null)
            {
                draggedPivot.SetDrag(false);
            }
            dragging = false;
            draggedPivot = null;
        }

        //scale pivot point markers based on distance to them from eyepoint
        UpdatePivotSize(pivotPoint1);
        UpdatePivotSize(pivotPoint2);

        if (lastModeIsChangePivot != pivotChangeMode)
        {
            lastModeIsChangePivot = pivotChangeMode;
            pivotPoint1.SetMode(!pivotChangeMode);
            pivotPoint2.SetMode(!pivotChangeMode);
            DisableScreenshot.Call();
        }
    }

    private bool IsChangePivotsMode()
    {
        return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    }

    /// <summary> Send a ring (fake ray in perspective mode) from the current
    /// 					mouse position in the direction of view through both
    /// 					pivot points and look if it hit one pivot point. Returns gameobject of hit pivot. </summary>
    private SheetPivotPin GetSheetManipulator()
    {
        if (UnityHelpers.Camera3d == null) return null;

        if (pivotPoint1 == null && pivotPoint2 == null) return null;

        RaycastHit hit;
        // Only the sectionCut layer is hit-tested, so the pin spheres are assumed to be on that
        // layer.
        if (Physics.Raycast(UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition),
                out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut ))
        {
            // if we hit some point we check if it corresponds to one of the pivot points 
            // (movePoint1 and movePoint2)
            if (pivotPoint1 != null && hit.collider.gameObject == pivotPoint1.sphere)
            {
                return pivotPoint1;
            }
            else if (pivotPoint2 != null && hit.collider.gameObject == pivotPoint2.sphere)
            {
                return pivotPoint2;
            }
        }

        return null; // nothing was hit
    }

    private void RepositionPivotPoint(SheetPivotPin pivot)
    {
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);

        // ===========================================================
        Vector3 intersection;
        if (!TransformPositionForPin(ray, out intersection))
            return;

        Vector3 localPoint = tilesParentTransform.InverseTransformPoint(intersection);
        //needs for correct shift of pivot points with sheet's plane
        Vector2 portVecMin, portVecMax;
        SheetsHelper.GetPortMinMax_Units(sheetPort, out portVecMin, out portVecMax);
        // The bounds are divided by the uniform scale of the sheet, to work in the same local
        // space as the point.
        portVecMin /= tilesParentTransform.localScale.x;
        portVecMax /= tilesParentTransform.localScale.x;
        // UV of the point measured from the max corner, clamped to the range 0 to 1. pivot1 stores
        // its complement, so both values are measured from the min corner.
        Vector2 portUVConvert = portVecMax - new Vector2(localPoint.x, localPoint.y);
        Vector2 portUVDelim = portVecMax - portVecMin;
        portUVConvert.Set(
            Mathf.Clamp01(portUVConvert.x / portUVDelim.x),
            Mathf.Clamp01(portUVConvert.y / portUVDelim.y));
        
        if (pivot == pivotPoint1)
        {
            pivot1OnPortUV = Vector2.one - portUVConvert;
        }
        else
        {
            pivot2OnPortUV = portUVConvert;
        }
        
        localPoint.Set(
            Mathf.Clamp(localPoint.x, portVecMin.x, portVecMax.x),
            Mathf.Clamp(localPoint.y, portVecMin.y, portVecMax.y),
            localPoint.z);

        // ===========================================================
        DisableScreenshot.Call();
        pivot.position = tilesParentTransform.TransformPoint(localPoint);
    }
    
    private bool TransformPositionForPin(Ray ray, out Vector3 pos)
    {
        pos = Vector3.zero;

        var plane = GetPlane();

        float distance;
        if (!plane.Raycast(ray, out distance))
            return false;

        pos = ray.origin + ray.direction * distance;

        return true;
    }

    private void RepositionSheet(SheetPivotPin pivot)
    {
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);

        // Nothing is done while the mouse ray is unchanged, so a held button without movement does
        // not change the scale again.
        if (prevRay.Equals(ray))
            return;

        prevRay = ray;

        Vector3 intersection;
        if (!TransformPositionForPin(ray, out intersection))
            return;

        DisableScreenshot.Call();

        // The pin-to-pin vector before and after the move gives the rotation angle (acos of the
        // normalised dot product, sign from the triple product with the port normal) and the scale
        // from the length ratio.
        Vector3 p2 = pivotPoint2.position - pivotPoint1.position;
        Vector3 prevPivot = pivotPoint1.position;

        pivot.position = intersection;

        Vector3 p3 = pivotPoint2.position - pivotPoint1.position;
        Vector3 dP = pivotPoint1.position - prevPivot;

        float len3 = p3.magnitude;
        float len2 = p2.magnitude;
        float len = len2 * len3;

        Matrix4x4 vpMatrix = SheetsHelper.GetViewportMatrix(currentSheetDoc, sheetPort);
        Vector3 axisX = (Vector3)vpMatrix.GetColumn(0);
        Vector3 axisY = (Vector3)vpMatrix.GetColumn(1);
        Vector3 axisZ = (Vector3)vpMatrix.GetColumn(2);
        Vector3 center = (Vector3)vpMatrix.GetColumn(3);

        Vector3 portNormal = axisY;

        float cos = Vector3.Dot(p2, p3) / len;
        //determinant
        float det = Vector3.Dot(Vector3.Cross(p2, p3), portNormal);

        //angle between vectors
        float angleSin = Mathf.Acos(Mathf.Clamp(cos, -1f, 1f)) * Mathf.Sign(det);

        float yCosDir = Vector3.Dot(portNormal, axisX);
        float yCosDirY = Vector3.Dot(portNormal, axisY);
        float yCosDirZ = Vector3.Dot(portNormal, axisZ);

        //scale by UV
        Vector2 vecMin, vecMax;
        SheetsHelper.GetPortMinMax_Units(sheetPort, out vecMin, out vecMax);
        Vector2 pivotColMin = new Vector2(Mathf.Lerp(vecMin.x, vecMax.x, pivot1OnPortUV.x),
                                          Mathf.Lerp(vecMin.y, vecMax.y, pivot1OnPortUV.y));

        // Move the centre to pivot1 before rotating and scaling, then move it back with the new
        // scale, so pivot1 stays where it was.
        Vector3 offset = axisX * pivotColMin.x + axisZ * pivotColMin.y;
        center -= offset;
        Quaternion sliceRotation = Quaternion.AngleAxis(angleSin * Mathf.Rad2Deg, portNormal);
        // An axis equal to the normal is not rotated, which keeps the port normal fixed.
        if (Mathf.Abs(yCosDir - 1f) > Mathf.Epsilon)
            axisX = sliceRotation * axisX;
        if (Mathf.Abs(yCosDirY - 1f) > Mathf.Epsilon)
            axisY = sliceRotation * axisY;
        if (Mathf.Abs(yCosDirZ - 1f) > Mathf.Epsilon)
            axisZ = sliceRotation * axisZ;

        // Length ratio after and before the move. If the pins coincide, len2 is zero and the ratio
        // is not finite.
        float scaleKff = len3 / len2;
        sheetPort.cropBoxScale *= scaleKff;
        
        SheetsHelper.GetPortMinMax_Units(sheetPort, out vecMin, out vecMax);
        pivotColMin = new Vector2(Mathf.Lerp(vecMin.x, vecMax.x, pivot1OnPortUV.x), 
                                  Mathf.Lerp(vecMin.y, vecMax.y, pivot1OnPortUV.y));

        offset = axisX * pivotColMin.x + axisZ * pivotColMin.y;
        center += dP + offset;

        SheetsHelper.UpdateViewport(currentSheetDoc, sheetPort, axisX, axisY, axisZ, center);
        SheetsHelper.SetTransformFromPort(currentSheetDoc, sheetPort, tilesParentTransform);

        // Put back the shift along the normal from MoveSheet, because SetTransformFromPort
        // overwrites the position.
        tilesParentTransform.position += tilesParentTransform.forward * sectionDist;
        tilesParentTransform.localScale *= scaleKff;
    }

    /// <summary> Calculates distance from pivot point to the final world position of center of DynamicSectionCut (as center is calculated as
    ///						average, we can calculate only the distance along the sheet's normal vector. ) </summary>
    public Vector3 GetOriginOffset()
    {
        return tilesParentTransform.forward * sectionDist;
    }

    /// <summary> Scale pivot point along distance from it to the camera </summary>
    private void UpdatePivotSize(SheetPivotPin pivot)
    {
        if (pivot == null) return;

        Vector3 cur = pivot.position - cameraTransform.position;
        // Marker size grows with the square root of the distance for the default pow of 0.5, so
        // the pins shrink on screen more slowly than the scene.
        float scale = Mathf.Pow(cur.magnitude, pow) * sizeKff;
        pivot.trf.localScale = new Vector3(scale, scale, scale);
    }

    

    /// <summary> Class that holds info about tile's geometry on sheet, zoom level it
    /// 					is intended for and relation to parent tiles and children tiles.
    /// 					Also it stores external resources like texture and GameObject. </summary>
    private class TileParams : IComparable<TileParams>
    {
        public bool deleted;

        public int zoom;
        public int x;
        public int y;

        public float priority;
        public float priorityZoom;

        public TileParams[] children;

        /// <summary> Tile's GameObject in the scene. </summary>
        public GameObject sceneObj;

        /// <summary> Reference to tile's collider. Enable or disable it depending
        /// 					on State of CollisionOnSliceView action. <see cref="StateOfCollisionOnSliceView"/>
        /// 					<see cref="SceneSheet.ToggleCollisionMode"/> </summary>
        public Collider collider;

        /// <summary> Rectangle (in source image pixel coordinates) that defines the part
        /// 					of image that is rendered by Vector driver. Only TiledImages
        /// 					have this field; for regular MipImages only tileID.
        /// 					<see cref="GetOnTileFinishedAction"/> <see cref="CreatePlane"/> </summary>
        public Rect renderRect;

        public string tileID; // local file name of tile

        /// <summary> Tile's center position in the sheet's local space. </summary>
        public Vector2 position;

        private Texture _texture;

        /// <summary> Tile's texture, loaded either from VimServer, TiledImage or from TilesTextureCache service. </summary>
        public Texture texture
        {
            get { return _texture; }
            // Setting the texture updates TextureLoaded, so LoadTileImg never asks again for a
            // tile that already has one.
            set { _texture = value; TextureLoaded = (_texture != null); }
        }

        public bool Visible
        {
            get { return visibilityFlags.Get((int)eVisibleFlags.Visible); }
            set { visibilityFlags.Set((int)eVisibleFlags.Visible, value); }
        }

        public bool TextureLoaded
        {
            get { return visibilityFlags.Get((int)eVisibleFlags.TextureLoaded); }
            private set { visibilityFlags.Set((int)eVisibleFlags.TextureLoaded, value); }
        }

        /// <summary>
        /// Compare two tile params: first criterion is Visible == true;
        /// second criterion is level of zoom: the higher zoom level the better;
        /// third criterion is a signed distance from the pivot point
        /// to the eye point.
        /// </summary>
        /// <param name="other">The other TileParams object compared to this</param>
        /// <returns> 1, 0 or -1 </returns>
        public int CompareTo(TileParams other)
        {
            // the bigger value goes first, so return value of the function should be: 
            // z > 0 if x < y
            // z = 0 if x = y
            // z < 0 if x > y
            int cmp = other.Visible.CompareTo(Visible);
            if (cmp == 0)
            {
                cmp = priorityZoom.CompareTo(other.priorityZoom);
                if (cmp == 0)
                {
                    cmp = this.priority.CompareTo(other.priority);
                }
            }
            return cmp;
        }

        public enum eVisibleFlags
        {
            Visible,
            TextureLoaded,

            COUNT
        }

        public FlagsAllTrue visibilityFlags = new FlagsAllTrue((int)eVisibleFlags.COUNT);
    }

    private class OrthoViewBestMipSelector : IBestMipSelector
    {
        private float priorityZoom;
        private float priority;

        private Vector2 cameraPosition;
        private float fov;
        private bool isTileVisible;

        public void SetCamera(Vector3 camPos, Vector3 camDir, float fov)
        {
            var tmp = new Vector2(camDir.x, camDir.y);
            // Moves the camera point along the view direction to where it meets the sheet plane (z
            // = 0), so distances are measured from the centre of the view. It is not finite when
            // the view lies parallel to the sheet.
            float k = Math.Abs(tmp.magnitude * camPos.z / camDir.z);
            cameraPosition = camPos;
            cameraPosition += tmp.normalized * k;

            this.fov = fov;
        }

        public void SetSheetParams(SheetParams value, int mipLevel)
        {
            // World units per screen pixel of the ortho view. The mip counts as visible when its
            // units per pixel lie between 0.6 and 1.2 of that; mip 0 has no upper limit.
            float heightInMeters = fov / UnityHelpers.Height3d;
            float unitsPerPixel = value.pixels2units;

            priorityZoom = Math.Abs(heightInMeters - unitsPerPixel);

            float viewportDistericionality =
                    unitsPerPixel / heightInMeters;
            isTileVisible =
                    .6f < viewportDistericionality
                    && (mipLevel == 0 || viewportDistericionality < 1.2f);
        }

        public void SetTilePosition(Vector3 value)
        {
            var tmp = (Vector2)value - cameraPosition;
            // Chebyshev distance, with y scaled by the aspect ratio, so that tiles inside the
            // screen rectangle rank by how close they are to the centre.
            float dist =
                    Math.Max(
                        Math.Abs(tmp.x),
                        UnityHelpers.Camera3d.aspect * Math.Abs(tmp.y)
                    );
            priority = dist;
        }

        public float PriorityZoom => priorityZoom;
        public float Priority => priority;
        public bool IsTileVisible => isTileVisible;
    }

    private class PerspectiveViewBestMisSelector : IBestMipSelector
    {
        private float priorityZoom;
        private float priority;
        private float magnifyFactor;
        private float distToSheetPlane;
        private float bestViewDistanceInPixels;
        private float bestViewDistanceInUnits;
        private int currentMip;
        private Vector3 cameraPosition;

        public void SetCamera(Vector3 camPos, Vector3 camDir, float fov)
        {
            cameraPosition = camPos;

            float fov2 = Mathf.Deg2Rad * Math.Min(fov, 90f) / 2f;
            float halfHeightInMeters = Mathf.Tan(fov2);
            int halfHeightInPixels = UnityHelpers.Width3d / 2;
            // Despite the names, this uses the half width with the horizontal FOV (capped at 90
            // degrees): the viewing distance at which one texel covers about one pixel. The
            // minimum of 0.1 for the plane distance avoids division by zero.
            bestViewDistanceInPixels = halfHeightInPixels / halfHeightInMeters;
            distToSheetPlane = Math.Max(Math.Abs(camPos.z), .1f);
        }

        public void SetSheetParams(SheetParams value, int mipLevel)
        {
            float unitsPerPixel = value.pixels2units;
            bestViewDistanceInUnits = unitsPerPixel * bestViewDistanceInPixels;
            priorityZoom = Math.Abs(bestViewDistanceInUnits - distToSheetPlane);
            currentMip = mipLevel;
        }

        public void SetTilePosition(Vector3 value)
        {
            float distToTile = Mathf.Max((cameraPosition - value).magnitude, .1f);
            // Priority grows toward 1 as tiles lie further off-axis; the tile straight below the
            // camera scores 0.
            priority = 1 - distToSheetPlane / distToTile;
            magnifyFactor = bestViewDistanceInUnits / distToTile;
        }

        public float PriorityZoom => priorityZoom;
        public float Priority => priority;
        /// <summary>
        /// Shown when the ideal distance is between 0.5 and 1.2 of the actual distance; mip 0 has
        /// no upper limit, so the finest level covers any close-up.
        /// </summary>
        public bool IsTileVisible => .5f < magnifyFactor && (currentMip == 0 || magnifyFactor < 1.2f);
    }

    private interface IBestMipSelector
    {
        float PriorityZoom { get; }
        float Priority { get; }
        bool IsTileVisible { get; }

        void SetCamera(Vector3 camPos, Vector3 camDir, float fov);
        void SetSheetParams(SheetParams value, int mipLevel);
        void SetTilePosition(Vector3 value);
    }
}
