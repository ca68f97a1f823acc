using UnityEngine;

namespace view360
{
    /// <summary>
    /// Turns the camera inside a 360° image with the device: while active, the camera takes the
    /// gyroscope's attitude (converted from the device's right-handed frame to the engine's) every frame.
    /// </summary>
    public class View360GyroControl : MonoBehaviour
    {
        [SerializeField] private Camera view360Camera = null;

        private bool gyroWasEnabled;

        public bool IsActive { get; private set; }

        public void SetActive(bool active)
        {
            if (IsActive == active)
                return;
            IsActive = active;
            if (active)
            {
                gyroWasEnabled = Input.gyro.enabled;
                Input.gyro.enabled = true;
            }
            else
                Input.gyro.enabled = gyroWasEnabled;
        }

        private void Update()
        {
            if (!IsActive || view360Camera == null)
                return;
            var q = Input.gyro.attitude;
            // Device space is right-handed with z out of the screen; the camera looks along +z with y up.
            view360Camera.transform.localRotation = Quaternion.Euler(90f, 0f, 0f) * new Quaternion(q.x, q.y, -q.z, -q.w);
        }
    }
}
