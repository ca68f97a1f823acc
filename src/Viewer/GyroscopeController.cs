using System;
using UnityEngine;

/// <summary>
/// The device gyroscope as a camera control: activated by the navigation panel's toggle (only where
/// the device has one), it turns the sensor on and gives the device attitude in Unity's frame.
/// </summary>
public sealed class GyroscopeController
{
    static GyroscopeController instance;

    public static GyroscopeController Instance
    {
        get { return instance ?? (instance = new GyroscopeController()); }
    }

    public static bool IsGyroscopeSupported
    {
        get { return SystemInfo.supportsGyroscope; }
    }

    bool isActivated;

    public event Action OnIsActivatedWasChanged;

    /// <summary>Stays false on a device without gyroscope.</summary>
    public bool IsActivated
    {
        get { return isActivated; }
        set
        {
            value = value && IsGyroscopeSupported;
            if (isActivated == value)
            {
                return;
            }
            isActivated = value;
            Input.gyro.enabled = value;
            if (OnIsActivatedWasChanged != null)
            {
                OnIsActivatedWasChanged();
            }
        }
    }

    /// <summary>The device attitude turned from the sensor's right-handed frame into Unity's left-handed one.</summary>
    public Quaternion Attitude
    {
        get
        {
            var q = Input.gyro.attitude;
            return Quaternion.Euler(90f, 0f, 0f) * new Quaternion(q.x, q.y, -q.z, -q.w);
        }
    }
}
