using aux;
using UnityEngine;

/// <summary>
/// The section plane cut of the scene: the plane the scene builder clips at and its control (a square
/// the user drags along the plane's normal to move the cut). A sheet placed in 3D (SceneSheet) can be
/// linked to the cut: the cut then follows the sheet's plane; in reposition mode the user slides the
/// sheet in its plane to line it up with the model.
/// </summary>
public class SectionPlaneModel : MonoBehaviour
{
    public static SectionPlaneModel Instance { get { return Singleton<SectionPlaneModel>.Instance; } }

    /// <summary>The control keeps this share of its distance to the camera as its size, so it looks the same size at any distance.</summary>
    const float gizmoSizePerDistance = 0.1f;
    /// <summary>How far in front of the camera a control waiting for a cut is put.</summary>
    const float newCutDistance = 10f;

    readonly EventedProperty<bool> isSheetExists = new EventedProperty<bool>(false);
    readonly EventedProperty<bool> isSheetLinked = new EventedProperty<bool>(false);
    public IGetEventedProperty<bool> IsSheetExists { get { return isSheetExists; } }
    public IGetEventedProperty<bool> IsSheetLinked { get { return isSheetLinked; } }

    GameObject gizmo;
    Transform sheetContainer;
    bool interactable;
    bool dragging;
    bool sendStatOnAction;
    Vector3 lastMouse;

    SceneBuilder builder { get { return SceneBuilder.Instance; } }

    void Awake()
    {
        gizmo = new GameObject("section plane control");
        gizmo.transform.SetParent(transform, false);
        gizmo.AddComponent<MeshFilter>().mesh = CreatePlane();
        gizmo.AddComponent<MeshRenderer>();
        gizmo.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0.01f);
        gizmo.SetActive(false);
    }

    /// <summary>A square of side 1 around the origin in the XY plane, seen from both sides.</summary>
    public static Mesh CreatePlane()
    {
        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0) };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 2, 1, 0, 3, 2, 0 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Scales a control so that it keeps its size on the screen seen from camPos.</summary>
    public static void RecalculateSize(Vector3 camPos, Transform control)
    {
        float distance = Vector3.Distance(camPos, control.position);
        control.localScale = Vector3.one * Mathf.Max(distance * gizmoSizePerDistance, 0.01f);
    }

    public bool IsDragging() { return interactable && dragging; }

    public void ToggleSendStatOnAction(bool sendStat) { sendStatOnAction = sendStat; }

    public void ToggleInteractable(bool value)
    {
        interactable = value;
        if (!value)
            dragging = false;
        RefreshGizmo();
    }

    /// <summary>Cuts the scene at plane, with its control at the point of the plane nearest to center.</summary>
    public void SetSectionPlane(Plane plane, Vector3 center)
    {
        if (builder != null)
            builder.SetClippingPlane(plane.normal, plane.distance);
        gizmo.transform.position = plane.ClosestPointOnPlane(center);
        gizmo.transform.rotation = Quaternion.LookRotation(plane.normal);
        RefreshGizmo();
        if (sendStatOnAction)
            Statistics.AddStat(vim.StatActionType.CutManual);
    }

    public Vector3 GetCutGizmoPosition() { return gizmo.transform.position; }

    /// <summary>Moves the cut along its normal so that it passes through position (the control goes there).</summary>
    public void ChangeCutGizmoPosition(Vector3 position)
    {
        if (builder == null)
            return;
        var normal = builder.ClippingPlane.normal;
        builder.SetClippingPlane(normal, -Vector3.Dot(normal, position));
        gizmo.transform.position = position;
        gizmo.transform.rotation = Quaternion.LookRotation(normal);
        RefreshGizmo();
    }

    /// <summary>A cut the user is not dragging moves to position (the cut another viewer shares).</summary>
    public void TryRepositoinCut(Vector3 position)
    {
        if (!IsDragging() && SceneBuilder.IsPlaneCutPresentProp.Value)
            ChangeCutGizmoPosition(position);
    }

    public void Clear()
    {
        if (builder != null)
            builder.DisableSectionClipping();
        dragging = false;
        ClearSheet();
        RefreshGizmo();
    }

    /// <summary>Removes the cut and puts its control in front of the camera, facing it, for the user to drag into the model.</summary>
    public void ClearAndPositionCutControlAtScreenCenter()
    {
        Clear();
        var cam = UnityHelpers.Camera3d;
        if (cam == null)
            return;
        gizmo.transform.position = cam.transform.position + cam.transform.forward * newCutDistance;
        gizmo.transform.rotation = Quaternion.LookRotation(-cam.transform.forward);
        RefreshGizmo();
    }

    public void ClearAndPositionCutControlAtScreenCenterIfNoCut()
    {
        if (!SceneBuilder.IsPlaneCutPresentProp.Value)
            ClearAndPositionCutControlAtScreenCenter();
    }

    #region the sheet placed in 3D

    /// <summary>The sheet placed in 3D at the cut (its tiles' parent): the cut follows it from now on.</summary>
    public void UseSheet(Transform container)
    {
        sheetContainer = container;
        isSheetExists.Value = container != null;
        isSheetLinked.Value = container != null;
    }

    /// <summary>Shows the sheet's viewport at its place in the scene; with reposition the user can slide it in its plane.</summary>
    public void SetSheetWithReposition(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport, bool reposition)
    {
        SceneSheet.Instance.SetSheet(sheetDoc, viewport, true);
        SceneSheet.Instance.ToggleSheetRepositionMode(reposition);
    }

    public void DisableSheetRepositionMode()
    {
        SceneSheet.Instance.ToggleSheetRepositionMode(false);
    }

    /// <summary>How far the user slid the sheet from where its viewport put it (scene units).</summary>
    public Vector3 GetSheetOriginOffset()
    {
        return SceneSheet.Instance.GetOriginOffset();
    }

    /// <summary>Puts the cut in the plane of the sheet.</summary>
    public void PositionSceneCutBySheetCut()
    {
        if (sheetContainer == null)
            return;
        var plane = SceneSheet.Instance.GetPlane();
        SetSectionPlane(plane, sheetContainer.position);
    }

    /// <summary>The cut stops following the sheet; the sheet stays shown.</summary>
    public void UnlinkSheetFromCut()
    {
        isSheetLinked.Value = false;
    }

    public void ClearSheet()
    {
        if (sheetContainer != null)
            SceneSheet.Instance.Clear();
        sheetContainer = null;
        isSheetExists.Value = false;
        isSheetLinked.Value = false;
    }

    #endregion

    void RefreshGizmo()
    {
        bool cut = SceneBuilder.IsPlaneCutPresentProp.Value;
        gizmo.SetActive(interactable && (cut || !isSheetLinked.Value));
    }

    /// <summary>Dragging the control moves the cut along its normal by the mouse's travel projected on it.</summary>
    void Update()
    {
        var cam = UnityHelpers.Camera3d;
        if (!interactable || cam == null || !gizmo.activeSelf)
            return;
        RecalculateSize(cam.transform.position, gizmo.transform);
        if (Input.GetMouseButtonDown(0))
        {
            RaycastHit hit;
            var collider = gizmo.GetComponent<Collider>();
            dragging = collider != null && collider.Raycast(cam.ScreenPointToRay(Input.mousePosition), out hit, float.MaxValue);
            lastMouse = Input.mousePosition;
        }
        else if (!Input.GetMouseButton(0))
            dragging = false;
        if (!dragging)
            return;
        var normal = gizmo.transform.forward;
        var screenNormal = (Vector2)(cam.WorldToScreenPoint(gizmo.transform.position + normal) - cam.WorldToScreenPoint(gizmo.transform.position));
        var mouseDelta = (Vector2)(Input.mousePosition - lastMouse);
        lastMouse = Input.mousePosition;
        if (screenNormal.sqrMagnitude < 1e-6f || mouseDelta == Vector2.zero)
            return;
        float along = Vector2.Dot(mouseDelta, screenNormal) / screenNormal.sqrMagnitude;
        var position = gizmo.transform.position + normal * along;
        if (!SceneBuilder.IsPlaneCutPresentProp.Value && builder != null)
            builder.SetClippingPlane(normal, -Vector3.Dot(normal, position));
        ChangeCutGizmoPosition(position);
    }
}
