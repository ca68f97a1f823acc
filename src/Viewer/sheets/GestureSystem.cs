using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hands the pointer gestures of a screen to its handlers: the first handler in the list that takes a
/// gesture (returns true) consumes it; a drag stays with the handler that started it until it ends.
/// Inactive, it passes nothing on.
/// </summary>
public class GestureSystem : MonoBehaviour
{
    readonly List<IGestureHandler> handlers = new List<IGestureHandler>();
    IGestureHandler dragging;
    bool active = true;

    public bool IsActive { get { return active; } }

    public void SetActive(bool value)
    {
        active = value;
        if (!active)
            StopDrag();
    }

    /// <summary>Switches the system; with finishDrag a drag in progress ends even when it stays on.</summary>
    public void SetActive(bool value, bool finishDrag)
    {
        SetActive(value);
        if (finishDrag)
            StopDrag();
    }

    /// <summary>Replaces the handlers; a drag in progress ends.</summary>
    public void Refresh(List<IGestureHandler> newHandlers)
    {
        StopDrag();
        handlers.Clear();
        if (newHandlers != null)
            foreach (var h in newHandlers)
                if (h != null)
                    handlers.Add(h);
    }

    public IList<IGestureHandler> Handlers { get { return handlers; } }

    public bool Click(Vector2 mouse) { return First(h => h.Click(mouse)); }
    public bool DoubleClick(Vector2 mouse) { return First(h => h.DoubleClick(mouse)); }
    public bool Press(Vector2 mouse) { return First(h => h.Press(mouse)); }
    public bool Hover(Vector2 mouse) { return First(h => h.Hover(mouse)); }
    public bool BlockMouseDown(Vector2 mouse) { return First(h => h.BlockMouseDown(mouse)); }
    public bool Wheel(Vector2 center, float value) { return First(h => h.Wheel(center, value)); }
    public bool ZoomGesture(Vector2 center, float value) { return First(h => h.ZoomGesture(center, value)); }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        StopDrag();
        if (!active)
            return false;
        foreach (var h in handlers.ToArray())
            if (h.DragStart(mouseFrom, delta))
            {
                dragging = h;
                return true;
            }
        return false;
    }

    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
        if (active && dragging != null)
            dragging.Drag(mouseFrom, delta);
    }

    public void FinishDrag()
    {
        StopDrag();
    }

    void StopDrag()
    {
        var d = dragging;
        dragging = null;
        if (d != null)
            d.FinishDrag();
    }

    bool First(System.Func<IGestureHandler, bool> take)
    {
        if (!active)
            return false;
        foreach (var h in handlers.ToArray())
            if (take(h))
                return true;
        return false;
    }
}
