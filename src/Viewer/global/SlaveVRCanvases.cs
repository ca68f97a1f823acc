using UnityEngine;

/// <summary>
/// The canvas a camera-share follower sees in VR over the master's view (aux.UnityHelpers keeps the
/// scene's instance).
/// </summary>
public sealed class CameraShareSlaveVRCanvas : MonoBehaviour
{
}

/// <summary>
/// The arrows a camera-share follower sees in VR pointing to where the master looks (aux.UnityHelpers
/// keeps the scene's instance).
/// </summary>
public sealed class ArrowsSlaveVRCanves : MonoBehaviour
{
}
