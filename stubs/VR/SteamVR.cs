// Stand-in for SteamVR's Unity plug-in: no VR runtime or tracked device here, so nothing is pressed
// and no device index is valid.
using System;
using UnityEngine;

namespace Valve.VR
{
    public enum EVRButtonId
    {
        k_EButton_System = 0,
        k_EButton_ApplicationMenu = 1,
        k_EButton_Grip = 2,
        k_EButton_Axis0 = 32,
        k_EButton_Axis1 = 33,
    }
}

public class SteamVR
{
    public static bool enabled { get; set; }
}

public class SteamVR_Render : MonoBehaviour
{
    static SteamVR_Render instanceField;
    public static SteamVR_Render instance
    {
        get
        {
            if (instanceField == null)
                instanceField = new GameObject("[SteamVR]").AddComponent<SteamVR_Render>();
            return instanceField;
        }
    }
}

public class SteamVR_Controller
{
    /// <summary>The number of tracked devices SteamVR can report.</summary>
    public const int DevicesCount = 16;

    public class Device
    {
        public uint index { get; private set; }
        public Device(uint i) { index = i; }
        public bool GetPress(Valve.VR.EVRButtonId buttonId) { return false; }
        public bool GetPressDown(Valve.VR.EVRButtonId buttonId) { return false; }
        public bool GetPressUp(Valve.VR.EVRButtonId buttonId) { return false; }
        public Vector2 GetAxis(Valve.VR.EVRButtonId buttonId = Valve.VR.EVRButtonId.k_EButton_Axis0) { return Vector2.zero; }
    }

    public static Device Input(int deviceIndex) { return new Device((uint)deviceIndex); }
}

public class SteamVR_TrackedObject : MonoBehaviour
{
    public enum EIndex { None = -1, Hmd = 0, Device1, Device2, Device3, Device4, Device5, Device6, Device7, Device8 }

    public EIndex index = EIndex.None;

    /// <summary>Told when the device this object follows changes; no device is ever assigned here.</summary>
    public event Action OnIndexChange;
}

public class SteamVR_ControllerManager : MonoBehaviour
{
    public GameObject left, right;
}
