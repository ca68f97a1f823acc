/*
 * Picks the object whose pivot lies closest to a ray from among the physics hits on a layer mask.
 * Pivots near the ray are favored, and the allowance grows with distance from the ray's origin.
 * Hits go into a reusable buffer whose size is set in the Inspector.
 */
using System;
using UnityEngine;
using aux;

namespace MotionInput.RayCast
{
    public sealed class LayerRaycasterObjectProvider : MonoBehaviour
    {
        [Layer]
        [SerializeField]
        private int _layersMask;

        [SerializeField]
        private int _bufferSize;

        /// <summary>
        /// Hits beyond this buffer's length are not reported, and a size of 0 means nothing is ever
        /// found.
        /// </summary>
        private RaycastHit[] hitsBuffer;

        private void Awake()
        {
            if ( hitsBuffer == null )
                hitsBuffer = new RaycastHit[_bufferSize];
        }

        public bool RaycastAll( Ray ray, RaycastHit[] hits )
        {
            return Physics.RaycastNonAlloc( ray, hits, UnityHelpers.Camera3d.farClipPlane, _layersMask ) != 0;
        }

        public GameObject GetObjectNearestToRay( Ray ray )
        {
            if ( hitsBuffer != null )
                Array.Clear( hitsBuffer, 0, hitsBuffer.Length );

            if ( !RaycastAll( ray, hitsBuffer ) )
                return null;

            GameObject nearestObject = null;
            float minWeight = float.MaxValue;
            foreach ( var hit in hitsBuffer )
            {
                if ( hit.transform == null )
                    continue;

                var position = hit.transform.position;
                // Because a Ray's direction is unit length, this cross product's magnitude is the
                // perpendicular distance from the object's pivot (not from the hit point) to the
                // ray.
                float distanceToRay = Vector3.Cross( ray.direction, position - ray.origin ).magnitude;
                float distanceToOrigin = ( position - ray.origin ).magnitude;
                // Example: a pivot 1 unit off the ray and 4 units away weighs 1/2 = 0.5, while a
                // pivot 1 unit off and 16 units away weighs 1/4 = 0.25 and wins.
                float weight = distanceToRay / Mathf.Sqrt( distanceToOrigin );
                if ( weight < minWeight )
                {
                    minWeight = weight;
                    nearestObject = hit.transform.gameObject;
                }
            }
            return nearestObject;
        }
    }
}
