/*
 * Casts through UnityHelpers up to the far clip distance and returns only a point and a normal.
 * The normal is flipped on backface hits, and the distance stays zero.
 */
using UnityEngine;
using aux;

namespace MotionInput.RayCast
{
    [CreateAssetMenu( menuName = "Scriptable Objects/MotionInput/RayCast/SceneRaycaster" )]
    public sealed class SceneRaycaster : RaycasterBase
    {
        public override bool Raycast( Ray ray, out RaycastHit hit )
        {
            bool backface;
            Vector3 normal, point;
            bool rez = UnityHelpers.Raycast(ray, out point, out normal, out backface, UnityHelpers.Camera3d.farClipPlane, _layersMask);
            if (backface)
                normal = -normal;
            hit = new RaycastHit { normal = normal, point = point };
            return rez;
        }
    }
}
