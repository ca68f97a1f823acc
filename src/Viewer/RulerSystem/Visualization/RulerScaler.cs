/*
 * Each frame sets the ruler object's x and y scale from the camera's distance to the point that
 * SceneBuilder.nearestPointInLineSegment returns for the ruler's endpoints, leaving z, which holds
 * the line length, untouched.
 */
using UnityEngine;
using aux;

namespace RulerSystem.Visualization
{
    public sealed class RulerScaler : MonoBehaviour
    {
        [SerializeField] private RulerBase _ruler;
        [SerializeField, Range(0, MaxStartSize)] private float _minimumSize = 0.014f;
        private const float MaxStartSize = 10;
        private const float CorrectionCoef = 0.0013f; // magic formula for smooth scale curve

        private void Update()
        {
            Vector3 cameraPosition = UnityHelpers.Camera3d.transform.position;
            Vector3 start = _ruler.FirstEndpoint.Point;
            Vector3 end = _ruler.SecondEndpoint.Point;
            Vector3 pointOnLine = SceneBuilder.nearestPointInLineSegment(ref cameraPosition, ref start, ref end);
            // Distance times 0.0013, never below _minimumSize: 100 units gives 0.13, and below
            // about 10.8 units the default minimum of 0.014 applies.
            float scalingSize = Mathf.Max(_minimumSize, (cameraPosition - pointOnLine).magnitude * CorrectionCoef);

            Vector3 localScale = transform.localScale;
            localScale.x = scalingSize;
            localScale.y = scalingSize;

            transform.localScale = localScale;
        }
    }
}
