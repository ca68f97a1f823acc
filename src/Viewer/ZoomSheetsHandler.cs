using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The pinch gesture of the sheets' multi-touch controller: two fingers moving apart or together zoom
/// the sheet around the point between them. Each move reports OnZoom(center, value), value being how
/// much the fingers' distance grew since the last move, in centimetres (negative: zoom out).
/// </summary>
public class ZoomSheetsHandler : Gesture
{
    public event Action<Vector2, float> OnZoom;

    private float lastDistance = -1f;

    /// <summary>A pinch takes exactly two fingers.</summary>
    public override bool IsRecognized(List<TouchInput.Touch> touches)
    {
        return touches != null && touches.Count == 2;
    }

    public override void TouchesBegan(List<TouchInput.Touch> touches)
    {
        base.TouchesBegan(touches);
        lastDistance = activeTouches.Count == 2 ? Distance() : -1f;
    }

    public override void TouchesMoved(List<TouchInput.Touch> touches)
    {
        base.TouchesMoved(touches);
        if (activeTouches.Count != 2)
        {
            lastDistance = -1f;
            return;
        }
        float distance = Distance();
        if (lastDistance >= 0f && OnZoom != null)
        {
            float dotsPerCentimeter = MultiTouchController.DotsPerCentimeter;
            float delta = distance - lastDistance;
            if (dotsPerCentimeter > 0f)
                delta /= dotsPerCentimeter;
            if (delta != 0f)
                OnZoom((activeTouches[0].position + activeTouches[1].position) * 0.5f, delta);
        }
        lastDistance = distance;
    }

    public override void TouchesEnded(List<TouchInput.Touch> touches)
    {
        base.TouchesEnded(touches);
        lastDistance = -1f;
    }

    private float Distance()
    {
        return Vector2.Distance(activeTouches[0].position, activeTouches[1].position);
    }
}
