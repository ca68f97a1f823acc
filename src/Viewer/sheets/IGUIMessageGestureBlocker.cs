using UnityEngine;

/// <summary>
/// Takes every gesture while a message window is shown (it covers the screen), so nothing behind the
/// message reacts.
/// </summary>
public class IGUIMessageGestureBlocker : IGestureHandler
{
    public static IGUIMessageGestureBlocker Instance { get { return aux.LSingleton<IGUIMessageGestureBlocker>.Instance; } }

    bool Blocking { get { return aux.LSingleton<IGUIMsg_VisibilityObserver>.Instance.Value; } }

    public bool BlockMouseDown(Vector2 mouse) { return Blocking; }
    public bool Click(Vector2 mouse) { return Blocking; }
    public bool DoubleClick(Vector2 mouse) { return Blocking; }
    public bool Press(Vector2 mouse) { return Blocking; }
    public bool Hover(Vector2 mouse) { return Blocking; }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return Blocking; }
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { return Blocking; }
    public bool ZoomGesture(Vector2 center, float value) { return Blocking; }
}
