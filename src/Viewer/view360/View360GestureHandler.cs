using UnityEngine;

namespace view360
{
    /// <summary>
    /// Looks around a 360° image with gestures: a drag turns the camera inside the sphere (sideways
    /// without limit, up and down up to MaxPitch), the wheel, a pinch and the zoom buttons change its
    /// field of view between minFieldOfView and maxFieldOfView. Gestures are taken only while enabled.
    /// </summary>
    public class View360GestureHandler : MonoBehaviour, IGestureHandler
    {
        public const float MaxPitch = 89f;

        [SerializeField] private Camera view360Camera = null;
        [SerializeField] private float degreesPerPixel = 0.15f;
        [SerializeField] private float minFieldOfView = 20f;
        [SerializeField] private float maxFieldOfView = 100f;
        [SerializeField] private float zoomStep = 10f;

        private float yaw;
        private float pitch;
        private bool dragging;

        private bool Active { get { return enabled && view360Camera != null; } }

        /// <summary>Takes the camera's current orientation (after a reset or the gyroscope) as the start of the next drag.</summary>
        private void ReadOrientation()
        {
            var euler = view360Camera.transform.localRotation.eulerAngles;
            yaw = euler.y;
            pitch = euler.x > 180f ? euler.x - 360f : euler.x;
        }

        public void ZoomInHandler()
        {
            Zoom(-zoomStep);
        }

        public void ZoomOutHandler()
        {
            Zoom(zoomStep);
        }

        private void Zoom(float delta)
        {
            if (!Active)
                return;
            view360Camera.fieldOfView = Mathf.Clamp(view360Camera.fieldOfView + delta, minFieldOfView, maxFieldOfView);
        }

        public bool BlockMouseDown(Vector2 mouse) { return Active; }
        public bool Click(Vector2 mouse) { return false; }
        public bool DoubleClick(Vector2 mouse) { return false; }
        public bool Press(Vector2 mouse) { return false; }
        public bool Hover(Vector2 mouse) { return false; }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            if (!Active)
                return false;
            ReadOrientation();
            dragging = true;
            Drag(mouseFrom, delta);
            return true;
        }

        /// <summary>The image follows the pointer: dragging right turns the view left.</summary>
        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
            if (!dragging || !Active)
                return;
            float k = degreesPerPixel * view360Camera.fieldOfView / 60f;
            yaw -= delta.x * k;
            pitch = Mathf.Clamp(pitch + delta.y * k, -MaxPitch, MaxPitch);
            view360Camera.transform.localRotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        public void FinishDrag()
        {
            dragging = false;
        }

        public bool Wheel(Vector2 center, float value)
        {
            if (!Active)
                return false;
            Zoom(-value * zoomStep);
            return true;
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            if (!Active || value <= 0f)
                return false;
            view360Camera.fieldOfView = Mathf.Clamp(view360Camera.fieldOfView / value, minFieldOfView, maxFieldOfView);
            return true;
        }
    }
}
