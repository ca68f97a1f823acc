using System;
using System.Collections.Generic;

/// <summary>The touches of one batch (began, moved, ended or cancelled) a MultiTouchController reports.</summary>
public class MultiTouchEventArgs : EventArgs
{
    private readonly List<TouchInput.Touch> touches;

    public MultiTouchEventArgs(List<TouchInput.Touch> touches)
    {
        this.touches = touches ?? new List<TouchInput.Touch>();
    }

    public List<TouchInput.Touch> Touches { get { return touches; } }

    public int Count { get { return touches.Count; } }
}
