using System.Collections.Generic;
using UnityEngine;

/// <summary>The buttons of an Xbox-style gamepad, with the right stick's directions as buttons.</summary>
public enum GamepadButtons { A, B, X, Y, LB, RB, LT, RT, Back, Start, LeftStick, RightStick, RightAxisUp, RightAxisDown, RightAxisLeft, RightAxisRight }

// The input messages InputSystem sends each frame through Events (the camera navigation listens).
public class MouseMove { public Vector3 pixelPosition, pixelDelta; public Vector2 normalizedDelta; }
public class MouseWheel { public float delta; }
public class KeyboardButtonsHolded { public HashSet<KeyCode> buttons; }
public class KeyboardButtonsUp { public HashSet<KeyCode> buttons; }
public class GamepadButtonsHolded { public HashSet<GamepadButtons> buttons; }
public class GamepadButtonsUp { public HashSet<GamepadButtons> buttons; }
public class MovementAxis { public Vector2 axis; }
public class LookAxis { public Vector2 axis; }
public class MovementAxisGamepad { public Vector2 axis; }
public class LookAxisGamepad { public Vector2 axis; }
public class TouchEvent { public TouchInput.Touch touch; }
/// <summary>The window's size changed.</summary>
public class ResolutionChange { }
/// <summary>A look rotation from touch or gyro, as a share of the screen's larger side.</summary>
public class RotationAxesChange { public Vector2 stateAxes; }
/// <summary>A touch movement (the on-screen stick) as a share of its range.</summary>
public class MovementAxesChange { public Vector2 stateAxes; }
/// <summary>A look rotation read from the device's gyroscope.</summary>
public class GyroAxesChange { public Vector2 stateAxes; }
/// <summary>
/// A 3Dconnexion (SpaceWare) device report: translation and rotation of the cap, and the mask of the
/// buttons pressed (fit, front, right, top views and the device's navigation modes).
/// </summary>
public class SpaceWareEvent { public Vector3 move; public Vector3 rotate; public int buttons; }

/// <summary>
/// Reads the devices each frame and sends what happened as input messages: mouse moves and wheel, the
/// keyboard keys held and released, the gamepad's buttons and sticks (the right stick moves the camera up
/// and down instead of looking when the setting says so), the movement and look axes (WASD and arrows,
/// gamepad sticks) and the touches.
/// </summary>
public sealed class InputSystem : MonoBehaviour
{
    static readonly KeyCode[] keyboardKeys = {
        KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Q, KeyCode.E, KeyCode.R, KeyCode.F, KeyCode.Space,
        KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.PageUp, KeyCode.PageDown,
        KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        KeyCode.KeypadPlus, KeyCode.KeypadMinus, KeyCode.Plus, KeyCode.Minus,
    };
    /// <summary>The gamepad's buttons as the engine numbers them (the triggers are an axis).</summary>
    static readonly Dictionary<KeyCode, GamepadButtons> gamepadKeys = new Dictionary<KeyCode, GamepadButtons> {
        { KeyCode.JoystickButton0, GamepadButtons.A }, { KeyCode.JoystickButton1, GamepadButtons.B },
        { KeyCode.JoystickButton2, GamepadButtons.X }, { KeyCode.JoystickButton3, GamepadButtons.Y },
        { KeyCode.JoystickButton4, GamepadButtons.LB }, { KeyCode.JoystickButton5, GamepadButtons.RB },
        { KeyCode.JoystickButton6, GamepadButtons.Back }, { KeyCode.JoystickButton7, GamepadButtons.Start },
        { KeyCode.JoystickButton8, GamepadButtons.LeftStick }, { KeyCode.JoystickButton9, GamepadButtons.RightStick },
    };
    const float stickThreshold = 0.5f;

    HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
    HashSet<GamepadButtons> heldButtons = new HashSet<GamepadButtons>();
    Vector3 lastMouse;
    bool mouseKnown;

    public static InputSystem Instance { get { return aux.Singleton<InputSystem>.Instance; } }

    /// <summary>Whether the gamepad's right stick moves the camera up and down (true) or turns it.</summary>
    public static bool MoveCameraInsteadOfLookingOnGamepadRight()
    {
        return PlayerPrefs.GetInt("gamepad.rightStickMoves", 0) != 0;
    }

    public float InputGetAxisHorizontalGamepad() { return Input.GetAxis("Horizontal"); }
    public float InputGetAxisVerticalGamepad() { return Input.GetAxis("Vertical"); }

    void Update()
    {
        Vector3 mouse = Input.mousePosition;
        var position = new Vector3(mouse.x, mouse.y, 0f);
        if (mouseKnown && position != lastMouse)
        {
            var delta = position - lastMouse;
            Events.CallSync(new MouseMove
            {
                pixelPosition = position,
                pixelDelta = delta,
                normalizedDelta = new Vector2(delta.x / Mathf.Max(1, Screen.width), delta.y / Mathf.Max(1, Screen.height)),
            });
        }
        lastMouse = position;
        mouseKnown = true;

        float wheel = Input.GetAxis("Mouse ScrollWheel");
        if (wheel != 0f)
            Events.CallSync(new MouseWheel { delta = wheel });

        var keys = new HashSet<KeyCode>();
        foreach (var key in keyboardKeys)
            if (Input.GetKey(key))
                keys.Add(key);
        sendChanges(keys, ref heldKeys, held => new KeyboardButtonsHolded { buttons = held }, up => new KeyboardButtonsUp { buttons = up });

        var buttons = new HashSet<GamepadButtons>();
        foreach (var pair in gamepadKeys)
            if (Input.GetKey(pair.Key))
                buttons.Add(pair.Value);
        float triggers = Input.GetAxis("Triggers");
        if (triggers > stickThreshold) buttons.Add(GamepadButtons.RT);
        if (triggers < -stickThreshold) buttons.Add(GamepadButtons.LT);
        var right = new Vector2(Input.GetAxis("RightStickX"), Input.GetAxis("RightStickY"));
        if (right.y > stickThreshold) buttons.Add(GamepadButtons.RightAxisUp);
        if (right.y < -stickThreshold) buttons.Add(GamepadButtons.RightAxisDown);
        if (right.x > stickThreshold) buttons.Add(GamepadButtons.RightAxisRight);
        if (right.x < -stickThreshold) buttons.Add(GamepadButtons.RightAxisLeft);
        sendChanges(buttons, ref heldButtons, held => new GamepadButtonsHolded { buttons = held }, up => new GamepadButtonsUp { buttons = up });

        var move = new Vector2(axis(KeyCode.D, KeyCode.A), axis(KeyCode.W, KeyCode.S));
        if (move != Vector2.zero)
            Events.CallSync(new MovementAxis { axis = move });
        var look = new Vector2(axis(KeyCode.RightArrow, KeyCode.LeftArrow), axis(KeyCode.UpArrow, KeyCode.DownArrow));
        if (look != Vector2.zero)
            Events.CallSync(new LookAxis { axis = look });
        var moveGamepad = new Vector2(InputGetAxisHorizontalGamepad(), InputGetAxisVerticalGamepad());
        if (moveGamepad != Vector2.zero)
            Events.CallSync(new MovementAxisGamepad { axis = moveGamepad });
        if (right != Vector2.zero && !MoveCameraInsteadOfLookingOnGamepadRight())
            Events.CallSync(new LookAxisGamepad { axis = right });

        for (int i = 0; i < TouchInput.touchCount; i++)
            Events.CallSync(new TouchEvent { touch = TouchInput.GetTouch(i) });
    }

    /// <summary>Sends the held set while anything is held, and the released ones when some are let go.</summary>
    static void sendChanges<T, H, U>(HashSet<T> now, ref HashSet<T> before, System.Func<HashSet<T>, H> held, System.Func<HashSet<T>, U> up)
    {
        var released = new HashSet<T>(before);
        released.ExceptWith(now);
        if (now.Count > 0)
            Events.CallSync(held(now));
        if (released.Count > 0)
            Events.CallSync(up(released));
        before = now;
    }

    static float axis(KeyCode positive, KeyCode negative)
    {
        return (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
    }
}
