using UnityEngine;

namespace aux
{
    /// <summary>Moves the 3D camera to look at an object: the object's sphere ahead, keeping the view direction.</summary>
    public static class Teleporter
    {
        /// <summary>Camera distance from the object's center, in radii (as the layer items teleport).</summary>
        private const float RadiiAway = 6f;

        /// <summary>
        /// Places the camera RadiiAway radii before the sphere (center, radius) along the current view
        /// direction. flyTime 0 jumps there at once; otherwise the camera flies (when smooth
        /// teleportation is on).
        /// </summary>
        public static void Teleport(Vector3 center, float radius, float flyTime)
        {
            Camera camera = UnityHelpers.Camera3d;
            if (camera == null)
                return;
            Vector3 forward = camera.transform.forward;
            Vector3 up = camera.transform.up;
            Vector3 position = center - forward * (radius * RadiiAway);
            AdvancedCamera advancedCamera = AdvancedCamera.Instance;
            if (advancedCamera != null)
                advancedCamera.FlyCamera(position, forward, up, flyTime <= 0f);
            else
                UnityHelpers.SetCameraTransformation(position, forward, up);
        }
    }
}
