using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// The gamepad's right stick (axes "RightStickX"/"RightStickY", as InputSystem reads them) and
/// whether an Xbox 360 style pad is plugged in.
/// </summary>
public static class GamepadRightAnalog
{
    /// <summary>Stick deflection below this counts as rest.</summary>
    public const float DeadZone = 0.15f;

    public static bool xbox360ProfileIsActive
    {
        get
        {
            return Input.GetJoystickNames().Any(n => !string.IsNullOrEmpty(n) && n.IndexOf("xbox", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    public static float GetXAxis(bool applyDeadZone)
    {
        return Filter(Input.GetAxis("RightStickX"), applyDeadZone);
    }

    public static float GetYAxis(bool applyDeadZone)
    {
        return Filter(Input.GetAxis("RightStickY"), applyDeadZone);
    }

    /// <summary>With the dead zone, the rest of the range is stretched back to 0..1.</summary>
    static float Filter(float value, bool applyDeadZone)
    {
        if (!applyDeadZone)
        {
            return value;
        }
        var magnitude = Mathf.Abs(value);
        if (magnitude < DeadZone)
        {
            return 0f;
        }
        return Mathf.Sign(value) * (magnitude - DeadZone) / (1f - DeadZone);
    }
}
