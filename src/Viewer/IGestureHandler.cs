/*
 * Gesture callbacks that receive pointer or gesture-center coordinates. Every member except Drag
 * and FinishDrag returns a bool, and the drag calls carry both the start point and the delta.
 */
using UnityEngine;

public interface IGestureHandler
{
    bool BlockMouseDown(Vector2 mouse);
    bool Click(Vector2 mouse);
    bool DoubleClick(Vector2 mouse);
    bool Press(Vector2 mouse);
    bool Hover(Vector2 mouse);
    bool DragStart(Vector2 mouseFrom, Vector2 delta);
    void Drag(Vector2 mouseFrom, Vector2 delta);
    void FinishDrag();
    bool Wheel(Vector2 center, float value);
    bool ZoomGesture(Vector2 center, float value);
}
