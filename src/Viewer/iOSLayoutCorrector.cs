using UnityEngine;

/// <summary>
/// Follows the on-screen keyboard of touch devices, so dialogs can move above it:
/// TouchScreenKeyboardHeight is the keyboard's height in UI units (0 while it is hidden).
/// </summary>
public class iOSLayoutCorrector : MonoBehaviour
{
    public int TouchScreenKeyboardHeight { get; private set; }

    void Update()
    {
        if (!TouchScreenKeyboard.visible)
        {
            TouchScreenKeyboardHeight = 0;
            return;
        }
        // The keyboard area is in screen pixels; the UI is laid out in pixels divided by the DPI scale.
        TouchScreenKeyboardHeight = Mathf.RoundToInt(TouchScreenKeyboard.area.height / RetinaSupport.uiDPIScale);
    }
}
