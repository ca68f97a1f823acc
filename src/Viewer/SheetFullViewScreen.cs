/*
 * Shows one project sheet at full size and coordinates everything layered on it: the sheet view
 * itself, toolbars, gesture routing, issue shields, markups, snapshot previews, and the modes that
 * place a sheet in 3D or jump from it into 3D. Awake wires button callbacks and external events,
 * and builds three flag aggregates whose OnChanged output switches the gesture system, the
 * standard top bars and the second toolbar. OpenFullViewAndSetSheet is the central path. It clears
 * old state when the sheet changes, requests the sheet content asynchronously, installs the legacy
 * or PDVF view, and then runs a completion action that restores markers, shields and markups. The
 * other members share sheetDocument, currentSheetView, isLoadingSheet, isInNewIssueState and the
 * static lastSheetUUID. Each temporary mode sets flags when it starts, and a matching restore path
 * clears them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using iGUI;
using UnityEngine;


public partial class SheetFullViewScreen : ui.common.Screen, ITHandler, ISheetControl, IZoomButtonsHandler
{
    /// <summary>
    /// Static access goes through aux.Singleton, so other screens reach this one without holding a
    /// serialized reference.
    /// </summary>
    public static SheetFullViewScreen Instance { get { return aux.Singleton<SheetFullViewScreen>.Instance; } }
    [SerializeField]
    public GestureSystem gestureSystem;
    [SerializeField]
    public ui.common.Area backToGallery;
    [SerializeField]
    public ui.common.Element positionOn3d;
    [SerializeField]
    public ui.common.Element jumpTo3d;
    [SerializeField]
    public ui.common.Element zoomIn;
    [SerializeField]
    public ui.common.Element fitToScreen;
    [SerializeField]
    public ui.common.Element zoomOut;
    [SerializeField]
    public ui.common.Element title;
    [SerializeField]
    public ui.common.Element next;
    [SerializeField]
    public ui.common.Element prev;
    [SerializeField]
    public ui.common.ToggleButton toggleIssues;
    [SerializeField]
    ui.common.Element progressFullView;

    [SerializeField]
    public AddMarkerButton addMarker;

    [SerializeField]
    List<iGUI.iGUIElement> toggleOnScreenShot;

    [SerializeField]
    LegacySheetView legacyView;

    [SerializeField]
    PDVFSheetView pdvfView;

    [SerializeField]
    public GUIGesturesHandler guiBlockers;

    [SerializeField]
    public iGUI.iGUIElement standartTopBars;
    [SerializeField]
    iGUI.iGUIElement toolbar2;
    [SerializeField]
    public MarkerFullscreenToolbar fullscreenToolbar;

    [SerializeField]
    public MarkerSnapshotPreview markerLargePreview;


    [SerializeField]
    public CreateSheetPortManager createSheetPortManager;
    [SerializeField]
    public SheetJumpTo3D jumpTo3dManager;    

    [SerializeField]
    MarkupManager markups;

    [SerializeField]
    SheetMarkers issuesSheilds;

    [SerializeField]
    Sheet2SceneButtons viewport2SceneButtons;

    [SerializeField]
    public ui.common.Element editMarkup;

    [SerializeField]
    MyLayoutElement editMarkupLayoutElement;

    [SerializeField]
    ui.common.Element progressContainer;

    /// <summary>
    /// These values index gestureEnableFlags, and COUNT sizes the aggregate in Awake. The
    /// aggregate's OnChanged drives gestureSystem.SetActive.
    /// </summary>
    enum eGestureEnableFlags
    {
        SelfVisible,
        SheetLoaded,
        NotNewIssue,
        NotSnapshotView,
        COUNT
    }
    FlagsAllTrue gestureEnableFlags;

    /// <summary>
    /// These values index standartTopBarVisibleFlags, one entry per mode that affects the standard
    /// top bars. COUNT sizes the aggregate.
    /// </summary>
    enum eStandartTopBarVisibleFlags
    {
        NewIssue ,
        FullScreen,
        Markers,
        CropViewPort,
        JumpTo3D,
        COUNT
    }
    FlagsAllFalse standartTopBarVisibleFlags;
    /// <summary>
    /// These values index toolbar2VisibleFlags. Unlike the top-bar set, they have no Markers entry.
    /// </summary>
    enum eToolbar2VisibleFlags
    {
        NewIssue,
        FullScreen,
        CropViewPort,
        JumpTo3D,
        COUNT
    }
    FlagsAllFalse toolbar2VisibleFlags;

	/// <summary>
	/// Update resets this to true every frame. issuesSheilds_OnMarkerClicked sets it to false, so a
	/// selection made by clicking a shield during the current frame does not pan an already-open
	/// sheet in OpenFullViewAndSetSheet.
	/// </summary>
	public bool moveSheetOnMarkerSelect = true;

    ralveto.Project.Sheet _sheetDocument;
    /// <summary>
    /// The private setter runs RefreshAccess, so the overlay and edit-markup buttons follow every
    /// assignment, including the nulling done by Clear and HandleChangedDocuments.
    /// </summary>
    public ralveto.Project.Sheet sheetDocument
    { 
        get { return _sheetDocument;} 
        private set 
        { 
            _sheetDocument = value;
            RefreshAccess();
        } 
    }

    /// <summary>
    /// Holds legacyView, pdvfView or null. Assign it only through SetView, which also moves the
    /// double-click subscription and visibility.
    /// </summary>
    ISheetView currentSheetView;

    protected override void Awake()
    {
        base.Awake();
        // Stays disabled until SetView finds a viewer scene in the loaded project.
        positionOn3d.setEnabled(false);

        backToGallery.clickCallback += BackToGallery;
        positionOn3d.clickCallback += PositionOn3d_clickCallback;
        jumpTo3d.clickCallback += JumpTo3d_clickCallback;

        zoomIn.clickCallback += ZoomInHandler;
        fitToScreen.clickCallback += FitHandler;
        zoomOut.clickCallback += ZoomOutHandler;

        // The fullscreen toolbar uses the same zoom and fit handlers, so both toolbars act on the
        // preview or the sheet in the same way.
        fullscreenToolbar.zoomIn.clickCallback += ZoomInHandler;
        fullscreenToolbar.fitToScreen.clickCallback += FitHandler;
        fullscreenToolbar.zoomOut.clickCallback += ZoomOutHandler;

        toggleIssues.clickCallback += HandleXIssuesToggleCallback;

        addMarker.onCreateMarker += StartMarkerCreation;
        aux.Singleton<MarkerFilers>.Instance.OnSelectedSheetsChanged += HandleOnSelectedSheetsChanged;

        // Forgetting the last sheet on a project switch stops ProcessStateChanging from reopening
        // a sheet UUID that belongs to the previous project.
        LoadedProject.OnProjectWasChanged += (from, to) => 
        {
            lastSheetUUID = string.Empty;            
        };

        issuesSheilds.OnMarkerClicked += issuesSheilds_OnMarkerClicked;

        editMarkup.clickCallback += HandleOnEditMarkup;

        fullscreenToolbar.close.clickCallback += () => { ShowNormalView(true); } ;


        // The super top toolbar's blockers are appended to guiBlockers, so gestures over that
        // toolbar do not reach the sheet. Null entries are logged and skipped.
        var GUIBlockersSuperTopToolbar = aux.Singleton<SuperTopToolbar>.Instance.gestureBlockers;
        foreach (var g in GUIBlockersSuperTopToolbar)
        {
            if (g != null)
            {
                guiBlockers.runtimeblockContainers.Add(g);
            }
            else
            {
                Debug.LogError("one of supertop toolbar blockers is null");
            }
        }

        // SelfVisible and SheetLoaded start false. They become true only in ProcessStateChanging
        // and after a successful content load.
        gestureEnableFlags = new FlagsAllTrue((int)eGestureEnableFlags.COUNT);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false);
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotNewIssue, true);
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, true);
        gestureEnableFlags.OnChanged += (bool state) => 
        {
            gestureSystem.SetActive(state);
        };


        // All toolbar2 conditions start false. The modes (new issue, fullscreen, crop, jump to 3D)
        // switch them on and off.
        toolbar2VisibleFlags = new FlagsAllFalse((int)eToolbar2VisibleFlags.COUNT);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.NewIssue, false);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.FullScreen, false);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.CropViewPort, false);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.JumpTo3D, false);
        toolbar2VisibleFlags.OnChanged += (bool state) => 
        {
            toolbar2.setEnabled(state);
        };


        standartTopBarVisibleFlags = new FlagsAllFalse((int)eStandartTopBarVisibleFlags.COUNT);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.NewIssue, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.FullScreen, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.Markers, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.CropViewPort, false);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.JumpTo3D, false);
        standartTopBarVisibleFlags.OnChanged += (bool state) => 
        {
            standartTopBars.setEnabled(state);
        };

        markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;

        // The large snapshot preview receives the issue tracker's blocker and this screen's
        // blockers, so clicks on those panels do not count as preview gestures.
        markerLargePreview.SetGuiBliockers(new List<IGestureHandler>() { issueTracker.guiGestureBlocker, guiBlockers });

        // Both views get this screen as their markup container before either is ever shown.
        pdvfView.SetMarkupContainer(this);
        legacyView.SetMarkupContainer(this);

        aux.Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += HandleRemovedSheets;
        aux.Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += HandleChangedDocuments;

        guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;

        prev.clickCallback += OpenPrevSheet;
        next.clickCallback += OpenNextSheet;

        // A batch of marker changes is forwarded one change at a time.
        markers2.OnMarkersChanged += changes => changes.ForEach(c => markers2_OnMarkerChanged(c.issue, c.fields));
        markers2.OnPermissionsChanged += RefreshAccess;
        markers2.OnLoadedProjectChanged += (ralveto.Project p) => 
        {
            RefreshAccess();
        };
    }

    /// <summary>
    /// Starts the jump-to-3D picking mode. Clicks are ignored while a sheet is loading or when no
    /// sheet is open.
    /// </summary>
    void JumpTo3d_clickCallback()
    {
        if (isLoadingSheet) return;
        if (sheetDocument == null) return;

        // During the mode only the view, the jump manager and guiBlockers receive gestures. The
        // shields and the issue tracker blocker from RefreshGestureSystem are left out until
        // RestoreFromJumpTo3DMode restores them.
        gestureSystem.Refresh(new List<IGestureHandler>(){
            currentSheetView,
            jumpTo3dManager,
            guiBlockers
        });
        
        Vector2 sheetSize = currentSheetView.SheetExtents;
        // One UV rect per existing viewport, computed by SheetsHelper.GetPortRect. The list stays
        // empty when the sheet has no viewports.
        var usedPortUVs = new List<Rect>();
        if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
        {
            var viewPorts = sheetDocument.sheet.viewPorts;
            for (int i = 0; i < viewPorts.Count; i++)
            {
                usedPortUVs.Add(SheetsHelper.GetPortRect(sheetDocument.sheet, viewPorts[i]));
            }
        }

        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.JumpTo3D, true, false);
        toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.JumpTo3D, true);
        
        var markupAreAbovePorts = !currentSheetView.IsPDVF();
        // Both the pick handler and the cancel handler end in RestoreFromJumpTo3DMode, which
        // undoes the flags set just above.
        jumpTo3dManager.Show(JumpTo3D_Handler, JumpTo3D_OnCancel, sheetDocument, usedPortUVs, sheetSize, currentSheetView.GetVectorTexureView(), currentSheetView.GetDocumentRect(), currentSheetView.GetPointsWidth());
        // Viewport-to-scene buttons stay hidden while jumpTo3dManager is visible.
        RefreshViewPortShieldsVisibility();
    }
    /// <summary>
    /// True only when every link in the chain is non-null and at least one viewport exists. The
    /// completion action uses it to enable jumpTo3d.
    /// </summary>
    bool SheetHasViewports(ralveto.Project.Sheet sheetDoc)
    { 
        return sheetDoc != null && sheetDoc.sheet != null && sheetDoc.sheet.viewPorts != null && sheetDoc.sheet.viewPorts.Count > 0;
    }

    /// <summary>
    /// Leaves the picking mode first, then loads the scene if needed. The camera flies to the
    /// picked position and direction only when the loader reports Loaded; any other state does
    /// nothing.
    /// </summary>
    void JumpTo3D_Handler(SheetsHelper.Transfrom2SceneData data)
    {
        RestoreFromJumpTo3DMode();

        Action<bool> WhenSceneLoadedHandler = (bool isLoaded) =>
        {
            if(isLoaded){
                aux.Singleton<ui.screens.SceneScreen>.Instance.Open(false);
                aux.Singleton<AdvancedCamera>.Instance.FlyCamera(data.scenePos, data.viewDir, Vector3.up, true);
            }
        };
        ui.screens.SceneScreen.LoadTheSceneIfNotLoaded(state => WhenSceneLoadedHandler(state == SceneLoader.StateEnum.Loaded));
    }
    void JumpTo3D_OnCancel()
    {
        RestoreFromJumpTo3DMode();
    }
    /// <summary>
    /// Undoes the mode only when the manager is visible, so Clear and OpenFullViewAndSetSheet can
    /// call it unconditionally. In that case it only refreshes the viewport buttons. Gestures are
    /// restored before the manager closes.
    /// </summary>
    void RestoreFromJumpTo3DMode()
    {
        if(jumpTo3dManager.Visible)
        {
            RefreshGestureSystem();
            jumpTo3dManager.Close();
            standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.JumpTo3D, false, false);
            toolbar2VisibleFlags.Set((int)eToolbar2VisibleFlags.JumpTo3D, false);
        }
        RefreshViewPortShieldsVisibility();
    }

    /// <summary>
    /// Starts the crop-viewport mode used to place the sheet in 3D. It uses the same load and null
    /// guards and the same gesture narrowing as the jump mode.
    /// </summary>
    void PositionOn3d_clickCallback()
    {
        if (isLoadingSheet) return;
        if (sheetDocument == null) return;

        gestureSystem.Refresh(new List<IGestureHandler>(){
            currentSheetView,
            createSheetPortManager,
            guiBlockers
        });
                
        Vector2 sheetSize = currentSheetView.SheetExtents;
        var usedPortUVs = new List<Rect>();
        if (sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null && sheetDocument.sheet.viewPorts.Count > 0)
        {
            var viewPorts = sheetDocument.sheet.viewPorts;
            for (int i = 0; i < viewPorts.Count; i++)
            {
                usedPortUVs.Add(SheetsHelper.GetPortRect(sheetDocument.sheet, viewPorts[i]));
            }
        }
        // Initial crop rectangle is the part of the sheet currently on screen, in sheet UV space.
        // For the legacy view, frameLegacy.x and .y serve as the centre, and 1/z gives the width.
        Rect fromViewUV;
        if (ReferenceEquals(currentSheetView, pdvfView))
        {
            fromViewUV = pdvfView.GetCurrentViewUV();
        }
		else
		{
			var frameLegacy = legacyView.GetSheetParams();
			var w = 1.0f / frameLegacy.z;
			// Height is the width corrected by screen aspect and sheet aspect. Example: z=2 gives
			// w=0.5. With a 1920x1080 screen and a 1000x500 sheet, h = 0.5 × 1.778 × 0.5 ≈ 0.444.
			// Centre 0.5,0.5 then gives x=0.25 and y = 1 − 0.5 − 0.222 ≈ 0.278. Y is flipped with
			// 1 − y.
			var h = w * (aux.UnityHelpers.NativeScreenWidth / (float)aux.UnityHelpers.NativeScreenHeight) * (sheetSize.y / sheetSize.x);
			var x = frameLegacy.x - w * 0.5f;
			var y = 1 - frameLegacy.y - h * 0.5f;
			fromViewUV = new Rect(x, y, w, h); 
		}
        // Shrinks the rect to 60% about its centre. Example: (0,0,1,1) moves by 0.5 × 0.4 = 0.2 on
        // each axis and becomes (0.2,0.2,0.6,0.6).
        float scale = 0.6f;
        fromViewUV.position += (0.5f) * (1.0f - scale) * fromViewUV.size;
        fromViewUV.size *= scale;
        
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.CropViewPort, true, false);
        toolbar2VisibleFlags.Set((int) eToolbar2VisibleFlags.CropViewPort, true);

        var markupAreAbovePorts = !currentSheetView.IsPDVF();
        createSheetPortManager.ShowMarkups(fromViewUV, usedPortUVs, sheetSize, markupAreAbovePorts, currentSheetView.GetDocumentRect(), currentSheetView.GetPointsWidth(), false,  false);
        // The done callback captures sheetSize from this click, so the later placement uses the
        // size measured when the mode started.
        createSheetPortManager.Show
            (
                (Rect rect) => { CreateSheetPortManager_OnDone (rect, sheetSize); },
                CreateSheetPortManager_OnCancel,
                CreateSheetPortManager_OnRemoveAllPorts
            );
        RefreshViewPortShieldsVisibility();

        // Forces the super top toolbar hidden during placement. Cancel, remove-all and a failed
        // scene load reset it. A successful placement leaves it set on the way to SECTION_CUT.
        aux.Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = true;
    }
    /// <summary>
    /// Leaves crop mode, then loads the scene if needed. On Loaded, it hands the sheet, its size
    /// and the chosen UV rect to section.Manager and switches the application state to SECTION_CUT.
    /// </summary>
    void CreateSheetPortManager_OnDone(Rect portsUV, Vector2 sheetSize)
    {
        RestoreFromCropPortMode();

        Action<bool> SceneIsLoadedHandler = (bool isLoaded) =>
        {
            if(isLoaded)
            {
                SceneBuilder2.Instance.DisableSectionClipping(false);
                aux.LSingleton<section.Manager>.Instance.PlaceThisSheetIn3D(new section.SheetEditInput(sheetDocument, sheetSize, portsUV));
                aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SECTION_CUT;
            }
            else
            {
                aux.Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = false;
            }
        };

        ui.screens.SceneScreen.LoadTheSceneIfNotLoaded(state => SceneIsLoadedHandler(state == SceneLoader.StateEnum.Loaded));
    }
    void CreateSheetPortManager_OnCancel()
    {
        RestoreFromCropPortMode();
        aux.Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = false;
    }
    /// <summary>
    /// Ends the mode and, when a viewport list exists, replaces it with an empty list. The change
    /// is pushed through UpdateSSheet and the viewport buttons are rebuilt from the updated
    /// document.
    /// </summary>
    void CreateSheetPortManager_OnRemoveAllPorts()
    {
        RestoreFromCropPortMode();
        aux.Singleton<SuperTopToolbar>.Instance.forceHideOnPositionSheetIn3D = false;
        if (sheetDocument != null && sheetDocument.sheet != null && sheetDocument.sheet.viewPorts != null)
        {
            sheetDocument.sheet.viewPorts = new System.Collections.Generic.List<vim.SViewPort>();
            sheetDocument.UpdateSSheet(sheetDocument.sheet);

            viewport2SceneButtons.Refresh(sheetDocument, currentSheetView);
        }
    }
    /// <summary>
    /// Same idempotent shape as RestoreFromJumpTo3DMode: gestures are restored and flags cleared
    /// only while the crop manager is visible.
    /// </summary>
    void RestoreFromCropPortMode()
    {
        if(createSheetPortManager.Visible)
        {
            RefreshGestureSystem();
            createSheetPortManager.Close();
            standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.CropViewPort, false, false);
            toolbar2VisibleFlags.Set((int) eToolbar2VisibleFlags.CropViewPort, false);
        }
        RefreshViewPortShieldsVisibility();
    }
    /// <summary>
    /// Default gesture set for normal viewing. The crop and jump modes narrow it, and their restore
    /// paths call this to widen it again. With no view, the gesture system gets an empty list.
    /// </summary>
    void RefreshGestureSystem()
    {
        if(currentSheetView == null) gestureSystem.Refresh(new List<IGestureHandler>());
        else gestureSystem.Refresh(new List<IGestureHandler>(){
            currentSheetView,
            issuesSheilds,
            issueTracker.guiGestureBlocker,
            guiBlockers
        });
    }
    /// <summary>
    /// Refreshes the issues button count and state for the current sheet when a marker changes.
    /// </summary>
    void markers2_OnMarkerChanged(MarkerComponent arg1, vim.Marker.Field arg2)
    {
        if ((arg2 | vim.Marker.Field.ImpactSheets) != 0)
        {
            RefreshToggleIssuesButton(sheetDocument);
        }        
    }

    /// <summary>
    /// The previous and next sheets follow the gallery's order, and the buttons do nothing at
    /// either end. forceFilter=true narrows the marker filter to the new sheet, and issue tracker
    /// visibility is kept.
    /// </summary>
    void OpenPrevSheet()
    {
        if (sheetDocument == null) return;

        DocumentFile prevFile = aux.Singleton<DocumentsGallery>.Instance.FindPreviousFile(sheetDocument);
        if (prevFile == null) return;
        OpenFullViewAndSetSheet(prevFile.document.UUID, true, issueTracker.Visible);
    }
    void OpenNextSheet()
    {
        if (sheetDocument == null) return;

        DocumentFile nextFile = aux.Singleton<DocumentsGallery>.Instance.FindNextFile(sheetDocument);
        if (nextFile == null) return;
        OpenFullViewAndSetSheet(nextFile.document.UUID, true, issueTracker.Visible);
    }

    /// <summary>
    /// A button turns passive when the gallery has no neighbour in that direction, and both are
    /// passive when no sheet is open.
    /// </summary>
    public void RefreshNextPrevState()
    {
        if (sheetDocument == null)
        {
            prev.Passive = true;
            next.Passive = true;
        }
        else
        {
            prev.Passive = aux.Singleton<DocumentsGallery>.Instance.FindPreviousFile(sheetDocument) == null;
            next.Passive = aux.Singleton<DocumentsGallery>.Instance.FindNextFile(sheetDocument) == null;           
        }
    }

    /// <summary>
    /// Ignored while minimized. A Body change forces a full reload; when both bits are set, Body
    /// wins. A Details-only change refreshes just the title.
    /// </summary>
    void HandleChangedDocuments(List<ralveto.Project.DocumentChange> docChanges)
    {
        if (Minimized || docChanges == null || sheetDocument == null) return;

        int index = docChanges.FindIndex(d => d.doc.UUID == sheetDocument.UUID);
		if (index < 0) return;

        var sheetChange = docChanges[index];
        
        if ((sheetChange.fields & ralveto.Project.DocumentChange.Bits.Body) != 0)
        {
            // Records whether the tracker was showing only this sheet's filter, so the reload can
            // reapply it.
            bool tempForceFilter = issueTracker.Visible && SelectedOnlyThisSheetFilter(sheetDocument);
            // Nulling the document makes sheetChanged true in OpenFullViewAndSetSheet even though
            // the UUID is the same, so the content is requested again.
            sheetDocument = null;
            OpenFullViewAndSetSheet(sheetChange.doc.UUID, tempForceFilter, issueTracker.Visible);            
        }
		else if ((sheetChange.fields & ralveto.Project.DocumentChange.Bits.Details) != 0)
		{
			title.Title = DocumentHelper.GetFullName(sheetDocument);
		}
    }

    /// <summary>
    /// True while the snapshot preview is shown over the sheet.
    /// </summary>
    public bool HasTexture()
    {
        return markerLargePreview.Visible;
    }

    /// <summary>
    /// If the open sheet is among the removed documents, any open create-markup GUI is force-closed
    /// before the screen returns to the gallery.
    /// </summary>
    void HandleRemovedSheets(List<ralveto.Project.IDocument> docChanges)
    {
        if (Minimized || docChanges == null || sheetDocument == null) return;

        if (docChanges.Exists(d => d.UUID == sheetDocument.UUID))
        {
            if (aux.Singleton<GUICreateIssueMarkup>.Instance.Visible) aux.Singleton<GUICreateIssueMarkup>.Instance.ForceClose();
            BackToGallery();            
        }
    }

    /// <summary>
    /// Suppresses panning for this frame, then selects the clicked marker in the issue list.
    /// </summary>
    void issuesSheilds_OnMarkerClicked(MarkerComponent comp, Vector2 pos)
    {
        moveSheetOnMarkerSelect = false;
        issueTracker.markersList.SelectMarker(comp, false, null);
    }
    
    /// <summary>
    /// Keeps the overlays aligned with the sheet's on-screen rectangle after a pan or zoom.
    /// Markups, the crop manager and the jump manager update only while visible; shields and
    /// viewport buttons always update.
    /// </summary>
    public void OnSheetPositionUpdated()
    {
        if (!Minimized)
        {
            if (currentSheetView != null)
            {
                Rect docRect = currentSheetView.GetDocumentRect();
                if (markups.Visible) markups.SetImageRect(docRect);
                if (createSheetPortManager.Visible) createSheetPortManager.SetImageRect(docRect);
                if (jumpTo3dManager.Visible) jumpTo3dManager.SetImageRect(docRect);
                issuesSheilds.SetImageRect(docRect);
                viewport2SceneButtons.SetImageRect(docRect);
            }
        }
    }
    
    /// <summary>
    /// Clears the one-frame suppression set by a shield click.
    /// </summary>
    private void Update()
    {
        moveSheetOnMarkerSelect = true;	
    }
    public bool IsFullscreen
    {
        get { return fullscreenToolbar.Visible; }
    }
    /// <summary>
    /// Double-clicking the preview leaves fullscreen if it is active. Otherwise it enters
    /// fullscreen, except over the right-hand marker panels, each treated as 256 px wide. Example:
    /// screen width 1920 with 2 panels ignores clicks at x &gt; 1408.
    /// </summary>
    void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
    {
        if (markerLargePreview.Visible)
        {
            if (fullscreenToolbar.Visible)
            {
                Debug.LogError("doubleckick");
                ShowNormalView(true);
            }
            else
            {
                int panelsCount = guiMarkers.VisiblePanelsCount();
                if (mousePos.x > UnityHelpers.ui3ScreenWidth - panelsCount * 256f) return;
                    ShowFullScreenView(true);
            }
        }
    }

    /// <summary>
    /// Message, modal and progress screens are overlays: switching to them neither minimizes nor
    /// clears this screen. Any other target except this screen minimizes it.
    /// </summary>
    protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to)
    {
        if (to == application.logic.ScreensEnum.MEASSAGE_BOX ||
            to == application.logic.ScreensEnum.MODAL_BOX ||
            to == application.logic.ScreensEnum.PROGRESS_SCREEN) 
        {
			return;
        }

        var previousMinimized = Minimized;
        Minimized = to != application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
        if (previousMinimized != Minimized)
        {
            if (Minimized)
            {
                // On minimizing, the sheet, the issue tracker, any snapshot preview and the cursor
                // are reset, so nothing stays active behind other screens.
                Clear();
                CloseIssueTracker();

                CloseSnapshotMarkups();
                CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            }
			else if (!isLoadingSheet && currentSheetView == null && !string.IsNullOrEmpty(lastSheetUUID))
            {
				Debug.LogWarning("open last sheet: " + lastSheetUUID);
                // When returning from the attachments gallery, the last sheet reopens with the
                // issue tracker shown (third argument); the filter is not forced.
                var tempForceFilter = from == application.logic.ScreensEnum.ATTACHMENTS_GALLERY_SCREEN;
                OpenFullViewAndSetSheet(lastSheetUUID, false, tempForceFilter);
            }
        }
        // Runs for every non-overlay transition, so gestures follow this screen's visibility.
        gestureEnableFlags.Set((int)eGestureEnableFlags.SelfVisible, !Minimized);
    }
    
    private void RefreshAccess()
    {
        RefreshCreateOverlayAccess();
        RefreshEditMarkupAccessability();
    }

    /// <summary>
    /// Order matters. The view is detached first, so the later restore calls find no view and only
    /// close their managers. Nulling sheetDocument runs RefreshAccess.
    /// </summary>
    void Clear()
    {
        SetView(null);
        gestureEnableFlags.Set((int)eGestureEnableFlags.SheetLoaded, false, false);

        issuesSheilds.Clear();
        viewport2SceneButtons.Clear();
        sheetDocument = null;
        ClearMarkups();
        RestoreFromCropPortMode();
        RestoreFromJumpTo3DMode();
    }

	/// <summary>
	/// Opens the sheet, then starts issue creation with the external marker. The action runs inside
	/// the completion path after isLoadingSheet is cleared, so CreateNewIssue is not rejected.
	/// </summary>
	public void CreateIssueFromExternalMarker(string sheetUUID, vim.SMarker smarker)
	{
	    Action WhenSheetLoadedHandler = () => 
	    {
	        CreateNewIssue(smarker);
	    };
		OpenFullViewAndSetSheet(sheetUUID, null, UnityEngine.Vector2.zero, false, false, WhenSheetLoadedHandler);
	}
	public void OpenFullViewAndSetSheet(string sheetUUID, bool forceFilter)
    {
        OpenFullViewAndSetSheet(sheetUUID, forceFilter, false);
    }
    /// <summary>
    /// Static and shared, so it survives Clear. It is written on every open request (even for an
    /// unknown UUID), cleared on project change, and read by ProcessStateChanging to reopen.
    /// </summary>
    public static string lastSheetUUID = string.Empty;
        
    public void OpenFullViewAndSetSheet(string sheetUUID, bool forceFilter, bool showIssueTracker) 
    {
        OpenFullViewAndSetSheet(sheetUUID, null, Vector2.zero, forceFilter, showIssueTracker, null);
    }

	bool isLoadingSheet
	{
	    get{ return _isLoadingSheet; }
	    set{ _isLoadingSheet = value; }
	}
    /// <summary>
    /// pos == Vector2.zero means no target position, so a target exactly at the origin is treated
    /// as none. whenSheetLoadedArg runs only through the completion action.
    /// </summary>
    public void OpenFullViewAndSetSheet(string sheetUUID, vim.Marker marker, Vector2 pos, bool forceFilter, bool showIssueTracker, Action whenSheetLoadedArg = null)
	{
		lastSheetUUID = sheetUUID;
		// An already visible issue tracker is opened again against this screen.
		if (issueTracker.Visible) issueTracker.Open(this);

		var project = LoadedProject.Instance;
        // Without a loaded project nothing is cleared or changed.
        if (project == null) return;
        ralveto.Project.Sheet doc = project.Prj4_GetSheet(sheetUUID);

		// A reload happens for a different document or when no view is installed. Reopening the
		// same sheet only moves the view and reruns the completion action.
		bool sheetChanged = doc != sheetDocument || currentSheetView == null;
        if (sheetChanged)
        {
            Clear();
        }

		// Assigned after Clear, because Clear nulls sheetDocument.
		sheetDocument = doc;
		RestoreFromCropPortMode();
		RestoreFromJumpTo3DMode();

        if (sheetDocument != null)
        {
            title.Title = DocumentHelper.GetFullName(sheetDocument);
            ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);

            if (forceFilter) aux.Singleton<MarkerFilers>.Instance.SetSheetFilter(sheetDocument);

            RefreshNextPrevState();

            // While true, the jump, position, create-issue and edit-markup clicks are ignored and
            // RefreshLayout skips the view margin. It is set before the state switch, so
            // ProcessStateChanging sees a load in progress and does not start a second open.
            isLoadingSheet = true;

            aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN;
            progressContainer.setEnabled (true);
            // Passive during the load; the completion action re-enables it only if the sheet has
            // viewports.
            jumpTo3d.Passive = true;
            // Shared completion: the legacy path calls it synchronously after the view refresh,
            // the PDVF path after a successful page load, and the same-sheet path immediately.
            Action whenSheetIsFullyLoaded = () => 
            {
                isLoadingSheet = false;
                isInNewIssueState = false;

                progressContainer.setEnabled(false);
                ToggleMarkersMode(showIssueTracker);

				issuesSheilds.Init(sheetDocument, null);

                viewport2SceneButtons.Refresh(sheetDocument, currentSheetView);
                fullscreenToolbar.RefreshIssueTitle(issueTracker.markersList.selectedIssue);
                jumpTo3d.Passive = !SheetHasViewports(sheetDocument);

                RefreshMarkups();
                if (whenSheetLoadedArg != null) whenSheetLoadedArg();
            };
					
            if (sheetChanged)
            {
				bool useView = pos != Vector2.zero;
				float scale = 1;
				if (useView && marker != null)
				{
					// The marker's ViewScale applies only when both a position and a marker are
					// given. Only the legacy view uses it; PDVF fits to screen and then moves to
					// pos.
					scale = marker.sheet == null ? 1 : marker.sheet.ViewScale;
				}

				Action<string> setSheet = null;
				// The document's BodyType picks the view. Both branches take the local content
				// path that the request below delivers.
				if (sheetDocument.BodyType == ralveto.Project.Sheet.BodyTypeEnum.Legacy)
				{
					setSheet = (string sheetPath) =>
					{
						SetView (legacyView);
						legacyView.Refresh(sheetPath, new MySheetTiles(sheetDocument), pos, scale);
						whenSheetIsFullyLoaded();
					};
				}
				else
				{
					setSheet = (string sheetPath) =>
					{
						// Captures the requested UUID. If the user switches or closes the sheet
						// before the page loads, the stale result is dropped.
						var loadingSheetUUID2 = sheetUUID;
						Action<bool> onSheetLoaded = (bool success) =>
						{
							if (sheetDocument == null || loadingSheetUUID2 != sheetDocument.UUID)
							{
								Debug.LogWarning("sheet loaded too late 2");
								return;
							}
							if (success)
							{
								SetView(pdvfView);
								whenSheetIsFullyLoaded();
								// Fit runs after the completion action, then the optional move, so
								// the final position wins over the fit.
								pdvfView.FitToScreen(GetFitRect());
                                if (useView)
                                {
                                    pdvfView.MoveToPositionNow(pos);
                                }
							}
							else
							{
								// On a page-load failure: gestures off, back to the gallery, view
								// cleared, error shown to the user.
								gestureEnableFlags.Set ((int) eGestureEnableFlags.SheetLoaded, false);
								BackToGallery ();
								pdvfView.Clear ();
								Trace.Error(UserText.ErrorOnDocumentOpen);
							}
						};
						pdvfView.Refresh(sheetPath, sheetDocument.PageNumber, 1, Vector2.zero, sheetDocument.Rotation, onSheetLoaded);
					};
				}

				// Same stale-result guard as in the PDVF path, applied to the content request.
				var loadingSheetUUID = sheetUUID;
				Action<ResultInfo, string> onLoaded = (ResultInfo res, string sheetPath) =>
	                {
	                    if(sheetDocument == null || loadingSheetUUID != sheetDocument.UUID)
	                    {
	                        Debug.LogWarning("sheet loaded too late");
	                        return;
	                    }
	                    // Success needs both an OK result and a non-empty local path.
	                    if (res.res == Result.OK && !string.IsNullOrEmpty(sheetPath))
	                    {
							setSheet(sheetPath);
							// For PDVF this is set before the page has finished loading, because
							// setSheet only starts that load.
							gestureEnableFlags.Set((int) eGestureEnableFlags.SheetLoaded, true);
	                    }
	                    else
	                    {
							progressContainer.setEnabled(false);
							// On a failed download with a tracker requested and a selected
							// non-history issue, the issue's markup opens in 3D instead of
							// returning to the gallery. The error is reported in both cases.
							if (showIssueTracker && issueTracker.markersList.GetSelectedNotHistoryIssueData() != null)
							{
									Markers2.OpenSelectedMarkupIn3D();
							}
							else
							{
	                       		gestureEnableFlags.Set((int) eGestureEnableFlags.SheetLoaded, false);
	                        	BackToGallery();
							}
	                        Trace.Error(UserText.ErrorOnDocumentOpen);
	                    }
	                };
                RevisionControl.Prj4_RequestContent(sheetDocument.Body, ralveto.Project.ContentSubtype.REQ_SHEET_FILE, onLoaded, null, -1, 1);
            }
            else
            {
                // Same sheet: the view pans only when a target is given and a shield click in this
                // frame has not suppressed it.
                if (moveSheetOnMarkerSelect && pos != Vector2.zero)
                    currentSheetView.MoveToPosition(pos);

                whenSheetIsFullyLoaded();
            }
        }
        else
        {
            // Unknown UUID: state is cleared and the user goes back to the gallery.
            Debug.LogWarning("Can't find sheet with guid: " + sheetUUID);
            Clear();
            BackToGallery();
        }
        // These run synchronously, before any asynchronous load finishes, so they reflect the
        // request rather than the loaded view.
        RefreshNextPrevState();
        fullscreenToolbar.RefreshIssueTitle(issueTracker.markersList.selectedIssue);
        RefreshEditMarkupVisibility();
        RefreshLayout();
    }

    /// <summary>
    /// Top space the sheet must leave free. Fullscreen reserves 48 px; otherwise 33 px plus 48 px
    /// per enabled bar. Example: both bars enabled gives 33 + 48 + 48 = 129.
    /// </summary>
    float topBorder
    { 
        get 
        {
            if (IsFullscreen) 
                return 48f;

            float res = 33f;

            if (standartTopBars.enabled)
                res += 48f;

            if (toolbar2.enabled)
                res += 48f;

            return res;
        }
    }

    /// <summary>
    /// Full-width fit area below the toolbars. Example: screen height 1080 with both bars gives
    /// Rect(0, 129, width, 951).
    /// </summary>
    public Rect GetFitRect()
    {
        return new Rect(0, topBorder, UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight - topBorder);
    }


    /// <summary>
    /// A replaced view is unsubscribed, cleared and hidden before the new one is installed.
    /// Removing the handler before adding it keeps a single subscription when the same view is set
    /// again.
    /// </summary>
    void SetView(ISheetView view) 
    {
        if (currentSheetView != null && currentSheetView != view)
        {
            currentSheetView.OnDoubleClick -= HandleDoubleClick;
            currentSheetView.Clear();
            currentSheetView.Visible = false;
            currentSheetView = null;
        }
        currentSheetView = view;
        if(currentSheetView != null) 
        {
			currentSheetView.OnDoubleClick -= HandleDoubleClick;
			currentSheetView.OnDoubleClick += HandleDoubleClick;
			currentSheetView.Visible = true;
        }
        RefreshGestureSystem();
        RefreshViewPortShieldsVisibility();
        
        var project = LoadedProject.Instance;
		// Enabled only when the project has a viewer scene. Access rights are handled separately
		// through Passive in RefreshCreateOverlayAccess.
		positionOn3d.setEnabled(project != null && project.Prj4_IsExistViewerScene());
    }

    /// <summary>
    /// Passive unless a project is loaded, change operations are allowed, a sheet is open and the
    /// gallery grants OVERLAY rights on it.
    /// </summary>
    void RefreshCreateOverlayAccess()
    {
		bool canUse = LoadedProject.Instance != null
		              && !LoadedProject.AllChangeOperationsDisabled ()
						&& sheetDocument != null 
						&& DocumentsGallery.HasActionRights(sheetDocument, DocumentsGallery.eSheetActions.OVERLAY);
        positionOn3d.Passive = !canUse;
    }
    
    /// <summary>
    /// Markups appear only with the tracker visible, markup mode on and a non-history issue
    /// selected. Without a snapshot they are drawn over the sheet; with one they go on the snapshot
    /// preview and the sheet markups are hidden. Every other case clears them.
    /// </summary>
    void RefreshMarkups()
    {
        if (currentSheetView == null)
        {
            ClearMarkups();
            return;
        }

        vim.Marker marker = issueTracker.markersList.GetSelectedNotHistoryIssueData();
        var vimMarkups = SelectedIssueMarkups;
        if (issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
        {
            if (marker != null)
            {
                if (marker.snapshot == null)
                {
                    var markupAreAbovePorts = !currentSheetView.IsPDVF();
                    markups.ShowMarkups(vimMarkups, markupAreAbovePorts, currentSheetView.GetDocumentRect(), currentSheetView.GetPointsWidth(), false, false, false, false);
                    markups.Visible = true;
                    CloseSnapshotMarkups();
                }
                else
                {
                    ShowMarkupOnSnapshot(marker, vimMarkups);
                    markups.Clear();
                    markups.Visible = false;
                }
            }
            else
            {
                ClearMarkups();
            }
        }
        else
        {
            ClearMarkups();
        }

        RefreshViewPortShieldsVisibility();

        // Shields show only with the tracker visible in 2D mode.
        ToggleIssuesSheilds(issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode2D);
        
        RefreshEditMarkupVisibility();
    }

    public void ClearMarkups()
    {
        markups.Visible = false;
        markups.Clear();
        CloseSnapshotMarkups();
    }
    
    /// <summary>
    /// Viewport-to-scene buttons need a viewer scene. They hide during tracker markup mode,
    /// new-issue or edit mode, and the crop and jump modes. Nothing changes when no view is
    /// installed.
    /// </summary>
    void RefreshViewPortShieldsVisibility()
    {
        if (currentSheetView == null) return;

		var project = LoadedProject.Instance;
        bool isExistSceneForCurrentProject = project != null && project.Prj4_IsExistViewerScene();
        bool modeMarkup = issueTracker.issueModes.current == ToggleIssueModes.Mode.ModeMarkup;
        bool isInCreatingViewPortMode = createSheetPortManager.Visible;        
        viewport2SceneButtons.Visible = !(issueTracker.Visible && modeMarkup) && (isExistSceneForCurrentProject && !isInNewIssueState && !isInCreatingViewPortMode) && !jumpTo3dManager.Visible;

        if (viewport2SceneButtons.Visible)
        {
            viewport2SceneButtons.SetImageRect(currentSheetView.GetDocumentRect());
        }
    }
    
    /// <summary>
    /// The snapshot preview takes the zoom when visible. A sheet view must still exist even for the
    /// preview.
    /// </summary>
    public void ZoomInHandler()
    {
        if (currentSheetView == null) return;

        if (markerLargePreview.Visible) markerLargePreview.ZoomIn();
        else currentSheetView.ZoomIn();
    }
    public void ZoomOutHandler()
    {
        if (currentSheetView == null) return;

        if (markerLargePreview.Visible) markerLargePreview.ZoomOut();
        else currentSheetView.ZoomOut();
    }

    /// <summary>
    /// Fit uses GetFitRect, so the result depends on which toolbars are enabled at that moment.
    /// </summary>
    public void FitHandler()
    {
        if (currentSheetView == null) return;

        var rect = GetFitRect();
        if (markerLargePreview.Visible) markerLargePreview.Fit(rect);
        else currentSheetView.FitToScreen(rect);
    }

	/// <summary>
	/// Cached on first access, since Awake and many handlers reach the issue tracker repeatedly.
	/// </summary>
	IssueTrackerScreen _issueTracker;
	IssueTrackerScreen issueTracker
	{
		get{
			if (_issueTracker == null) _issueTracker = aux.Singleton<IssueTrackerScreen>.Instance;
			return _issueTracker;
		}
	}
	Markers2 _markers2;
	Markers2 markers2
	{
		get{
			if (_markers2 == null) _markers2 = aux.Singleton<Markers2>.Instance;
			return _markers2;
		}
	}
    
    public ToggleIssueModes issueModes { get { return issueTracker.issueModes; } }

    public GUIMarkers guiMarkers
    {
        get { return issueTracker.guiMarkers; }
    }
    
    /// <summary>
    /// Switches to markup mode, shows the tracker, then reruns selection handling for the current
    /// element. A null element falls through to RefreshMarkups.
    /// </summary>
    public void HandleIssueTrackerBtn()
    {
        aux.Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
        ToggleMarkersMode(true);
        HandleSelectedMarkerChanged(issueTracker.markersList.selectedIssueElem);
    }
    public void CloseIssueTracker()
    {
        ShowNormalView(false);
        ToggleMarkersMode(false);
    }
    
    /// <summary>
    /// Applies the tracker's visibility to the top bars, layout, issues button, markups, shields,
    /// viewport buttons and the edit button. Turning it off also clears markups and the snapshot
    /// preview.
    /// </summary>
    void ToggleMarkersMode(bool enable)
    {
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.Markers, enable, false);
        ToggleIssueTracker(enable);
        RefreshLayout();
        RefreshToggleIssuesButton(sheetDocument);

        if (!enable)
        {
            markups.Clear();
            markups.Visible = false;
            CloseSnapshotMarkups();
        }

        ToggleIssuesSheilds(enable && issueModes.current == ToggleIssueModes.Mode.Mode2D);

        RefreshViewPortShieldsVisibility();

        RefreshEditMarkupVisibility();
    }

    public void ToggleIssuesSheilds(bool visible)
    {
        issuesSheilds.Visible = visible;
        if (visible && currentSheetView != null)
        {
            Rect docRect = currentSheetView.GetDocumentRect();
            issuesSheilds.SetImageRect(docRect);
        }
    }
    
    void ToggleIssueTracker(bool enable)
    {
        if (enable)
            issueTracker.Open(this);
        else
            issueTracker.ActualClose(this);
    }
    
    public void ShowFullScreenView(bool withIssueTracker)
    {
        ToggleFullscreen(true, withIssueTracker);
    }
    public void ShowNormalView(bool withIssueTracker)
    {
        ToggleFullscreen(false, withIssueTracker);
    }
    /// <summary>
    /// With withIssueTracker false the tracker keeps its own fullscreen state; only this screen's
    /// bars and layout change.
    /// </summary>
    void ToggleFullscreen(bool fullscreen, bool withIssueTracker)
    {
        fullscreenToolbar.Visible = fullscreen;
        if (withIssueTracker) issueTracker.ToggleFullScreen(fullscreen);
        standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.FullScreen, fullscreen);
        toolbar2VisibleFlags.Set((int) eToolbar2VisibleFlags.FullScreen, fullscreen);
        RefreshLayout();
    }
    
    /// <summary>
    /// Lets the layout follow the number of open marker panels while the tracker is attached.
    /// </summary>
    public void SubscribeForIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
        RefreshEditMarkupAccessability();
    }
    
    public void UnsubscribeFromIssueTracker()
    {
        guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
    }
    
    /// <summary>
    /// A selected marker that does not appear on this sheet is deselected, and the mode returns to
    /// 2D.
    /// </summary>
    void ClearSelectedMarkerIfItsNotOnTheSheet(ralveto.Project.Sheet sheetDoc)
    {
        MarkerElement2 selected = issueTracker.markersList.selectedIssueElem;
        if (selected != null)
        {
            var sheets = markers2.GetMarkerSheets(selected.markerComponent, null);
            bool on = sheets.Exists(s => s.UUID == sheetDoc.UUID);
            if (!on)
            {
                issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                guiMarkers.ClearSelectedMarker();
            }
        }
    }
    
    /// <summary>
    /// State 0 means the tracker is hidden or not filtered to this sheet alone. Clicking then shows
    /// the tracker in 2D if needed, filters to this sheet and drops an off-sheet selection. State 1
    /// removes that filter and hides the tracker.
    /// </summary>
    void HandleXIssuesToggleCallback()
    {
		if (sheetDocument == null) return;

        if (toggleIssues.CurrentState == 0)
        {
			if (!issueTracker.Visible)
			{
				aux.Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.Mode2D);
        		ToggleMarkersMode(true);
			}

            if (!SelectedOnlyThisSheetFilter(sheetDocument)) aux.Singleton<MarkerFilers>.Instance.SetSheetFilter(sheetDocument);
            
            ClearSelectedMarkerIfItsNotOnTheSheet(sheetDocument);
        }
        else
        {
            if (SelectedOnlyThisSheetFilter(sheetDocument)) aux.Singleton<MarkerFilers>.Instance.ResetSheetFilter();
            ToggleMarkersMode(false);
        }
        RefreshToggleIssuesButton(sheetDocument);
    }
    
    /// <summary>
    /// Layout includes the edit-markup button only with a selected issue, visible tracker, markup
    /// mode and markers enabled. This method only ever disables the element, never enables it.
    /// </summary>
    void RefreshEditMarkupVisibility()
    {
        editMarkupLayoutElement.IgnoreLayout = !(issueTracker.markersList.selectedIssueElem != null && issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.ModeMarkup && markers2.IsMarkersEnabled());
        if (editMarkupLayoutElement.IgnoreLayout)
        {
            editMarkupLayoutElement.element.setEnabled(false);
        }
    }


    void StartMarkerCreation()
    {
        CreateNewIssue();
    }

    public void HandleOnCreateNewIssue()
    {
        CreateNewIssue();
    }

    /// <summary>
    /// Returns early on an unchanged value, so the aggregates get no redundant updates. While true,
    /// the new-issue flags switch the bars, gestures are off through NotNewIssue, and viewport
    /// buttons are hidden.
    /// </summary>
    bool isInNewIssueState
    {
        get { return _isInNewIssueState; }
        set
        {
            if (_isInNewIssueState == value) return;
            _isInNewIssueState = value;
            standartTopBarVisibleFlags.Set((int)eStandartTopBarVisibleFlags.NewIssue, _isInNewIssueState, false);
            toolbar2VisibleFlags.Set((int) eToolbar2VisibleFlags.NewIssue, _isInNewIssueState, false);
            gestureEnableFlags.Set((int)eGestureEnableFlags.NotNewIssue, !_isInNewIssueState);
            RefreshViewPortShieldsVisibility();
        }
    }

	bool _isInNewIssueState = false;
	bool _isLoadingSheet = false;

    /// <summary>
    /// Ignored during a load. The tracker is hidden while the creation GUI is open, and its earlier
    /// visibility decides what cancel restores.
    /// </summary>
    void CreateNewIssue(vim.SMarker externalSMarker = null)
    {
        if (isLoadingSheet) return;

        isInNewIssueState = true;
        
        bool issueTrackerIsVisible = issueTracker.Visible;
        if (issueTrackerIsVisible)
        {
            ToggleMarkersMode(false);
        }

        Action restore = () =>
        {
            isInNewIssueState = false;
        };

        Action<GUICreateIssueMarkup.ReturnData> OnDone = (GUICreateIssueMarkup.ReturnData returnData) =>
        {
            var issuePos = returnData.issuePosition2D;

            // The marker's sheet data centres the view on the picked 2D position at zoom 1.
            var markersSheetData = new SheetMarkerData()
            {
                sheetDoc = sheetDocument,
                viewCenter = issuePos,
                viewZoom = 1,
                markerPosSheet = issuePos
            };

            SheetsHelper.Transfrom2SceneData data;
            // 3D mapping is attached only when the sheet has data and the position falls where
            // SheetsHelper can transform it to the scene.
            if (sheetDocument.sheet != null && SheetsHelper.TransformSheetPosition2Scene(sheetDocument, issuePos, out data))
            {
                Debug.LogWarning("mapsOn3D");
                markersSheetData.Set3dData(new SheetMarkerMappingData(data.port, data.portUV, data.scenePos, data.viewDir));
            }
            restore();
            ToggleMarkersMode(true);
            aux.Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);

            aux.Singleton<Markers2>.Instance.UserFinishedMarkerCreation(NN<IssueTemplateData>.TryCreate(new IssueTemplateData(returnData.title)).Value, new aux.SnapshotAndPreview(returnData.screenShotTexture), returnData.issuePosition3D, externalSMarker, returnData.texture, markersSheetData, null, returnData.vimMarkups, null, null);
        };

        // After cancel, the tracker and markups come back only if the tracker was open when
        // creation started.
        Action OnCancel = () =>
        {
            restore();
            if (issueTrackerIsVisible)
            {
                ToggleMarkersMode(true);
                RefreshMarkups();
            }
        };
        
        // The current sheet view is the background gesture handler, so the sheet can still be
        // panned and zoomed while positioning the issue.
        var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eCREATION, OnDone, OnCancel)
                       {
                           allowSetPositionMode2D = true, sheetVIew = currentSheetView, zoomHandler = this,
                           backgroundHandlers = new List<IGestureHandler>() { currentSheetView },
                       };
        aux.Singleton<GUICreateIssueMarkup>.Instance.Open(openData);
    }

    /// <summary>
    /// Needs the tracker visible in markup mode with a selected issue. Preview props are read
    /// before ToggleMarkersMode(false), because that call closes the snapshot preview.
    /// </summary>
    public void HandleOnEditMarkup()
    {
        if (isLoadingSheet) return;
        if (!issueTracker.Visible || issueModes.current != ToggleIssueModes.Mode.ModeMarkup || issueTracker.markersList.selectedIssueElem == null) return;

        var marker = issueTracker.markersList.selectedIssueElem.markerComponent.data;

        ImageGestureHandler.ImgProps screenshotProps = null;
        if (markerLargePreview.Visible)
        {
            screenshotProps = markerLargePreview.GetProps();
        }

        isInNewIssueState = true;
        ToggleMarkersMode(false);
        // Opens the editor once any snapshot texture is ready. restore brings the tracker back and
        // releases the cached texture.
        Action<UnityEngine.Texture2D> OpenEditGui = (UnityEngine.Texture2D tex) =>
        {
            Action restore = () =>
            {
                isInNewIssueState = false;
                ToggleMarkersMode(true);
                if (tex != null)
                {
                    aux.TextureCacheExtension.UnUse(tex);
                }
            };

            Action<GUICreateIssueMarkup.ReturnData> OnDone = (GUICreateIssueMarkup.ReturnData returnData) =>
            {
                restore();
                aux.Singleton<Markers2>.Instance.SendMarkup(marker, returnData.vimMarkups, returnData.texture, new aux.SnapshotAndPreview(returnData.screenShotTexture));
            };
            
            Action OnCancel = () =>
            {
                restore();
                RefreshMarkups();
            };

            // Markups are copied into a new list, so edits do not touch the selected issue's list
            // until SendMarkup. When editing over a texture, an EmptyGestureHandler keeps the
            // sheet still.
            var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eEDIT, OnDone, OnCancel)
                           {
                               markups2edt = new List<vim.Marker.Markup>((SelectedIssueMarkups == null ? new List<vim.Marker.Markup>() : SelectedIssueMarkups)),
                               zoomHandler = this,
                               texture = tex,
                               sheetVIew = currentSheetView,
                               backgroundHandlers = new List<IGestureHandler>() 
                               { 
                                                        (IGestureHandler)(tex == null ? currentSheetView : new EmptyGestureHandler()) 
                               }
                           };

            if (openData.texture != null && screenshotProps != null)
            {
                openData.screenshotProps = screenshotProps;
            }

            aux.Singleton<GUICreateIssueMarkup>.Instance.Open(openData);
        };

        // With a snapshot, the PNG is downloaded first and the editor opens only for a non-empty
        // path and a non-null texture. Without one, the editor opens over the sheet.
        if (marker.snapshot != null)
        {
            Action<ResultInfo, string, string, int> OnPNGDownloaded = delegate(ResultInfo result, string path, string backgroundName, int backgroundType)
                                                         {
                                                             if (!string.IsNullOrEmpty(path))
                                                             {
                                                                 Action<UnityEngine.Texture> PNGDownloaded = (UnityEngine.Texture texture) =>
                                                                                                             {
                                                                                                                 if (texture != null)
                                                                                                                 {
                                                                                                                     OpenEditGui(texture as UnityEngine.Texture2D);
                                                                                                                 }
                                                                                                             };

                                                                 aux.ProjectHelper.RequestToDownloadImage(path, false, UnityEngine.FilterMode.Point, PNGDownloaded);
                                                             }
                                                         };
            vim.Marker.api.RequestSnapshot(marker, false, OnPNGDownloaded, null);
        }
        else
        {
            OpenEditGui(null);
        }
    }

    /// <summary>
    /// Opens the editor in crop mode over the texture pasted into chat. Both done and cancel go
    /// back to the issue chat; only done carries the cropped screenshot.
    /// </summary>
    public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData)
    {
        if (isLoadingSheet) return;

        if (!issueTracker.Visible || issueTracker.markersList.selectedIssueElem == null)
        {
            return;
        }
        isInNewIssueState = true;
        ToggleMarkersMode(false);

        Action restore = () =>
        {
            isInNewIssueState = false;
            ToggleMarkersMode(true);
            RefreshMarkups();
        };
        
        Action<GUICreateIssueMarkup.ReturnData> OnDone = (GUICreateIssueMarkup.ReturnData returnData) =>
        {
            restore();
            Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, new markup.create.ReturnData { screenShotTexture = returnData.screenShotTexture }, Markers2.eGoBackToChatModes.IssueTracker);
        };
        
        Action OnCancel = () =>
        {
            restore();
            Markers2.Instance.OpenIssueChat(pasteData.marker, inputData, Markers2.eGoBackToChatModes.IssueTracker);
        };

        var openData = new GUICreateIssueMarkup.OpenData(GUICreateIssueMarkup.OpenData.Mode.eEDIT, OnDone, OnCancel)
                       {
                           cropMode = true,
                           texture = pasteData.texture.texture
                       };

        aux.Singleton<GUICreateIssueMarkup>.Instance.Open(openData);
    }

    /// <summary>
    /// Only name changes refresh the fullscreen title.
    /// </summary>
    void OnSelectedMarkerPropsChanged(MarkerComponent arg1, vim.Marker.Field arg2)
    {
        if ((arg2 & vim.Marker.Field.Name) != 0)
        {
            fullscreenToolbar.RefreshIssueTitle(issueTracker.markersList.selectedIssue);
        }
    }
    
    /// <summary>
    /// In 2D mode the target sheet is chosen in order: the current sheet if the marker is on it,
    /// the marker's only sheet, then the sheet it was created on. If none applies, the issue markup
    /// opens instead. Reopening the current sheet only pans to the marker.
    /// </summary>
    public void HandleSelectedMarkerChanged (MarkerElement2 mrk2)
    {
        fullscreenToolbar.RefreshIssueTitle(issueTracker.markersList.selectedIssue);
        RefreshEditMarkupAccessability();
        if (mrk2 != null && sheetDocument != null)
        {
            MarkerComponent marker = mrk2.markerComponent;
            var sheets = aux.Singleton<Markers2>.Instance.GetMarkerSheets(marker, null);
            if (issueModes.current == ToggleIssueModes.Mode.Mode2D)
            {
                bool handled = false;

                int indexSheet = sheets.FindIndex(s => s.UUID == sheetDocument.UUID);
                bool markerIsExistOnSheet = indexSheet >= 0;
                if (markerIsExistOnSheet)
                {
                    handled = true;
                    var sheet = sheets[indexSheet];
                    this.OpenFullViewAndSetSheet(sheetDocument.UUID, marker.data, sheet.pos, false, true);
                }


                if (!handled)
                {
                    IssueSheetCache.Sheet sheetToMoveViewTo = null;
                    if (sheets.Count == 1)
                    {
                        sheetToMoveViewTo = sheets[0];
                    }
                    else if (MarkersHelper.IsMarkerCreatedOnSheet(marker.data))
                    {
                        sheetToMoveViewTo = sheets.Find(s => s.UUID == marker.data.sheet.UUID);
                    }

                    if (sheetToMoveViewTo != null)
                    {
                        handled = true;
                        this.OpenFullViewAndSetSheet(sheetToMoveViewTo.UUID, marker.data, sheetToMoveViewTo.pos, false, true);
                    }
                }

                if (!handled)
                {
                    handled = true;
                    Markers2.OpenSelectedIssueMarkup();
                }
            }
            else if(issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                Markers2.OpenSelectedIssueMarkup();
            }
        }
        else
        {
            RefreshMarkups();
        }
    }

    /// <summary>
    /// Enabled only when a non-history issue is selected and Markers2 allows UPDATE on it.
    /// </summary>
    void RefreshEditMarkupAccessability()
    {
        var available = issueTracker.markersList.GetSelectedNotHistoryIssueData() != null && markers2.IsEnabled(vim.Marker.OP.UPDATE, issueTracker.markersList.GetSelectedNotHistoryIssueData());
        editMarkup.Passive = !available;
    }

    public void HandleSelectedMarkupChanged()
    {
        RefreshMarkups();
    }

    /// <summary>
    /// A changed mode switches view: 3D closes the tracker handler and opens the marker in 3D, 2D
    /// refreshes markups, markup opens the selected markup. Clicking 2D again reopens the marker's
    /// sheet.
    /// </summary>
    public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
    {
        if (issueTracker.markersList.selectedIssueElem != null)
        {
            MarkerComponent selectedMarkerComp = issueTracker.markersList.selectedIssueElem.markerComponent;
            if (mode != issueModes.current)
            {
                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    issueTracker.CallCloseOnHandler();
                    Markers2.OpenIn3D(selectedMarkerComp, null);                        
                }
                else if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.Mode2D);
                    RefreshMarkups();
                }
                else if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    Markers2.OpenSelectedIssueMarkup();
                }
            }
            else
            {
                if (mode == ToggleIssueModes.Mode.Mode2D)
                {
                    Markers2.OpenMarkerSheet(selectedMarkerComp, null, false);
                }
            }
        }
        RefreshEditMarkupVisibility();
    }
    
    /// <summary>
    /// Gestures are switched off through NotSnapshotView, so the sheet does not pan under the
    /// preview. CloseSnapshotMarkups turns them back on.
    /// </summary>
    public void ShowMarkupOnSnapshot(vim.Marker marker, List<vim.Marker.Markup> vimMarkups)
    {
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, false);
        markerLargePreview.Visible = true;
        markerLargePreview.Refresh(marker, vimMarkups);
    }
    
    public void CloseSnapshotMarkups()
    {
        gestureEnableFlags.Set((int)eGestureEnableFlags.NotSnapshotView, true);
        markerLargePreview.Visible = false;
        markerLargePreview.Clear();
    }

    /// <summary>
    /// A sheet double-click toggles fullscreen only while the tracker is visible and no snapshot
    /// preview is shown.
    /// </summary>
    void HandleDoubleClick()
    {
        if (issueTracker.Visible && markerLargePreview.Visible) return;
        
        if (issueTracker.Visible)
        {
            if (IsFullscreen) ShowNormalView(true);
            else ShowFullScreenView(true);
        }
    }
    
    void HandleOnSelectedSheetsChanged(List<ralveto.Project.Sheet> sheetsFilter)
    {
        RefreshToggleIssuesButton(sheetDocument);
    }
    
    /// <summary>
    /// Shows the count of non-closed markers on the sheet. The toggle is 1 only with the tracker
    /// visible and the filter set to exactly this sheet. With no sheet, only the title resets to
    /// zero.
    /// </summary>
    void RefreshToggleIssuesButton(ralveto.Project.Sheet sheet)
    {
        if (sheet != null)
        {
            int issuesCout = aux.Singleton<Markers2>.Instance.GetNonClosedSheetMarkers(sheet).Count;
            toggleIssues.Title = string.Format(UserText.Issues, issuesCout);
            toggleIssues.CurrentState = !issueTracker.Visible || !SelectedOnlyThisSheetFilter(sheet) ? 0 : 1;
        }
        else
        {
            toggleIssues.Title = string.Format(UserText.Issues, 0);
        }
    }

    /// <summary>
    /// True only for a filter of exactly one sheet with this UUID. An empty or multi-sheet filter
    /// gives false.
    /// </summary>
    bool SelectedOnlyThisSheetFilter(ralveto.Project.Sheet sh)
    {
        if (sh == null) return false;

        var list = aux.Singleton<MarkerFilers>.Instance.SelectedSheets;
        return list.Count == 1 && list[0].UUID == sh.UUID;
    }

    /// <summary>
    /// The int argument is ignored.
    /// </summary>
    public void RefreshLayout(int i)
    {
        RefreshLayout();
    }
    /// <summary>
    /// Reserves 256 px on the right for each visible marker panel while the tracker is shown
    /// outside fullscreen. Example: 2 panels give 512. The view's margin is left alone during a
    /// load.
    /// </summary>
    void RefreshLayout()
    {
        int rightMarginPix = 0;
        if (issueTracker.Visible && !IsFullscreen)
        {
            int panelsCount = guiMarkers.VisiblePanelsCount();
            rightMarginPix = panelsCount * 256;
        }
        
        var offset = new RectOffset(0, rightMarginPix, 0, 0);
        toolbar2.setMargin(offset);
        markerLargePreview.SetMarginFromRight(rightMarginPix);

        if (!isLoadingSheet && currentSheetView != null) currentSheetView.SetRightMargin(rightMarginPix);
    }
    public void Quit()
    {
        BackToGallery();
    }

    /// <summary>
    /// Selects and scrolls to the current sheet in the gallery before switching the application
    /// state to the gallery screen.
    /// </summary>
    void BackToGallery()
    {
        if (sheetDocument != null)
        {
            aux.Singleton<DocumentsGallery>.Instance.SelectElementAndScrollTo(sheetDocument);
        }
        aux.Singleton<application.logic.FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN;
    }
}
