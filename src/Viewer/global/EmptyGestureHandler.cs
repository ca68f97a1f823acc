using UnityEngine;

/// <summary>
/// A gesture handler that takes no gesture: every one goes on to the handlers after it. Modes that
/// handle a few gestures derive from it and override those (the stamp modes in 3D); the sheet view
/// uses it while it has no texture to handle gestures on.
/// </summary>
public class EmptyGestureHandler : IGestureHandler
{
    public virtual bool BlockMouseDown(Vector2 mouse) { return false; }
    public virtual bool Click(Vector2 mouse) { return false; }
    public virtual bool DoubleClick(Vector2 mouse) { return false; }
    public virtual bool Press(Vector2 mouse) { return false; }
    public virtual bool Hover(Vector2 mouse) { return false; }
    public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta) { return false; }
    public virtual void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public virtual void FinishDrag() { }
    public virtual bool Wheel(Vector2 center, float value) { return false; }
    public virtual bool ZoomGesture(Vector2 center, float value) { return false; }
}
