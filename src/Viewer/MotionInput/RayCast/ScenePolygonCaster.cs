/*
 * Casts through SceneBuilder's scene raycast up to the far clip distance and passes on its three
 * points. It packs the point, distance and normal into a RaycastHit, which has no collider or
 * transform.
 */
using UnityEngine;
using aux;

namespace MotionInput.RayCast
{
    [CreateAssetMenu( menuName = "Scriptable Objects/MotionInput/RayCast/ScenePolygonCaster" )]
    public sealed class ScenePolygonCaster : PolygonRaycasterBase
    {
        public override bool Raycast( Ray ray, out RaycastHit hit,
                                      out Vector3 first, out Vector3 second, out Vector3 third )
        {
            SceneBuilder.RaycastHitObj hitObj;
            bool rez = SceneBuilder.Instance.Raycast( ray, out hitObj, UnityHelpers.Camera3d.farClipPlane, _layersMask,
                                                      out first, out second, out third );
            // The hit object is read whatever the result, and a backface hit has its normal
            // flipped so that it points to the ray's side.
            var normal = !hitObj.backface ? hitObj.normal : -hitObj.normal;
            hit = new RaycastHit { point = hitObj.point, normal = normal, distance = hitObj.distance };
            return rez;
        }
    }
}
