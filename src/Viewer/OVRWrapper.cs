using UnityEngine;

/// <summary>The viewer's view of the Oculus runtime: whether the Oculus headset drives the camera now.</summary>
public class OVRWrapper : MonoBehaviour
{
    public static OVRWrapper Instance { get { return aux.Singleton<OVRWrapper>.Instance; } }

    /// <summary>The Oculus device is loaded and XR is on (see VRManager.OculusVRActive).</summary>
    public bool OVRActive { get { return VRManager.OculusVRActive; } }
}
