using UnityEngine;

/// <summary>
/// The state of the keyboard modifiers and of touch input, and whether the application has the focus
/// (Platform calls Initialize at start-up).
/// </summary>
public sealed class InputHelper : MonoBehaviour
{
    /// <summary>Where a finger's point is taken on a touch screen: above the fingertip, so the finger does not hide it.</summary>
    public static readonly Vector2 fingerOffsetV2 = new Vector2(0f, 40f);

    public static InputHelper Instance { get { return aux.Singleton<InputHelper>.Instance; } }

    public static bool IsApplicationActive { get; private set; }

    public static bool IsAnyShiftPressed { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }

    public static bool IsAnyControlPressed
    {
        get
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        }
    }

    public static bool IsCurrentFingerTouch { get { return Input.touchCount > 0; } }

    public EventModifiers KeyboardModifiers
    {
        get
        {
            var modifiers = EventModifiers.None;
            if (IsAnyShiftPressed) modifiers |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) modifiers |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) modifiers |= EventModifiers.Command;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) modifiers |= EventModifiers.Alt;
            return modifiers;
        }
    }

    public static void Initialize()
    {
        IsApplicationActive = true;
        var instance = Instance;
    }

    void OnApplicationFocus(bool focus)
    {
        IsApplicationActive = focus;
    }
}
