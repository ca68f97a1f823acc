/*
 * Extends raycasters with a variant that also outputs three points. The plain Raycast forwards to
 * this variant and discards those points.
 */
using UnityEngine;

namespace MotionInput.RayCast
{
    public abstract class PolygonRaycasterBase : RaycasterBase
    {
        public abstract bool Raycast( Ray ray, out RaycastHit hit,
                                      out Vector3 first, out Vector3 second, out Vector3 third );

        public override bool Raycast( Ray ray, out RaycastHit hit )
        {
            Vector3 first, second, third;
            return Raycast( ray, out hit, out first, out second, out third );
        }
    }
}
