using System;
using UnityEngine;

/// <summary>
/// Passes pointer hovers (and presses, which hover too) to a handler, at most once per frame for
/// the same point; the last answer is kept for the repeats.
/// </summary>
public class HoverBuffer
{
    readonly Func<Vector2, bool> handler;
    int lastFrame = -1;
    Vector2 lastPoint;
    bool lastResult;

    public HoverBuffer(Func<Vector2, bool> handler)
    {
        this.handler = handler;
    }

    public bool Hover(Vector2 mouse)
    {
        if (Time.frameCount == lastFrame && mouse == lastPoint)
            return lastResult;
        lastFrame = Time.frameCount;
        lastPoint = mouse;
        lastResult = handler != null && handler(mouse);
        return lastResult;
    }

    public bool Press(Vector2 mouse)
    {
        return Hover(mouse);
    }
}
