/*
 * Immutable event payload holding copies of a ruler's two endpoints, with value equality over both
 * so that two snapshots of unchanged endpoints compare equal.
 */
using System;
using UnityEngine;

namespace RulerSystem
{
    [Serializable]
    public sealed class RulerEventData : EventArgs, IEquatable<RulerEventData>
    {
        public readonly RulerEndpoint FirstEndpoint;
        public readonly RulerEndpoint SecondEndpoint;

        public RulerEventData(RulerEndpoint firstPoint, RulerEndpoint secondPoint)
        {
            SecondEndpoint = secondPoint;
            FirstEndpoint = firstPoint;
        }

        public bool Equals(RulerEventData other)
        {
            if (other == null)
            {
                return false;
            }

            // Order matters: swapped endpoints compare unequal even though XOR gives them the same
            // hash.
            return Equals(FirstEndpoint, other.FirstEndpoint) &&
                   Equals(SecondEndpoint, other.SecondEndpoint);
        }

        public override bool Equals(object obj)
        {
            var other = obj as RulerEventData;
            if (other != null)
            {
                return this.Equals(other);
            }

            // Arguments of any other type fall back to reference equality and so compare unequal.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return FirstEndpoint.GetHashCode()^SecondEndpoint.GetHashCode();
        }
    }
}
