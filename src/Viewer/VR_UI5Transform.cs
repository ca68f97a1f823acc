using UnityEngine;

/// <summary>
/// The uGUI (ui5) canvas in VR: a world-space panel. Maps a point of the flat screen layout onto the
/// panel in the world.
/// </summary>
public class VR_UI5Transform : MonoBehaviour
{
    /// <summary>The world-space canvas of the ui5 screens (this object's when unset).</summary>
    [SerializeField] private RectTransform canvasRect;

    /// <summary>The world point of the panel where the screen point falls (screen corners map to panel corners).</summary>
    public Vector3 TransformScreenPos3d(Vector2 screenPos)
    {
        RectTransform rect = canvasRect != null ? canvasRect : transform as RectTransform;
        if (rect == null)
            return transform.position;
        float u = Screen.width > 0 ? screenPos.x / Screen.width : 0f;
        float v = Screen.height > 0 ? screenPos.y / Screen.height : 0f;
        Vector2 size = rect.sizeDelta;
        var local = new Vector3((u - rect.pivot.x) * size.x, (v - rect.pivot.y) * size.y, 0f);
        return rect.TransformPoint(local);
    }
}
