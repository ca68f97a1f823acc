/*
 * Serializable value describing one ruler end: its position, whether it is open (NoEnd), whether
 * it is visible and an optional rotation override, with field-by-field equality.
 */
using UnityEngine;

namespace RulerSystem
{
    [System.Serializable]
    public struct RulerEndpoint : System.IEquatable<RulerEndpoint>
    {
        public Vector3 Point;
        public bool NoEnd;
        public bool Visible;

        public Quaternion? CustomRotation;

        /// <summary>
        /// The defaults give a closed, visible end with no rotation override.
        /// </summary>
        public RulerEndpoint(Vector3 point, bool noEnd = false, bool visible = true, Quaternion? customRotation = null)
        {
            Point = point;
            NoEnd = noEnd;
            Visible = visible;
            CustomRotation = customRotation;
        }

        public bool Equals(RulerEndpoint other)
        {
            // Each field is compared through object.Equals; two null rotations count as equal.
            return Equals(Point, other.Point) &&
                   Equals(NoEnd, other.NoEnd) &&
                   Equals(Visible, other.Visible) &&
                   Equals(CustomRotation, other.CustomRotation);
        }

        public override bool Equals(object obj)
        {
            if (obj is RulerEndpoint)
            {
                return this.Equals((RulerEndpoint)obj);
            }

            // Any other type, or null, compares unequal here.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // CustomRotation is left out, so ends that differ only in rotation share a hash, which
            // still agrees with Equals.
            return Point.GetHashCode()
                 + NoEnd.GetHashCode()
                 + Visible.GetHashCode();
        }
    }
}
