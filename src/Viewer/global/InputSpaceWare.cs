using System;
using UnityEngine;

/// <summary>
/// The 3D mouse (3Dconnexion SpaceMouse/SpaceNavigator) as seen by Unity's joystick input: when its
/// driver registers the device as a joystick, the joystick axes (the gamepad's D-pad among them)
/// report the cap's motion and the view spins; such axes must not be read then.
/// </summary>
public static class InputSpaceWare
{
    private static readonly string[] deviceNames = { "3dconnexion", "spacemouse", "spacenavigator", "spacepilot", "spaceexplorer" };

    private static bool? spinningBugPresent;

    public static bool IsSpinningBugPresent
    {
        get
        {
            if (!spinningBugPresent.HasValue)
                spinningBugPresent = Detect();
            return spinningBugPresent.Value;
        }
    }

    /// <summary>Detects again (a device was plugged in or out).</summary>
    public static void Refresh()
    {
        spinningBugPresent = null;
    }

    private static bool Detect()
    {
        foreach (var name in Input.GetJoystickNames())
        {
            if (string.IsNullOrEmpty(name))
                continue;
            var lower = name.ToLowerInvariant();
            foreach (var device in deviceNames)
                if (lower.Contains(device))
                    return true;
        }
        return false;
    }
}
