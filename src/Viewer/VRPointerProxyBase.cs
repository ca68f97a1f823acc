using System;
using UnityEngine;

/// <summary>
/// A source of the VR pointer's pose (a controller, the head). A proxy comes online when its device
/// tracks and goes offline when it stops; VRPointer follows the online proxy of highest Weight.
/// </summary>
public abstract class VRPointerProxyBase : MonoBehaviour
{
    [SerializeField] private float weight;

    public float Weight { get { return weight; } }

    public bool Online { get; private set; }

    public event Action<VRPointerProxyBase> ProxyStartEvent;
    public event Action<VRPointerProxyBase> ProxyStopEvent;

    /// <summary>The device started or stopped tracking: raises ProxyStartEvent or ProxyStopEvent on a change.</summary>
    protected void SetOnline(bool online)
    {
        if (Online == online)
            return;
        Online = online;
        var handler = online ? ProxyStartEvent : ProxyStopEvent;
        if (handler != null)
            handler(this);
    }

    protected virtual void OnDisable()
    {
        SetOnline(false);
    }
}
