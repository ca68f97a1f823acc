/*
 * Base for interchangeable ruler editing modes; RulerEditor activates one on a single
 * EditorRulerData at a time and deactivates it before switching.
 */
using UnityEngine;

namespace RulerSystem.Editor
{
    public abstract class RulerEditStrategy : MonoBehaviour
    {
        protected enum PointSelectedType
        {
            NoPoint,
            FirstPoint,
            SecondPoint
        }

        public abstract bool IsDragging();
        public abstract void Activate( EditorRulerData ruler );
        public abstract void Deactivate();

        /// <summary>
        /// Matches by reference identity and checks the first handle first; any other object, or
        /// none, yields NoPoint.
        /// </summary>
        protected static PointSelectedType GetSelectPointType( EditorRulerData data, GameObject objectRef )
        {
            if ( ReferenceEquals( objectRef, data.FirstPointObject ) )
            {
                return PointSelectedType.FirstPoint;
            }

            return ReferenceEquals( objectRef, data.SecondPointObject ) ? PointSelectedType.SecondPoint : PointSelectedType.NoPoint;
        }
    }
}
