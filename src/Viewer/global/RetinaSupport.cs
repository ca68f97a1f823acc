using System;
using UnityEngine;

/// <summary>
/// The scale of the user interface for high-density ("retina") screens: 2 where the screen has 192 dots
/// an inch or more, else 1. Initialize reads the screen (Platform calls it at start-up) and tells
/// OnUiDPIScaleWasChanged when the scale changes.
/// </summary>
public static class RetinaSupport
{
    const float retinaDpi = 192f;

    public static float uiDPIScale { get; private set; } = 1f;

    public static bool DoesRetinaDisplayPresent { get { return uiDPIScale > 1f; } }

    public static event Action OnUiDPIScaleWasChanged;

    public static void Initialize()
    {
        float scale = Screen.dpi >= retinaDpi ? 2f : 1f;
        if (Mathf.Approximately(scale, uiDPIScale))
            return;
        uiDPIScale = scale;
        if (OnUiDPIScaleWasChanged != null)
            OnUiDPIScaleWasChanged();
    }
}
