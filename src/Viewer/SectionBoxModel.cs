/*
 * Drives an interactive clipping box made of six quads, one per ±X, ±Y and ±Z face, all parented
 * to one box transform; after each change, CutByBox pushes their world planes to the scene
 * builder. Awake builds the box and the corner gizmos, then picks a mode. SetMode stores a fresh
 * per-frame enumerator for moving one face, moving the whole box, uniform scaling or rotation, and
 * Update advances it with MoveNext while the box is interactable and its controls are visible.
 * Those loops share the dragging flag, which also turns scene navigation off during a drag. The
 * box can also be placed from marker cut planes, a selection's bounds, a sheet viewport or the
 * screen centre.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui5;
using UnityEngine.UI;
using aux;
using settings;
using section;
using static aux.TypeHelper;

public class SectionBoxModel : MonoBehaviour
{
    /// <summary>
    /// Read on each access; CutByBox and Clear skip the builder calls when it is null.
    /// </summary>
    SceneBuilder builder => SceneBuilder.Instance;

    /// <summary>
    /// Its state mirrors backface mode: 1 in BACKFACES and 0 otherwise. A click on its area toggles
    /// that mode, and SetMode shows it only in face mode outside TWO_PLANES.
    /// </summary>
    [SerializeField]
    MultistateCheckbox5 ctrlToDragBackface;

    [SerializeField]
    Text ctrlToDragBackfaceLabel;

    /// <summary>
    /// Alpha of the filled face quads; borders use 0.3 when unselected and 1 when selected.
    /// </summary>
    const float planeAlpha = 0.1f;
    const float NotSelectedBorderAlpha = 0.3f;
    const float SelectedBorderAlpha = 1f;

    /// <summary>
    /// Fallback scale for ScaleAllUpdate when the previous scale had a zero component; minSize is a
    /// const, so declaring it further down is fine.
    /// </summary>
    readonly Vector3 minSizeVec = new Vector3(minSize, minSize, minSize);
    /// <summary>
    /// CreateBox fills this once in the order +X, -X, +Y, -Y, +Z, -Z, so (0,1), (2,3) and (4,5) are
    /// opposite faces; CutByBox and the plane-index constants depend on this order.
    /// </summary>
    List<SectionPlane> boxPlanes = new List<SectionPlane>();

    /// <summary>
    /// Smallest allowed box extent on any axis, enforced by face moving, by scaling and by the
    /// padding when fitting to a selection.
    /// </summary>
    const float minSize = 1;
    [SerializeField] BoxCollider boxPrefab;
    GameObject box;
    BoxCollider boxCollider;
    Transform boxTransform;

    [SerializeField] GameObject snapPrefab;
    [SerializeField] Color snapsColor = Color.blue;
    /// <summary>
    /// Eight corner markers, shown only while a rotation is snapped.
    /// </summary>
    List<GameObject> snapGizmos = new List<GameObject>();
    GameObject snapContainer;

    public enum Mode
    {
        MOVE_ONE_FACE, //it is enabled by default
        MOVE,
        SCALE,
        ROTATE
    };

    /// <summary>
    /// NORMAL raycasts against the box collider and picks the face by the hit normal. TWO_PLANES
    /// and BACKFACES turn that collider off and pick the face by its own trigger collider.
    /// </summary>
    enum MOVE_MODE
    {
        NORMAL,
        TWO_PLANES,
        BACKFACES,
    }

    int layerSectionCut;
    /// <summary>
    /// Raycast mask with every layer except sectionCut and markers, built in Awake.
    /// </summary>
    int layerScene;

    /// <summary>
    /// The active per-frame loop; SetMode replaces it with a new enumerator, so any local drag
    /// state in the old loop is dropped.
    /// </summary>
    IEnumerator gesturesSupport = null;
    public Mode currentMode { get; private set; }
    public bool IsInteractable => IsInteractableProp.Value;

    Transform mainCameraTransform;
    EventedProperty<bool> IsInteractableProp = new EventedProperty<bool>();
    /// <summary>
    /// Set by ToggleSendStatOnAction; the next CutByBox records one manual-cut statistic and clears
    /// it.
    /// </summary>
    bool waitingForStatiscticsCut = false;
    /// <summary>
    /// True after Clear, which hides the box through IsControlsVisible; a cut, a screen-centre
    /// placement or ToggleInteractable sets it back to false.
    /// </summary>
    EventedProperty<bool> JustCleared = new EventedProperty<bool>();

    bool _dragging = false;
    bool dragging
    {
        get
        {
            return _dragging;
        }
        // Each write recomputes the navigation setting from IsDragging, so navigation is off only
        // while the box is interactable and a drag runs; writing false always turns it back on.
        set
        {
            _dragging = value;
            Singleton<SettingsService>.Instance.CurrentSettings.NavigationEnable = !IsDragging();
        }
    }

    /// <summary>
    /// Pixel diagonal of the 3D view, set in Start; RotationUpdate divides mouse movement by it so
    /// that rotation speed is relative to the view size.
    /// </summary>
    float screenDiag;

    public bool IsDragging() => IsInteractableProp.Value && dragging;

    public Vector3 GetBoxCenter() { return boxTransform.position; }

    /// <summary>
    /// Takes the largest absolute distance from the centre to the six face planes, which is half
    /// the largest extent; for example, scale (2,6,4) gives 3.
    /// </summary>
    public float GetBoxRadius()
    {
        var center = GetBoxCenter();
        float maxDist = 0;
        for (int i = 0; i < boxPlanes.Count; i++)
        {
            Plane p = GetPlane(i);
            float dist = Mathf.Abs(p.GetDistanceToPoint(center));
            if (dist > maxDist) maxDist = dist;

        }
        return maxDist;

    }

    /// <summary>
    /// Built in CreateBox; its handler shows or hides the box, and Update reads it before stepping
    /// the active loop.
    /// </summary>
    IGetEventedProperty<bool> IsControlsVisible;
    void Start()
    {
        // Pythagoras on the 3D view size; for example, 1920 by 1080 gives about 2203.
        screenDiag = Mathf.Sqrt(UnityHelpers.Width3d * UnityHelpers.Width3d + UnityHelpers.Height3d * UnityHelpers.Height3d);
        // TOUCH_DEVELOPMENT
        bool isTouch = aux.UnityHelpers.development_TouchSupport;
        // In touch mode the label comes from a format string, with rich-text size and colour tags
        // inserted around part of it.
        string txt = isTouch
            ? string.Format(UserText.CtrlToMoveBackfaceFormat, "<size=15><color=#3083F1FF>", "</color></size>")
            : UserText.MoveBackface;
        ctrlToDragBackfaceLabel.text = txt;
        ctrlToDragBackface.Area.onPointerClickWasOccurred += BackfaceClick;

    }

    public void ToggleSendStatOnAction(bool sendStat)
    {
        waitingForStatiscticsCut = sendStat;
    }

    void Awake()
    {
        // Assigning through the property also writes the navigation setting at startup.
        dragging = false;

        var cam = UnityHelpers.Camera3d;
        mainCameraTransform = cam.transform;

        var markersLayer = LayerMask.NameToLayer("markers");
        layerSectionCut = LayerMask.NameToLayer("sectionCut");
        // Inverting the two layer bits makes the screen-centre raycast in
        // PositionBoxAtScreenCenter ignore the box faces and the markers.
        layerScene = ~((1 << layerSectionCut) | (1 << markersLayer));
        // Must come after the layer lookup, because each face quad is put on layerSectionCut when
        // it is created.
        CreateBox();

        snapContainer = new GameObject("SectionBox snapObjects");


        // One gizmo per box corner; RotationUpdate positions them while snapped.
        for(int i=0;i<8;i++)
        {
            var go=GameObject.Instantiate(snapPrefab);
            go.GetComponent<MeshRenderer>().material.color = snapsColor;
            snapGizmos.Add(go);
            go.transform.parent = snapContainer.transform;

        }

        snapContainer.SetActive(false);
        // Starts in face mode; since moveMode begins as NORMAL, the backface button is shown.
        SetMode(Mode.MOVE_ONE_FACE);
    }

    /// <summary>
    /// Toggles between NORMAL and BACKFACES; in TWO_PLANES a click does nothing.
    /// </summary>
    private void BackfaceClick(UnityEngine.EventSystems.PointerEventData obj)
    {
        if (moveMode==MOVE_MODE.NORMAL)
        {
            ActivateBackfaceMoveMode();
        } else if (moveMode == MOVE_MODE.BACKFACES)
        {
            ActivateNormalMoveMode();
        }
    }

    /// <summary>
    /// Fits the box to the given objects' bounds when it can. Otherwise, and only if no box cut is
    /// currently present, it clears and places a new box at the screen centre.
    /// </summary>
    public void CutObjectsByBoxOrCreateNewIfNoCut(section.Manager.BoxOverObjectsData boxObjectsData = null)
    {
        var isCutCreatedBasedOnSelection = CutObjectsByBox(boxObjectsData);

        bool mustCreateManuallyCutBox = !isCutCreatedBasedOnSelection && !SceneBuilder.IsBoxCutPresentProp.Value;
        if (mustCreateManuallyCutBox)
            CreateNewBoxAtScreenCenter();
    }

    public void CreateNewBoxAtScreenCenter()
    {
        Clear();
        PositionBoxAtScreenCenter();
    }

    /// <summary>
    /// Acts only on a list of exactly six cuts, read as pairs (0,1), (2,3) and (4,5). The normals
    /// of cuts 0, 2 and 4 and all six distances are negated before the nine-value overload; a null
    /// marker or any other count leaves the box unchanged.
    /// </summary>
    public void SetSectionBox(vim.Marker marker)
    {
        if (marker == null)
            return;
        var sectionCuts = marker.Sectioncuts;
        if (sectionCuts != null && sectionCuts.Count == 6)
        {
            var n0 = -sectionCuts[0].normal.ToV3();
            var n2 = -sectionCuts[2].normal.ToV3();
            var n4 = -sectionCuts[4].normal.ToV3();
            var d0 = -sectionCuts[0].dist;
            var d1 = -sectionCuts[1].dist;
            var d2 = -sectionCuts[2].dist;
            var d3 = -sectionCuts[3].dist;
            var d4 = -sectionCuts[4].dist;
            var d5 = -sectionCuts[5].dist;
            SetSectionBox(n0, d0, d1, n2, d2, d3, n4, d4, d5);
        }
    }

    public void CreateBoxOverSheetAndFlyCamera(ralveto.Project.Sheet sheetDoc, vim.SViewPort port, float upperBound, float lowerBound)
    {

        // Maps viewport corners (0,0), (1,0) and (0,1) to scene points, giving width and height
        // vectors and, through their cross product, the unit normal of the viewport.
        var btmLeft = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, Vector2.zero);
        var btmRight = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(1, 0));
        var upperLeft = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0, 1));



        var vLeftRight = (btmRight - btmLeft);
        var vLeftUp = (upperLeft - btmLeft);

        Vector3 cross, d2;

        
        cross= Vector3.Cross(vLeftRight, vLeftUp);
        d2=cross.normalized;
         

        // The centre is the viewport centre shifted by minus half of (upperBound + lowerBound)
        // along the normal; for example, bounds 3 and -1 shift it by -1.
        var d1 = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0.5f)) - 0.5f * d2 * (upperBound + lowerBound);

        boxTransform.position = d1;
        // Local Z follows the height vector and local Y the normal, which matches the scale order
        // of width, thickness and height on the next line.
        boxTransform.rotation = Quaternion.LookRotation(vLeftUp, d2);
        boxTransform.localScale = new Vector3(vLeftRight.magnitude, upperBound - lowerBound, vLeftUp.magnitude);

        CutByBox(); // global cutting

        // Camera candidates look along the height direction tilted by plus or minus 30 degrees
        // about the width axis, and stand 0.6 viewport widths from their targets.
        var lengthScale = 0.6f;
        var lookAngle = 30f; //in degrees
        var quat = Quaternion.AngleAxis(lookAngle, vLeftRight.normalized);
        var lookLeftUp = quat * vLeftUp.normalized;
        lookLeftUp = lookLeftUp * vLeftRight.magnitude * lengthScale;

        quat = Quaternion.AngleAxis(-lookAngle, vLeftRight.normalized);
        var lookRightUp = quat * vLeftUp.normalized;
        lookRightUp = lookRightUp * vLeftRight.magnitude * lengthScale;

         

        // Targets are viewport points (0.5, 0) and (0.5, 1); candidates aimed at the second get
        // priority 1.5.
        var leftPoint = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 0f));
        var rightPoint = SheetsHelper.TransformPortPos2Scene(sheetDoc, port, new Vector2(0.5f, 1f));

        var camPos = new List<Cam2InterestPos>();
        camPos.Add(new Cam2InterestPos(-lookLeftUp + leftPoint, leftPoint,1));
        camPos.Add(new Cam2InterestPos(-lookRightUp + leftPoint, leftPoint,1));
        camPos.Add(new Cam2InterestPos(lookLeftUp + rightPoint, rightPoint,1.5f));
        camPos.Add(new Cam2InterestPos(lookRightUp + rightPoint, rightPoint,1.5f));

        var currentCameraPos= UnityHelpers.CameraTransform.position;

        int minPosId = 0;
        var minLen = float.MaxValue;
        // Picks the lowest distance from the current camera divided by priority; for example, a
        // candidate 15 units away at 1.5 scores 10 and beats one 12 units away at 1.
        for (int i=0;i<camPos.Count;i++)
        {
            var p = camPos[i];
            cross= currentCameraPos - p.camPos ;
            var len = cross.magnitude/p.priorityKff;
            if (len < minLen)
            {
                minLen = len;
                minPosId = i;
            }
        }

        var j= camPos[minPosId];
        var flyToPos = j.camPos;
        var lookToDir = j.interestPoint - flyToPos; 
        var up = AdvancedCamera.CalculateUp(lookToDir);
        Singleton<AdvancedCamera>.Instance.FlyCamera(flyToPos, lookToDir, up);

    }

    /// <summary>
    /// A candidate camera position, the point it looks at, and a divisor that lets farther
    /// candidates win.
    /// </summary>
    struct Cam2InterestPos
    {
        public Cam2InterestPos(Vector3 camPos,Vector3 interestPoint, float priorityKff)
        {
            this.camPos = camPos;
            this.interestPoint = interestPoint;
            this.priorityKff = priorityKff;
        }
        public Vector3 camPos;
        public Vector3 interestPoint;
        public float priorityKff;
    }

    public void ActivateNormalMoveMode()
    {
        // NORMAL: every face visible, face colliders off, box collider on for raycasts.
        ActivateMove(MOVE_MODE.NORMAL, Vector3.zero, true, (int i) => (true, false));
    }
     

    public void Activate2IndividualPlanesMode(Vector3 pivotPoint)
    {
        // Shows and enables only faces 2 and 3 and stores pivotPoint; on release, MoveOneUpdate
        // pushes those faces outward so the point stays inside them.
        var enabledPlaneIndexes = new HashSet<int>() { LOWER_BOUND_PLANE_INDEX, UPPER_BOUND_PLANE_INDEX };
        Func<int, (bool, bool)> visibilityFunc = (int i) =>
        {
            var enabled = enabledPlaneIndexes.Contains(i);
            return (enabled, enabled);
        };

        ActivateMove(MOVE_MODE.TWO_PLANES, pivotPoint, false, visibilityFunc);
    }

    public void ActivateBackfaceMoveMode()
    {
        ActivateMove(MOVE_MODE.BACKFACES, Vector3.zero, false, BackfaceFunc);
    }
    /// <summary>
    /// A face is shown only when the camera is not on the side its outward normal points to, which
    /// makes it a far face. Its collider stays on either way, so the face under the cursor can be
    /// grabbed while the box collider is off.
    /// </summary>
    private (bool, bool) BackfaceFunc(int i)
    {
        var activeCollider = true;
        return (!GetPlane(i).GetSide(mainCameraTransform.position), activeCollider);
    }

    /// <summary>
    /// Common mode switch: stores the mode and pivot, sets the box collider, applies the (visible,
    /// collider) pair from the function to each face, then syncs the checkbox.
    /// </summary>
    void ActivateMove(MOVE_MODE mode, Vector3 boundsEdgePoint, bool enableBoxCollider, Func<int, (bool, bool)> planeVisibilityAndColliderFunction)
    {
        moveMode = mode;
        boundsEdgePointForIndividualMode = boundsEdgePoint;
        boxCollider.enabled = enableBoxCollider;
        for (var i = 0; i < boxPlanes.Count; i++)
        {
            var (activeVisual, activeCollider) = planeVisibilityAndColliderFunction(i);
            boxPlanes[i].tm.gameObject.SetActive(activeVisual);
            boxPlanes[i].ToggleCollider(activeCollider);
        }
        RefreshBackfaceState();
        DisableScreenshot.Call();
    }

    void RefreshBackfaceState()
    {
        ctrlToDragBackface.State = (moveMode == MOVE_MODE.BACKFACES) ? 1 : 0;
    }
    /// <summary>
    /// Runs every frame in BACKFACES, because which faces are far changes as the camera or the box
    /// moves.
    /// </summary>
    void RefreshBackfaces()
    {
        if (moveMode == MOVE_MODE.BACKFACES)
        {
            for (var i = 0; i < boxPlanes.Count; i++)
            {
                var (activeVisual, activeCollider) = BackfaceFunc(i);
                boxPlanes[i].tm.gameObject.SetActive(activeVisual);
                boxPlanes[i].ToggleCollider(activeCollider);
            }
        }
    }
    /// <summary>
    /// Negated signed distance from point to face 3's plane, so the value is positive when point
    /// lies on the inward side of face 3.
    /// </summary>
    public float GetUpperBound(Vector3 point)
    {
        return -1f * GetSignedDistanceToPlane(UPPER_BOUND_PLANE_INDEX, point);
    }

    /// <summary>
    /// Signed distance to face 2's plane: positive beyond that face along its outward normal.
    /// </summary>
    public float GetLowerBound(Vector3 point)
    {
        return GetSignedDistanceToPlane(LOWER_BOUND_PLANE_INDEX, point);
    }

    float GetSignedDistanceToPlane(int planeIndex, Vector3 point)
    {
        var plane = GetPlane(planeIndex);
        return plane.GetDistanceToPoint(point);
    }

    /// <summary>
    /// Rebuilt from the face's live world normal and position on every call.
    /// </summary>
    Plane GetPlane(int planeIndex)
    {
        var sectionPlane = boxPlanes[planeIndex];
        return new Plane(sectionPlane.tm.forward, sectionPlane.tm.position);
    }

    /// <summary>
    /// Takes three pairs of parallel planes in the n·x + d = 0 form that CutByBox emits, where the
    /// second plane of each pair faces the other way. Along n0=(1,0,0), faces at x=5 and x=1 give
    /// d0=-5 and d1=1, so a=-3, the centre x is 3 and the z scale |d0+d1| is 4.
    /// </summary>
    public void SetSectionBox(Vector3 n0, float d0, float d1,
        Vector3 n2, float d2, float d3,
        Vector3 n4, float d4, float d5, bool silently = false)
    {
        float a = (d0 - d1) / 2f;
        float b = (d2 - d3) / 2f;
        float c = (d4 - d5) / 2f;

        // Three-plane intersection solving n0·x=-a, n2·x=-b, n4·x=-c, which is the midpoint of
        // each pair; the divisor is zero when the three normals are coplanar.
        var cpos = -(a * Vector3.Cross(n2, n4) + b * Vector3.Cross(n4, n0) + c * Vector3.Cross(n0, n2))
                    /
                    Vector3.Dot(n0, Vector3.Cross(n2, n4));

        boxTransform.position = cpos;
        // Local Z follows n0 and local Y follows n2, so the z scale comes from the n0 pair and the
        // y scale from the n2 pair; Abs keeps the sizes positive.
        boxTransform.rotation = Quaternion.LookRotation(n0, n2);
        boxTransform.localScale = new Vector3(Mathf.Abs(d4 + d5), Mathf.Abs(d2 + d3), Mathf.Abs(d0 + d1));

        CutByBox(silently);
    }

    /// <summary>
    /// Also clears JustCleared, so enabling shows the box; disabling ends any drag, which turns
    /// navigation back on.
    /// </summary>
    public void ToggleInteractable(bool interactable)
    {
        IsInteractableProp.Value = interactable;
        JustCleared.Value = false;
        if (!interactable)
            dragging = false;
    }

    /// <summary>
    /// Transparent hides each fill renderer and tints the border; the borders keep the unselected
    /// alpha.
    /// </summary>
    public void ToggleFacesTransparent(bool transparent)
    {
        boxPlanes.ForEach(p => p.ToggleMode(transparent));
    }

    /// <summary>
    /// Leaving face mode turns BACKFACES back into NORMAL. The backface button shows only in face
    /// mode outside TWO_PLANES. Each call makes a new enumerator, so the loop starts with no
    /// selection.
    /// </summary>
    public void SetMode(Mode mode)
    {
        currentMode = mode;
        if (currentMode != Mode.MOVE_ONE_FACE)
        {
            if (moveMode == MOVE_MODE.BACKFACES)
                ActivateNormalMoveMode();
        }

        var uiButtonEnabled = (currentMode == Mode.MOVE_ONE_FACE) && (moveMode != MOVE_MODE.TWO_PLANES);
        ctrlToDragBackface.gameObject.SetActive(uiButtonEnabled);
        switch (currentMode)
        {
            case Mode.MOVE_ONE_FACE:
                gesturesSupport = MoveOneUpdate();
                break;
            case Mode.MOVE:
                gesturesSupport = MoveUpdate();
                break;
            case Mode.SCALE:
                gesturesSupport = ScaleAllUpdate();
                break;
            case Mode.ROTATE:
                gesturesSupport = RotationUpdate();
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Turns clipping off and sets JustCleared, which hides the box unless a box cut is present.
    /// </summary>
    public void Clear()
    {
        dragging = false;
        if (builder != null)
        {
            builder.DisableSectionClipping();
            DisableScreenshot.Call();
        }
        JustCleared.Value = true;
    }

    public event System.Action OnFinishUpdate;
    /// <summary>
    /// Each loop yields once per iteration, so one MoveNext handles one frame of input; listeners
    /// are notified afterwards.
    /// </summary>
    void Update()
    {
        if (IsInteractable && IsControlsVisible.Value && gesturesSupport != null)
        {
            gesturesSupport.MoveNext();
            OnFinishUpdate?.Invoke();
        }
    }
    /// <summary>
    /// Indices of the +Y and -Y faces in boxPlanes, used by the two-plane mode and the bound
    /// getters.
    /// </summary>
    const int LOWER_BOUND_PLANE_INDEX = 2;
    const int UPPER_BOUND_PLANE_INDEX = 3;
    /// <summary>
    /// Moves the whole box: a press picks a face, and while the button is held, mouse movement
    /// along that face's normal (from GetDeltaByMousePos) shifts the box by the same amount.
    /// </summary>
    IEnumerator MoveUpdate()
    {
        SectionPlane selectedPlane = null;
        var previousHit = Vector3.zero;
        while (true)
        {
            if (selectedPlane == null && Input.GetMouseButtonDown(0))
            {
                selectedPlane = SelectPlaneByRayCast(out previousHit);
                if (selectedPlane != null)
                {
                    dragging = true;
                }
            }

            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                Vector3 currentHit;
                if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out currentHit))
                {
                    var scale = Vector3.Dot(selectedPlane.tm.forward, currentHit - previousHit);
                    boxTransform.position = boxTransform.position + scale * selectedPlane.tm.forward;
                    previousHit = currentHit;
                }
                CutByBox();
            }

            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                dragging = false;
                selectedPlane = null;
                SetPivotInBoxCenterIfRevit();
                ClearSelection();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Moves only the grabbed face along its normal; the opposite face stays put unless minSize
    /// forces it. Holding Left Ctrl in NORMAL switches to BACKFACES and releasing it switches back,
    /// so far faces can be grabbed.
    /// </summary>
    IEnumerator MoveOneUpdate()
    {
        SectionPlane selectedPlane = null;
        var previousHit = Vector3.zero;
        while (true)
        {
            if (Input.GetKeyDown(KeyCode.LeftControl) && moveMode == MOVE_MODE.NORMAL)
            {
                ActivateBackfaceMoveMode();
            }
            else if (moveMode == MOVE_MODE.BACKFACES && Input.GetKeyUp(KeyCode.LeftControl))
            {
                ActivateNormalMoveMode();
            }

            if (moveMode == MOVE_MODE.BACKFACES)
            {
                RefreshBackfaces();
            }

            if (selectedPlane == null && Input.GetMouseButtonDown(0))
            {
                selectedPlane = SelectPlaneByRayCast(out previousHit);
                if (selectedPlane != null)
                {
                    dragging = true;
                }
            }

            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                Vector3 currentHit;
                if (GetDeltaByMousePos(selectedPlane.tm, previousHit, out currentHit))
                {
                    var delta = currentHit - previousHit;
                    var dist = Vector3.Dot(selectedPlane.tm.forward, delta);
                    MovePlaneByDelta(selectedPlane, dist);
                    previousHit = currentHit;
                }
                CutByBox();
            }


            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                // Faces 2 and 3 are each pushed outward by the pivot's signed distance when it is
                // positive, so the stored point ends inside or on the box; a negative distance
                // leaves the face alone.
                if (moveMode == MOVE_MODE.TWO_PLANES)
                {
                    float distToUpperBound = GetSignedDistanceToPlane(UPPER_BOUND_PLANE_INDEX, boundsEdgePointForIndividualMode);
                    if (distToUpperBound > 0)
                    {
                        MovePlaneByDelta(boxPlanes[UPPER_BOUND_PLANE_INDEX],distToUpperBound);
                    }
                    float distToLowerBound = GetSignedDistanceToPlane(LOWER_BOUND_PLANE_INDEX, boundsEdgePointForIndividualMode);
                    if (distToLowerBound > 0)
                    {
                        MovePlaneByDelta(boxPlanes[LOWER_BOUND_PLANE_INDEX], distToLowerBound);
                    }
                    CutByBox();
                }
                dragging = false;
                selectedPlane = null;
                SetPivotInBoxCenterIfRevit();
                ClearSelection();
            }

            yield return null;
        }
    }

    /// <summary>
    /// Grows the extent by delta and shifts the centre by half of it, so the face moves by delta
    /// and the opposite face stays. If the extent would fall below minSize, growth is clamped and
    /// the centre takes the rest: extent 4 with delta -5 gives growth -3 and a shift of -3.5, so
    /// the face still moves 5 and the opposite face is pushed 2.
    /// </summary>
    private void MovePlaneByDelta(SectionPlane selectedPlane, float delta)
    {
        float distanceAdd = delta;

        // scaleValue is the face's axis with absolute components, so this reads the box's current
        // extent along that axis.
        var ssize = Vector3.Dot(selectedPlane.scaleValue, boxTransform.localScale);
        if (ssize + distanceAdd < minSize)
        {
            distanceAdd = minSize - ssize;
        }

        var dist = delta - 0.5f * distanceAdd;
        boxTransform.position = boxTransform.position + dist * selectedPlane.tm.forward;
        boxTransform.localScale += distanceAdd * selectedPlane.scaleValue;
    }

    /// <summary>
    /// Scales uniformly. The press must land on the box, or the camera must be inside it. Hits are
    /// taken on a plane through the box centre that faces the camera, and all faces are highlighted
    /// during the drag.
    /// </summary>
    IEnumerator ScaleAllUpdate()
    {
        Plane startPlane = default;
        Ray ray;
        var previousHit = Vector3.zero;
        var currentHit = Vector3.zero;
        while (true)
        {
            if (!dragging && Input.GetMouseButtonDown(0) && IsMouseOnBox())
            {
                startPlane = new Plane(mainCameraTransform.forward, boxTransform.position);
                float dist;
                ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
                if (startPlane.Raycast(ray, out dist))
                {
                    dragging = true;
                    previousHit = ray.origin + ray.direction * dist;
                    boxPlanes.ForEach(p => p.ToggleSelect(true));
                }
            }

            if (dragging && Input.GetMouseButton(0))
            {
                ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);

                float dist;
                if (startPlane.Raycast(ray, out dist))
                {
                    currentHit = ray.origin + ray.direction * dist;
                    // Positive when the cursor moves away from the box centre, negative when it
                    // moves toward it.
                    var scaleDelta = Vector3.Dot(currentHit - previousHit, (currentHit - boxTransform.position).normalized);
                    var scaleBefore = boxTransform.localScale;
                    float TOUCH_DEVELOPMENT_SCALE_KOEF = 0.65f;
                    float devScaleKoef = Mathf.Max(10, Mathf.Sqrt(boxTransform.localScale.magnitude));
                    // Growth follows the normalized scale, so proportions hold. The gain is 0.65
                    // times the larger of 10 and the root of the scale length: scale (4,4,4) has
                    // length about 6.9 and root 2.6, so the gain is 6.5.
                    boxTransform.localScale = boxTransform.localScale + TOUCH_DEVELOPMENT_SCALE_KOEF * devScaleKoef * scaleDelta * boxTransform.localScale.normalized;

                    // If any axis falls below minSize, the previous scale is divided by its
                    // smallest component, making that axis exactly 1 with ratios kept; for
                    // example, (2,4,8) becomes (1,2,4). A zero component falls back to minSizeVec.
                    if (Mathf.Min(boxTransform.localScale.x, boxTransform.localScale.y, boxTransform.localScale.z) < minSize)
                    {
                        var mn = Mathf.Min(scaleBefore.x, scaleBefore.y, scaleBefore.z);
                        if (mn == 0)
                            boxTransform.localScale = minSizeVec;
                        else
                            boxTransform.localScale = scaleBefore / mn;
                    }
                    CutByBox();
                    previousHit = currentHit;
                }
            }

            if (dragging && Input.GetMouseButtonUp(0))
            {
                dragging = false;
                SetPivotInBoxCenterIfRevit();
                ClearSelection();
            }

            yield return null;
        }
    }

    /// <summary>
    /// Rotates about a face normal chosen from the first drag direction, turns later mouse motion
    /// into an angle, and snaps the box when it comes within 4 degrees of a snap direction.
    /// </summary>
    IEnumerator RotationUpdate()
    {
        SectionPlane selectedPlane = null;
        Ray ray;
        Vector3 startHit = Vector3.zero;


        var firstTouch = Vector2.zero;
        var currTouch = Vector2.zero;
        var previousTouch = Vector2.zero;

        var sensivity = 600.0f;

        var rotateStartTresholdPixels = 15f;

        SectionPlane rotatePlane = null;
        Vector3 rotateVector = Vector3.zero;

        var snapAngle = 4f;
        List<Vector3> snapVectors = new List<Vector3>();
        // Integer division makes this 1, which gives four snap directions 90 degrees apart.
        var snapAnglesIn90 = 4/4;//4 is maxim if rotations speed<15
        bool snapped = false;
        while (true)
        {
            if (selectedPlane == null && Input.GetMouseButtonDown(0))
            {
                firstTouch = UnityHelpers.camera3dMousePosition;
                RaycastHit hit;
                selectedPlane = RaycastOnBoxObject(firstTouch, out hit);
                if (selectedPlane != null)
                {
                    dragging = true;
                    startHit = hit.point;
                    SelectPlane(selectedPlane);
                }
            }

            if (selectedPlane != null && Input.GetMouseButton(0))
            {
                if (rotatePlane == null)
                {
                    Plane plane = new Plane(selectedPlane.tm.forward, selectedPlane.tm.position);

                    currTouch = UnityHelpers.camera3dMousePosition;
                    ray = UnityHelpers.Camera3d.ScreenPointToRay(currTouch);



                    float dist;
                    // The axis is chosen only after the cursor moves more than 15 pixels from the
                    // press and its ray hits the grabbed face's plane; until then nothing rotates.
                    if ((currTouch - firstTouch).magnitude > rotateStartTresholdPixels && plane.Raycast(ray, out dist))
                    {
                        Vector3 currentPos = ray.origin + ray.direction * dist;
                        Vector3 deltaDir = currentPos - startHit;

                        // The list is sorted ascending by PlaneMesure, so index 4 is the face with
                        // the second-highest measure; its normal becomes the rotation axis.
                        var sortedPlanesByDot = SortPlanesByDot(deltaDir);
                        rotatePlane = sortedPlanesByDot[4];
                        // The drag direction comes from the grabbed face's right axis when the
                        // rotation axis is nearly perpendicular to it (absolute dot under 0.1),
                        // and from its up axis otherwise.
                        if (Mathf.Abs(Vector3.Dot(selectedPlane.tm.right, rotatePlane.tm.forward)) < 0.1)
                        {
                            rotateVector = selectedPlane.tm.right;
                        }
                        else            
                        {
                            rotateVector = selectedPlane.tm.up;
                        }

                        Vector3 dpos = (selectedPlane.tm.position - boxTransform.position);
                        // Flips the direction so that it matches how the grabbed face's centre
                        // moves under a positive rotation about the axis.
                        if (Mathf.Sign(Vector3.Dot(rotatePlane.tm.forward, Vector3.Cross(dpos, rotateVector))) < 0)
                            rotateVector = -rotateVector;


                        // Turned into a screen-space direction with depth dropped, so later mouse
                        // deltas can be signed against it.
                        rotateVector = aux.UnityHelpers.Camera3d.WorldToScreenPoint(currentPos + rotateVector) - aux.UnityHelpers.Camera3d.WorldToScreenPoint(currentPos);
                        rotateVector.z = 0;
                        previousTouch = currTouch;
                        snapVectors = CalculateSnapVectors(rotatePlane, snapAnglesIn90);
                    }
                }
                else
                {
                    currTouch = UnityHelpers.camera3dMousePosition;
                    var currDelta = (currTouch - previousTouch);
                    // The angle in degrees is 600 times the pixel move divided by the screen
                    // diagonal, signed by screen direction; on a 2203-pixel diagonal, a 22-pixel
                    // move gives about 6 degrees.
                    var delta = sensivity * currDelta.magnitude / screenDiag * Mathf.Sign(Vector2.Dot(rotateVector, currDelta));

                    // While snapped, moves of 4 degrees or less are ignored, so the box holds the
                    // snap.
                    if (!snapped || (Mathf.Abs(delta) > snapAngle))
                    {
                        boxTransform.Rotate(rotatePlane.tm.forward, delta, Space.World);
                    }

                    // Checks the axis face's right vector against the snap directions and turns
                    // the remaining angle to the first one within 4 degrees, with the sign taken
                    // from the cross product against the axis.
                    if (FindClosestSnapVector(rotatePlane.tm.right, snapVectors, snapAngle, out Vector3 closestVector, out float deltaSnapped))
                    {
                        deltaSnapped *= Mathf.Sign(Vector3.Dot(Vector3.Cross(rotatePlane.tm.right, closestVector), rotatePlane.tm.forward));
                        boxTransform.Rotate(rotatePlane.tm.forward, deltaSnapped, Space.World);
                        // previousTouch is updated only when a snap begins, so while snapped the
                        // mouse delta builds up from that point until it passes the snap angle and
                        // breaks free.
                        if (!snapped)  //if just snapped
                            previousTouch = currTouch;
                        snapContainer.SetActive(true);
                        snapped = true;
                    }
                    else
                    {
                        previousTouch = currTouch;

                        snapped = false;
                        snapContainer.SetActive(false);
                    }

                }

                if (snapped)
                {
                    var scale = boxTransform.localScale;
                    var snapGizmoId = 0;
                    // Each sign combination of the rotated half-extents, added to the centre,
                    // gives one of the eight corners.
                    for (int i = -1; i <= 1; i += 2)
                    {
                        for (int j = -1; j <= 1; j += 2)
                        {
                            for (int k = -1; k <= 1; k += 2)
                            {
                                snapGizmos[snapGizmoId].transform.position = boxTransform.position + (boxTransform.rotation * new Vector3(i * scale.x, j * scale.y, k * scale.z) * 0.5f);
                                SectionPlaneModel.RecalculateSize(mainCameraTransform.position, snapGizmos[snapGizmoId].transform);
                                snapGizmoId++;
                            }
                        }
                    }

                }
                CutByBox();
            }

            if (selectedPlane != null && Input.GetMouseButtonUp(0))
            {
                snapContainer.SetActive(false);
                snapped = false;
                dragging = false;
                selectedPlane = null;
                rotatePlane = null;
                SetPivotInBoxCenterIfRevit();
                ClearSelection();
            }
            yield return null;
        }
    }

    /// <summary>
    /// Returns a copy of boxPlanes sorted from lowest to highest measure; boxPlanes keeps its own
    /// order.
    /// </summary>
    List<SectionPlane> SortPlanesByDot(Vector3 deltaDir)
    {
        List<SectionPlane> sortedPlanes = new List<SectionPlane>();
        sortedPlanes.AddRange(boxPlanes);

        Comparison<SectionPlane> comparison = (a, b) =>
            {
                return PlaneMesure(a, deltaDir).CompareTo(PlaneMesure(b, deltaDir));
            };
        sortedPlanes.Sort(comparison);


        return sortedPlanes;
    }

    /// <summary>
    /// Projects deltaDir onto the face normal, removes the part along the camera's view direction,
    /// and returns that length signed by the projection; a normal along the view direction always
    /// scores 0.
    /// </summary>
    float PlaneMesure(SectionPlane p, Vector3 deltaDir)
    {
        var dot= Vector3.Dot(p.tm.forward, deltaDir);
        var d2= p.tm.forward * dot;
        return (d2 - mainCameraTransform.forward * Vector3.Dot(mainCameraTransform.forward, d2)).magnitude * Mathf.Sign(dot);
    }

    /// rotate axis is rotatePlane.forward
    List<Vector3> CalculateSnapVectors(SectionPlane rotatePlane, int snapsIn90 = 1)
    {
        // Picks the world axis least aligned with the rotation axis (the first one on ties) and
        // projects it into the rotation plane with a double cross product, which also negates it.
        // It then adds copies turned by 90/snapsIn90 degrees until there are 4*snapsIn90 vectors.
        Vector3[] baseVectors = new Vector3[] 
            {   new Vector3(1, 0, 0),
                new Vector3(-1, 0, 0),
                new Vector3(0, 1, 0),
                new Vector3(0, -1, 0),
                new Vector3(0, 0, 1),
                new Vector3(0, 0, -1)
            };
        float selectedDot = 1;
        Vector3 externalVector = baseVectors[0];
        for (int i = 0; i < baseVectors.Length; i++)
        {
            var dot = Mathf.Abs(Vector3.Dot(rotatePlane.tm.forward, baseVectors[i]));
            if (dot < selectedDot)
            {
                selectedDot = dot;
                externalVector = baseVectors[i];
            }
        }

        var snapVectors = new List<Vector3>();
        var v = Vector3.Cross(Vector3.Cross(externalVector, rotatePlane.tm.forward), rotatePlane.tm.forward);
        v.Normalize();

        snapVectors.Add(v);
        var quat = Quaternion.AngleAxis(90f / snapsIn90, rotatePlane.tm.forward);

        var vInDegree = snapsIn90 * 4;
        for (int i = 0; i < vInDegree - 1; i++)
        {
            Vector3 newInsert = quat * snapVectors[i];
            snapVectors.Add(newInsert);

        }
        return snapVectors;
    }
    bool FindClosestSnapVector(Vector3 vNormalized, List<Vector3> snapVectors, float snapDegrees, out Vector3 snapVector, out float delta)
    {
        // Returns the first snap vector, in list order, whose angle to vNormalized is under
        // snapDegrees (4 degrees is a cosine of about 0.9976), with that unsigned angle in
        // degrees; the clamp keeps Acos in its domain.
        var dotShort = Mathf.Cos(snapDegrees * Mathf.Deg2Rad);

        for (int i = 0; i < snapVectors.Count; i++)
        {
            var dot = Vector3.Dot(snapVectors[i], vNormalized);
            if (dot > dotShort)
            {
                delta = Mathf.Abs(Mathf.Acos(Mathf.Clamp(dot, -1, 1))) * Mathf.Rad2Deg;
                snapVector = snapVectors[i];
                return true;
            }
        }
        delta = 0;
        snapVector = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Rounds to the nearest multiple of 90 and returns true only when the gap is under 10 and not
    /// approximately zero: 85 gives 90 and true, while 90 gives false.
    /// </summary>
    bool SnapAngle(float angle, out float snapped)
    {
        var quadAngle = 90;
        snapped = Mathf.Round(angle / quadAngle) * quadAngle;
        if (Mathf.Approximately(angle, snapped))
            return false;
        if (Mathf.Abs(angle - snapped) < 10)
            return true;
        return false;
    }

    /// <summary>
    /// Highlights the face under the mouse; hitpoint is zero when nothing is hit.
    /// </summary>
    SectionPlane SelectPlaneByRayCast(out Vector3 hitpoint)
    {

        Vector3 mouseWorldPos = UnityHelpers.camera3dMousePosition;
        RaycastHit hit;
        var selPlane = RaycastOnBoxObject(mouseWorldPos, out hit);
        if (selPlane != null)
        {
            hitpoint = hit.point;
            SelectPlane(selPlane);
        }
        else
        {
            hitpoint = Vector3.zero;
        }
        return selPlane;
    }

    SectionPlane RaycastOnBoxObject(Vector3 screenPos, out RaycastHit hit)
    {
        if (UnityHelpers.Camera3d == null)
        {
            hit = default;
            return null;
        }
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(screenPos);
        // Physics raycasts do not report colliders they start inside. So when the camera is in the
        // box, the ray is reversed from the far clip distance back toward the camera, and it hits
        // the face seen from inside.
        if (boxCollider.bounds.Contains(mainCameraTransform.position))
        {
            ray.origin = ray.GetPoint(UnityHelpers.Camera3d.farClipPlane);
            ray.direction = -ray.direction;
        }
        if (Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut))
        {
            Vector3 normal = hit.normal;
            for (int i = 0; i < boxPlanes.Count; i++)
            {
                SectionPlane plane = boxPlanes[i];
                // In these modes each face has its own collider, so the hit collider identifies
                // the face.
                if (moveMode == MOVE_MODE.TWO_PLANES || moveMode == MOVE_MODE.BACKFACES)
                {
                    if (plane.IsThisCollider(hit.collider)) return plane;
                }
                else
                {
                    // Otherwise the hit is on the box collider, so the face taken is the one whose
                    // normal lies within about 26 degrees of the hit normal (dot above 0.9); if
                    // none matches, an error is logged and null returned.
                    if (Vector3.Dot(plane.tm.forward, normal) > 0.9)
                        return plane;
                }

            }

            Debug.LogError("where is the plane?");
            return null;
        }
        return null;

    }

    /// <summary>
    /// Counts the camera being inside the box as being on it, with no raycast; otherwise any hit on
    /// the section-cut layer counts.
    /// </summary>
    bool IsMouseOnBox()
    {
        if (UnityHelpers.Camera3d == null)
        {
            return false;
        }
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
        if (boxCollider.bounds.Contains(mainCameraTransform.position))
        {
            return true;
        }
        RaycastHit hit;
        return Physics.Raycast(ray, out hit, UnityHelpers.Camera3d.farClipPlane, 1 << layerSectionCut);

    }

    /// <summary>
    /// The plane contains the mouse ray and has a normal in the span of the ray and the face
    /// normal. Intersecting it with the line along the face normal through previousHit gives the
    /// axis point under the cursor. This fails when that line is parallel to the plane or the hit
    /// lies more than 1000 units behind previousHit.
    /// </summary>
    bool GetDeltaByMousePos(Transform selectedPlane, Vector3 previousHit, out Vector3 currentHit)
    {
        currentHit = Vector3.zero;
        var fail = false;
        Ray ray = UnityHelpers.Camera3d.ScreenPointToRay(UnityHelpers.camera3dMousePosition);
        var normal = Vector3.Cross(Vector3.Cross(selectedPlane.forward, ray.direction), ray.direction).normalized;
        // Plane(normal, d) uses n·x + d = 0, so this d puts the ray origin on the plane.
        var d = -Vector3.Dot(normal, ray.origin);
        Plane plane = new Plane(normal, d);
        float dist;
        Ray p = new Ray(previousHit - 1000 * selectedPlane.forward, selectedPlane.forward);
        if (plane.Raycast(p, out dist))
            currentHit = p.origin + p.direction * dist;
        else
            fail = true;

        return !fail;
    }

    /// <summary>
    /// Only in one navigation mode: moves the navigation pivot to the box centre and starts its
    /// animation.
    /// </summary>
    void SetPivotInBoxCenterIfRevit()
    {
        if (Singleton<SettingsService>.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Revit)
        {
            Scene.vimRoot.navigatePivot = boxTransform.position;
            Scene.vimRoot.navigatePivot_trayStartAnimate();
        }

    }

    /// <summary>
    /// Sends each face pair as its shared normal plus the two constants -position·normal, which is
    /// the form the nine-value SetSectionBox reads back.
    /// </summary>
    void CutByBox(bool silently = false)
    {

        if (builder != null)
        {

            if (waitingForStatiscticsCut)
            {
                waitingForStatiscticsCut = false;
                Statistics.AddStat(vim.StatActionType.CutManual, null);
            }
            builder.SetClippingCube(
                 boxPlanes[0].tm.forward, -Vector3.Dot(boxPlanes[0].tm.position, boxPlanes[0].tm.forward),
                 -Vector3.Dot(boxPlanes[1].tm.position, boxPlanes[1].tm.forward),
                 boxPlanes[2].tm.forward, -Vector3.Dot(boxPlanes[2].tm.position, boxPlanes[2].tm.forward),
                 -Vector3.Dot(boxPlanes[3].tm.position, boxPlanes[3].tm.forward),
                 boxPlanes[4].tm.forward, -Vector3.Dot(boxPlanes[4].tm.position, boxPlanes[4].tm.forward),
                 -Vector3.Dot(boxPlanes[5].tm.position, boxPlanes[5].tm.forward),
                 silently);

        }
        DisableScreenshot.Call();

        // Any cut makes the box visible again through IsControlsVisible while interactable.
        JustCleared.Value = false;
    }

    /// <summary>
    /// Puts an axis-aligned box where the screen-centre ray hits scene geometry, or 50 units ahead
    /// if nothing is hit, sized 3 times the root of the distance (100 units gives 30). It does not
    /// call CutByBox.
    /// </summary>
    void PositionBoxAtScreenCenter()
    {
        Vector3 hitPoint;
        Vector3 dir;
        if (UnityHelpers.Raycast(UnityHelpers.Camera3d.ScreenPointToRay(new Vector3(UnityHelpers.Width3d / 2.0f, UnityHelpers.Height3d / 2.0f, 0f)), out hitPoint, UnityHelpers.Camera3d.farClipPlane, layerScene))
            dir = hitPoint - mainCameraTransform.position;
        else
            dir = 50 * mainCameraTransform.forward;

        boxTransform.position = mainCameraTransform.position + dir;
        boxTransform.rotation = Quaternion.identity;
        var size = 3 * Mathf.Sqrt(dir.magnitude);
        boxTransform.localScale = new Vector3(size, size, size);

        JustCleared.Value = false;
    }

    /// <summary>
    /// Faces sit at ±0.5 of a unit box and face along their axis, so the box's local scale alone
    /// sets the spacing between faces.
    /// </summary>
    void CreateBox()
    {
        box = Instantiate(boxPrefab.gameObject);
        boxCollider = box.GetComponent<BoxCollider>();
        boxTransform = box.transform;
        box.name = "SectionBox";

        var directions = new List<Vector3>();
        directions.Add(new Vector3(1, 0, 0));
        directions.Add(new Vector3(-1, 0, 0));
        directions.Add(new Vector3(0, 1, 0));
        directions.Add(new Vector3(0, -1, 0));
        directions.Add(new Vector3(0, 0, 1));
        directions.Add(new Vector3(0, 0, -1));

        foreach (var item in directions)
        {
            var sectionPlane = CreatePlaneWithBorder();
            var plane = sectionPlane.tm;
            plane.parent = boxTransform;
            plane.localPosition = item * 0.5f;
            plane.forward = item;
            // Absolute axis, for example (0,0,1) for both Z faces, used to read and change the
            // box's extent along that face.
            sectionPlane.scaleValue = new Vector3(Mathf.Abs(item.x), Mathf.Abs(item.y), Mathf.Abs(item.z));
            boxPlanes.Add(sectionPlane);
        }

        // True when a box cut is present, or when the box is interactable and not just cleared.
        IsControlsVisible = new AnyTrueProps(SceneBuilder.IsBoxCutPresentProp, new AllTrueProps(IsInteractableProp, new PropertyNot(JustCleared)));
        IsControlsVisible.SetHandlerAndRefresh(visible => { box.SetActive(visible); });
    }

    /// <summary>
    /// Builds a face: a quad on the section-cut layer with a translucent green fill, plus a child
    /// copy drawn as a line strip for its border.
    /// </summary>
    SectionPlane CreatePlaneWithBorder()
    {
        var plane = new GameObject("plane");
        plane.layer = layerSectionCut;
        var meshFilter = plane.AddComponent<MeshFilter>();
        meshFilter.mesh = SectionPlaneModel.CreatePlane();
        // Both windings of the two triangles, so the fill shows from either side.
        meshFilter.mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 3, 2, 0, 2, 1, 0 };
        var renderer = plane.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.material.shader = Shader.Find("Daltalia/SimpleTexture");
        Color c = Color.green;
        c.a = planeAlpha;
        renderer.material.color = c;

        // The copy is parented to the face so it follows every move; indices 0,1,2,3,0 close the
        // outline.
        var border = GameObject.Instantiate(plane);
        border.transform.parent = plane.transform;
        var mfilter = border.GetComponent<MeshFilter>();
        mfilter.mesh.SetIndices(new int[] { 0, 1, 2, 3 ,0}, MeshTopology.LineStrip, 0);
        var cb = Color.green;
        cb.a = NotSelectedBorderAlpha;
        var rb = border.GetComponent<MeshRenderer>();
        rb.material.color = cb;
        return new SectionPlane(plane, renderer, rb);
    }

    /// <summary>
    /// Returns false without changing anything when there are no objects or no bounds; otherwise
    /// fits an axis-aligned box, cuts, and moves the pivot.
    /// </summary>
    bool CutObjectsByBox(section.Manager.BoxOverObjectsData boxObjectsData)
    {
        if (boxObjectsData != null && boxObjectsData.HasObjects())
        {
            if (Singleton<ObjectHighlighter>.Instance.GetSelectedObjectsBox(boxObjectsData.objects.Keys, out Vector3 min, out Vector3 max))
            {
                Vector3 diff = max - min;
                Vector3 center = (max + min) * 0.5f;
                float modifier = 0.5f;
                // Axes thinner than minSize are widened to exactly 1 about their centre; for
                // example, y from 2.9 to 3.1 becomes 2.5 to 3.5.
                if (diff.x < minSize)
                {
                    min.x = center.x - modifier;
                    max.x = center.x + modifier;
                }
                if (diff.y < minSize)
                {
                    min.y = center.y - modifier;
                    max.y = center.y + modifier;
                }
                if (diff.z < minSize)
                {
                    min.z = center.z - modifier;
                    max.z = center.z + modifier;
                }

                PositionBoxByMinMax(min, max);
                CutByBox();
                SetPivotInBoxCenterIfRevit();
                return true;
            }
        }

        return false;

    }

    void PositionBoxByMinMax(Vector3 min, Vector3 max)
    {
        boxTransform.position = (min + max) * 0.5f;
        boxTransform.rotation = Quaternion.identity;
        var size = max - min;
        boxTransform.localScale = new Vector3(size.x, size.y, size.z);
    }

    void ClearSelection()
    {
        SelectPlane(null);
    }

    /// <summary>
    /// Highlights only the given face; null clears every face.
    /// </summary>
    void SelectPlane(SectionPlane plane)
    {
        boxPlanes.ForEach(p => p.ToggleSelect(p == plane));
    }

    /// <summary>
    /// One box face. Its trigger collider is 1 by 1 by 0.05 and starts disabled; ActivateMove
    /// switches it on in TWO_PLANES and BACKFACES.
    /// </summary>
    class SectionPlane
    {
        public Transform tm;
        public Vector3 scaleValue;
        MeshRenderer meshRenderer;
        MeshRenderer meshRendererBorders;
        Collider collider;

        public SectionPlane(GameObject plane, MeshRenderer meshRenderer, MeshRenderer meshRendererBorders)
        {
            tm = plane.transform;

            var c = plane.AddComponent<BoxCollider>();
            c.size = new Vector3(1, 1, 0.05f);
            c.enabled = false;
            c.isTrigger = true;
            this.collider = c;

            this.meshRenderer = meshRenderer;

            this.meshRendererBorders = meshRendererBorders;
        }

        public void ToggleMode(bool transparent)
        {
            meshRenderer.enabled = !transparent;
            var cb = transparent ? ColorsDef.FromInt(100, 192, 42) : Color.green; cb.a = NotSelectedBorderAlpha;
            meshRendererBorders.material.color = cb;
        }

        public void ToggleCollider(bool active)
        {
            collider.enabled = active;
        }

        /// <summary>
        /// Selected gives a blue border at full alpha, unselected a green one at 0.3; the fill
        /// changes colour but keeps planeAlpha.
        /// </summary>
        public void ToggleSelect(bool select)
        {
            Color c = select ? Color.blue : Color.green;
            c.a = select ? SelectedBorderAlpha : NotSelectedBorderAlpha;
            meshRendererBorders.material.color = c;

            Color br = select ? Color.blue : Color.green;
            br.a = planeAlpha;
            meshRenderer.material.color = br;
        }

        public bool IsThisCollider(Collider collider)
        {
            return this.collider == collider;
        }
    }

    /// <summary>
    /// Starts as NORMAL and is changed only through ActivateMove.
    /// </summary>
    MOVE_MODE moveMode = MOVE_MODE.NORMAL;

    /// <summary>
    /// Stored by ActivateMove and zero outside TWO_PLANES; after each TWO_PLANES drag,
    /// MoveOneUpdate keeps it inside faces 2 and 3.
    /// </summary>
    Vector3 boundsEdgePointForIndividualMode;
}
