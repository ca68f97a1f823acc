/*
 * Base for raycaster assets that hold a layer mask for subclasses. GetObject runs the subclass
 * raycast and returns the hit transform's object.
 */
using UnityEngine;

namespace MotionInput.RayCast
{
    public abstract class RaycasterBase : ScriptableObject
    {
        [Layer]
        [SerializeField]
        protected int _layersMask;

        public abstract bool Raycast( Ray ray, out RaycastHit hit );

        public virtual GameObject GetObject( Ray ray )
        {
            RaycastHit hit;
            // The bool result is ignored. A hit built without a transform yields null even when
            // the raycast succeeded.
            Raycast( ray, out hit );
            if ( hit.transform )
                return hit.transform.gameObject;
            return null;
        }
    }
}
