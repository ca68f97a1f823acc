using System;
using UnityEngine;

/// <summary>
/// The viewer's side of an Igloo dome projection: which controller drives the dome camera and whether it
/// follows the camera's rotation. The dome mode is active only where an Igloo system runs the viewer; none
/// does here, so iglooModeIsActive stays false and the dome's cameras and crosshair are never shown.
/// </summary>
public sealed class ViewerIglooControllerBridge : MonoBehaviour
{
    /// <summary>The dome's controller; the values are the indices of the settings' radio buttons.</summary>
    public enum state
    {
        Nothing = -1,
        ViewerControler = 0,
        FirstPerson = ViewerControler,
        GyroController = 1,
        XBOXController = 2,
    }

    state iglooController = state.ViewerControler;
    bool iglooFollowRotation;

    public static ViewerIglooControllerBridge Instance { get { return aux.Singleton<ViewerIglooControllerBridge>.Instance; } }

    public bool iglooModeIsActive { get; private set; }

    public event Action<state> OnIglooControllerChanged;
    public event Action<bool> OnIglooFollowRotationChanged;

    public state IglooController
    {
        get { return iglooController; }
        set
        {
            if (iglooController == value)
                return;
            iglooController = value;
            if (OnIglooControllerChanged != null)
                OnIglooControllerChanged(value);
        }
    }

    public bool IglooFollowRotation
    {
        get { return iglooFollowRotation; }
        set
        {
            if (iglooFollowRotation == value)
                return;
            iglooFollowRotation = value;
            if (OnIglooFollowRotationChanged != null)
                OnIglooFollowRotationChanged(value);
        }
    }

    /// <summary>Steps to the next controller (after the last, the first).</summary>
    public void SwitchIglooController()
    {
        IglooController = IglooController == state.XBOXController ? state.ViewerControler : IglooController + 1;
    }

    /// <summary>Turns the dome's cameras on or off with the viewer's 3D camera (no dome here).</summary>
    public void SetEnableCameras(bool enable)
    {
    }

    /// <summary>Shows the dome's crosshair (hidden while a screenshot is taken; no dome here).</summary>
    public void ToggleCrosshair(bool show)
    {
    }
}
