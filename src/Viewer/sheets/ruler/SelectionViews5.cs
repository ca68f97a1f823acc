/*
 * Three uGUI views that a markup drawer places and recycles: a selection line, a handle and a snap
 * mark. Each one activates itself when given a position and deactivates on Recycle, so one object
 * can be reused. Positions go into the rect's anchoredPosition. Lines and handles keep the given
 * values even when no rect is set.
 */
using markup;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A selection line of a markup (uGUI); recycled, it hides for reuse.</summary>
public class SelectionLine5 : MonoBehaviour, ISelectionLine
{
    [SerializeField] public RectTransform rect;
    [SerializeField] public Image image;

    public Vector2 P1 { get; private set; }
    public Vector2 P2 { get; private set; }

    public void SetPosition(Vector2 p1, Vector2 p2)
    {
        gameObject.SetActive(true);
        P1 = p1;
        P2 = p2;
        if (rect == null)
            return;
        // The line is a rect centred between its ends, as long as the segment and rotated to its
        // angle. For example, (0,0) to (3,4) gives centre (1.5,2), width 5 and about 53.13
        // degrees; the height is kept.
        var d = p2 - p1;
        rect.anchoredPosition = (p1 + p2) * 0.5f;
        rect.sizeDelta = new Vector2(d.magnitude, rect.sizeDelta.y);
        rect.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
    }

    public void SetAlpha(float a)
    {
        if (image == null)
            return;
        // Only alpha changes here, whereas SetSelectionColor replaces all four channels.
        var c = image.color;
        c.a = a;
        image.color = c;
    }

    public void SetSelectionColor(Color col)
    {
        if (image != null)
            image.color = col;
    }

    public void Recycle()
    {
        gameObject.SetActive(false);
    }
}

/// <summary>A handle of a selected markup (uGUI).</summary>
public class SelectionHandle5 : MonoBehaviour, ISelectionHandle
{
    [SerializeField] public RectTransform rect;
    [SerializeField] public GameObject selectedLook;

    Vector2 position;

    public bool Selected { get; private set; }

    public void ToggleSelection(bool selected)
    {
        // Selected follows the state even when no selectedLook is assigned.
        Selected = selected;
        if (selectedLook != null)
            selectedLook.SetActive(selected);
    }

    public void SetPosition(Vector2 pos)
    {
        gameObject.SetActive(true);
        position = pos;
        if (rect != null)
            rect.anchoredPosition = pos;
    }

    public Vector2 getPosition()
    {
        return position;
    }

    public void Recycle()
    {
        gameObject.SetActive(false);
    }
}

/// <summary>The mark of a point a markup snapped to (uGUI).</summary>
public class Snap5 : MonoBehaviour, ISnap
{
    [SerializeField] public RectTransform rect;

    public void SetPosition(Vector2 p1)
    {
        gameObject.SetActive(true);
        if (rect != null)
            rect.anchoredPosition = p1;
    }

    public void Recycle()
    {
        gameObject.SetActive(false);
    }
}
