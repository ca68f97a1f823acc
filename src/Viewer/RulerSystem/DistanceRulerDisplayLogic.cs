/*
 * Formats a ruler's straight-line length and its per-axis offsets as ruler-mode distance text.
 * Both endpoints are read from the ruler on every call, and the value is hidden and the offsets
 * left empty whenever either endpoint is marked NoEnd.
 */
using UnityEngine;
using aux;

namespace RulerSystem
{
    public sealed class DistanceRulerDisplayLogic : RulerDiplayLogicBase
    {
        public DistanceRulerDisplayLogic(RulerBase ruler) 
            : base(ruler)
        {
        }

        public override string DisplayValue
        {
            get { return RulerMesurment.GetDistanceText(CalculateValue(),RulerMesurment.LabelMode.RULER); }
        }

        public override bool NeedToShowValue
        {
            get { return !_ruler.FirstEndpoint.NoEnd && !_ruler.SecondEndpoint.NoEnd; }
        }

        /// <summary>
        /// Always true; while an end is open GetDisplayDelta still runs but hands back three empty
        /// strings.
        /// </summary>
        public override bool NeedToShowDelta
        {
            get { return true; }
        }

        public override void GetDisplayDelta(out string x, out string y, out string z)
        {
            x = string.Empty;
            y = string.Empty;
            z = string.Empty;

            // When either end is open, return early so the out parameters keep their empty values
            // instead of formatting a meaningless offset.
            if (_ruler.FirstEndpoint.NoEnd || _ruler.SecondEndpoint.NoEnd)
            {  
                return; 
            }

            // The offset runs from the second endpoint to the first: first (3,0,4) and second
            // (0,0,0) give (3,0,4) before conversion, and swapping the ends flips every sign.
            Vector3 delta = _ruler.FirstEndpoint.Point - _ruler.SecondEndpoint.Point;

            delta = TypeHelper.ConvertToNative(delta);
            
            x = RulerMesurment.GetDistanceText(delta.x, RulerMesurment.LabelMode.RULER);
            y = RulerMesurment.GetDistanceText(delta.y, RulerMesurment.LabelMode.RULER);
            z = RulerMesurment.GetDistanceText(delta.z, RulerMesurment.LabelMode.RULER);
        }

        private float CalculateValue()
        {
            // The order of subtraction doesn't matter for the length: the same two points give 5
            // either way.
            return (_ruler.SecondEndpoint.Point - _ruler.FirstEndpoint.Point).magnitude;
        }
    }
}
