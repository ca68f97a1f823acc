/*
 * Scales its object uniformly with the square root of its distance from the 3D camera, so a gizmo
 * shrinks on screen more slowly than plain distance would make it.
 */
using aux;
using UnityEngine;

namespace RulerSystem.Visualization
{
    public sealed class CameraScaler : MonoBehaviour
    {
        [SerializeField, Range(MinGizmoSize, MaxGizmoSize)]
        private float _gizmoSize = DefaultGizmoSize;

        private const float MinGizmoSize = 0.001f;
        private const float DefaultGizmoSize = 2f;
        private const float MaxGizmoSize = 10f;
        private const float DivisionCoef = 100;

        private void LateUpdate()
        {
            Vector3 diff = this.transform.position - UnityHelpers.Camera3d.transform.position;
            // Example with the default size 2: at distance 50 the scale is sqrt(50 * 2 / 100) = 1,
            // at distance 200 it is 2.
            var sizeVal = Mathf.Sqrt(diff.magnitude * _gizmoSize / DivisionCoef);

            transform.localScale = new Vector3(sizeVal, sizeVal, sizeVal);
        }
    }
}
