/*
 * Shows how steep the line between the two endpoints is as slope text; the value is always shown
 * and no per-axis delta ever is.
 */
using UnityEngine;

namespace RulerSystem
{
    public sealed class SlopeRulerDisplayLogic : RulerDiplayLogicBase
    {
        public SlopeRulerDisplayLogic(RulerBase ruler)
            : base(ruler)
        {
        }

        public override string DisplayValue
        {
            get { return RulerMesurment.GetSlopeText(CalculateValue()); }
        }

        public override bool NeedToShowValue
        {
            get { return true; }
        }

        public override bool NeedToShowDelta
        {
            get { return false; }
        }

        /// <summary>
        /// Empty strings only keep the out parameters assigned, since deltas are never shown for
        /// slopes.
        /// </summary>
        public override void GetDisplayDelta(out string x, out string y, out string z)
        {
            x = string.Empty;
            y = string.Empty;
            z = string.Empty;
        }

        /// <summary>
        /// Takes the absolute vertical part of the unit direction: (0,0,0) to (3,4,0) gives 0.8, a
        /// level line gives 0, and coincident ends give 0 because normalizing a zero vector yields
        /// zero.
        /// </summary>
        private float CalculateValue()
        {
            return Mathf.Abs((_ruler.SecondEndpoint.Point - _ruler.FirstEndpoint.Point).normalized.y);
        }
    }
}
