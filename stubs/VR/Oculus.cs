// Stand-in for Oculus' OVR utilities and avatar SDK: no headset or Touch controller is connected here.
using System;
using UnityEngine;

public static class OVRInput
{
    [Flags]
    public enum Controller { None = 0, LTouch = 1, RTouch = 2, Touch = LTouch | RTouch, Remote = 4, Gamepad = 16, All = ~None }

    [Flags]
    public enum Button
    {
        None = 0, One = 1, Two = 2, Three = 4, Four = 8,
        PrimaryIndexTrigger = 0x2000, PrimaryHandTrigger = 0x4000,
        PrimaryThumbstickUp = 0x10000, PrimaryThumbstickDown = 0x20000, PrimaryThumbstickLeft = 0x40000, PrimaryThumbstickRight = 0x80000,
        Any = ~None,
    }

    public enum Axis2D { None = 0, PrimaryThumbstick = 1, SecondaryThumbstick = 2 }

    public static bool Get(Button button, Controller controller = Controller.Touch) { return false; }
    public static bool GetDown(Button button, Controller controller = Controller.Touch) { return false; }
    public static bool GetUp(Button button, Controller controller = Controller.Touch) { return false; }
    public static Vector2 Get(Axis2D axis, Controller controller = Controller.Touch) { return Vector2.zero; }
    public static bool IsControllerConnected(Controller controller) { return false; }
    public static Controller GetActiveController() { return Controller.None; }
    public static void Update() { }
}

/// <summary>The OVR event system's input module (pointer input from the headset and controllers).</summary>
public class OVRInputModule : MonoBehaviour
{
    public bool useOnlyOVRInput;
}

/// <summary>A pointer event of the OVR input module, with the world-space ray the pointer casts.</summary>
public class OVRPointerEventData : UnityEngine.EventSystems.PointerEventData
{
    public OVRPointerEventData(UnityEngine.EventSystems.EventSystem eventSystem) : base(eventSystem) { }

    public Ray worldSpaceRay;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public struct ovrAvatarTransform
{
    public Vector3 position;
    public Quaternion orientation;
    public Vector3 scale;
}

/// <summary>The user's avatar with its hands (the Touch controllers' models).</summary>
public class OvrAvatar : MonoBehaviour
{
    public Transform ControllerLeft;
    public Transform ControllerRight;
}
