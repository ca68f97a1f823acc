/*
 * Raycasts UI elements through the current EventSystem, using pointer event data that carries the
 * world-space ray. Raycast converts the first result into a hit point and normal, and GetObject
 * returns that result's object. Without an EventSystem, or while VRGUI reports the GUI hidden, the
 * list is empty, so Raycast returns false and GetObject returns null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using aux;

namespace MotionInput.RayCast
{
    [CreateAssetMenu( menuName = "Scriptable Objects/MotionInput/RayCast/UIRaycaster" )]
    public sealed class UIRaycaster : RaycasterBase
    {
        public override bool Raycast( Ray ray, out RaycastHit hit )
        {
            var results = GetRaycastResult( ray );

            // An out parameter must be assigned before returning, even when nothing was hit.
            hit = new RaycastHit();
            if ( results.Count == 0 )
                return false;

            hit = new RaycastHit {
                point  = results[0].worldPosition,
                normal = results[0].worldNormal
            };
            return true;
        }

        public override GameObject GetObject( Ray ray )
        {
            var results = GetRaycastResult( ray );
            if ( results.Count != 0 )
            {
                return results[0].gameObject;
            }
            return null;
        }

        /// <summary>
        /// A new list is allocated on every call, and both public methods run their own raycast.
        /// </summary>
        private List<RaycastResult> GetRaycastResult( Ray ray )
        {
            var eventData = new OVRPointerEventData( EventSystem.current ) { worldSpaceRay = ray };
            var results = new List<RaycastResult>();
            if ( EventSystem.current != null && VRGUI.IsGUIVisible() )
                EventSystem.current.RaycastAll( eventData, results );
            return results;
        }
    }
}
