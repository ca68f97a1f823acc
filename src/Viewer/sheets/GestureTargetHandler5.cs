using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Blocks the gestures that fall on uGUI panels over a sheet (toolbars, buttons): a gesture over one of
/// the blocking rects is taken here, so the sheet below does not get it.
/// </summary>
public class GestureTargetHandler5 : MonoBehaviour, IGestureHandler
{
    [SerializeField] public List<RectTransform> blockers = new List<RectTransform>();

    bool Over(Vector2 mouse)
    {
        foreach (var r in blockers)
            if (r != null && r.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(r, mouse))
                return true;
        return false;
    }

    public bool BlockMouseDown(Vector2 mouse) { return Over(mouse); }
    public bool Click(Vector2 mouse) { return Over(mouse); }
    public bool DoubleClick(Vector2 mouse) { return Over(mouse); }
    public bool Press(Vector2 mouse) { return Over(mouse); }
    public bool Hover(Vector2 mouse) { return Over(mouse); }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return Over(mouseFrom); }
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { return Over(center); }
    public bool ZoomGesture(Vector2 center, float value) { return Over(center); }
}
