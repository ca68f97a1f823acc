using UnityEngine;

namespace Stub
{
    /// <summary>
    /// Turns the assigned transform to face the same way as the 3D camera every frame.
    /// </summary>
    public sealed class GUIRotateStub : MonoBehaviour
    {
        [SerializeField]
        private Transform _GUITransform;

        private void Update()
        {
            var cameraTranform = aux.UnityHelpers.Camera3d.transform;
            // The camera forward is copied, so the object's forward points the same way as the
            // camera.
            _GUITransform.forward = cameraTranform.forward;
        }
    }
}
