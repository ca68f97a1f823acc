using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A multi-finger gesture on the object of a MultiTouchController. The controller runs the gestures in
/// ascending executionID; each decides whether it recognizes a batch of touches, and the recognized
/// ones get the batch. activeTouches are the fingers the gesture follows (began and not yet ended).
/// </summary>
public abstract class Gesture : MonoBehaviour
{
    [SerializeField] public int executionID;

    public readonly List<TouchInput.Touch> activeTouches = new List<TouchInput.Touch>();

    /// <summary>Whether this gesture takes these touches.</summary>
    public abstract bool IsRecognized(List<TouchInput.Touch> touches);

    public virtual void TouchesBegan(List<TouchInput.Touch> touches)
    {
        Follow(touches);
    }

    /// <summary>The current touches (a recognized gesture follows the fingers it gets, also those begun unrecognized).</summary>
    public virtual void TouchesMoved(List<TouchInput.Touch> touches)
    {
        Follow(touches);
    }

    private void Follow(List<TouchInput.Touch> touches)
    {
        foreach (TouchInput.Touch touch in touches)
        {
            int index = activeTouches.FindIndex(t => t.fingerId == touch.fingerId);
            if (index >= 0)
                activeTouches[index] = touch;
            else
                activeTouches.Add(touch);
        }
    }

    public virtual void TouchesEnded(List<TouchInput.Touch> touches)
    {
        foreach (TouchInput.Touch touch in touches)
            activeTouches.RemoveAll(t => t.fingerId == touch.fingerId);
    }
}
