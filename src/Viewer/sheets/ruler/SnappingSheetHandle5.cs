using UnityEngine;

/// <summary>
/// The mark of a snap point while measuring on a sheet: a point of the drawing, or an intersection
/// (another look). Positions are in sheet units (width 1). Recycled, it hides until spawned again.
/// </summary>
public class SnappingSheetHandle5 : MonoBehaviour
{
    [SerializeField] public RectTransform rect;
    [SerializeField] public GameObject pointLook;
    [SerializeField] public GameObject intersectionLook;

    public Vector2 Position { get; private set; }
    public bool IsIntersection { get; private set; }
    public bool Recycled { get; private set; }

    public void SetPosition(Vector2 pos, Vector2 imgSize)
    {
        Recycled = false;
        gameObject.SetActive(true);
        Position = pos;
        if (rect != null)
            rect.anchoredPosition = new Vector2(pos.x * imgSize.x, -pos.y * imgSize.x);
    }

    public void Toggle(bool isIntersection)
    {
        IsIntersection = isIntersection;
        if (pointLook != null)
            pointLook.SetActive(!isIntersection);
        if (intersectionLook != null)
            intersectionLook.SetActive(isIntersection);
    }

    /// <summary>Hides the mark; destroy: it is not kept for reuse.</summary>
    public void Recycle(bool destroy)
    {
        Recycled = true;
        gameObject.SetActive(false);
        if (destroy)
            Destroy(gameObject);
    }
}
