/*
 * Sets the character capsule height from the camera-height setting and moves this object's
 * transform to match, but only while the OVR wrapper reports it is active. The current value is
 * applied once in Start and then on each change. The camera Y uses the same (height - radius) / 2
 * rule as the main effects component.
 */
using UnityEngine;
using aux;

public class OVRCameraHeightService : MonoBehaviour
{
    [SerializeField]
    private CharacterController charController;

    [SerializeField]
    private KinematicController kinematicController;

    Transform OVRCameraAxisController;

    private void Awake()
    {
        Debug.LogError("TODO");
        OVRCameraAxisController = GetComponent<Transform>();
    }

    private void Start()
    {
        SettingsService.Instance.CurrentSettings.CameraHeightChanged += CameraHeightChangedHandler;
        CameraHeightChangedHandler(SettingsService.Instance.CurrentSettings.CameraHeight);
    }

    void CameraHeightChangedHandler(float value)
    {
        // Without an active OVR session nothing changes, not even the collider heights.
        if (!Singleton<OVRWrapper>.Instance.OVRActive)
            return;

        float height = value;
        charController.height = height;
        kinematicController.height = height;

        var cameraY = (height - kinematicController.radius) / 2f;
        if (kinematicController.height < 2f * kinematicController.radius)
            Debug.LogError("this height is not supported:" + value);

        OVRCameraAxisController.localPosition = new Vector3(OVRCameraAxisController.localPosition.x, cameraY, OVRCameraAxisController.localPosition.z);
    }
}
