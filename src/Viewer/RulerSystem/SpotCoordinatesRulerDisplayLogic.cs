/*
 * Reports the world position of the ruler's first endpoint and ignores the second. The label shows
 * its signed height and the delta fields show its three signed coordinates. On every read the
 * point is turned into a double-precision vector and mapped to world space by the marker API.
 */
using aux;
using vim;

namespace RulerSystem
{
    public sealed class SpotCoordinatesRulerDisplayLogic : RulerDiplayLogicBase
    {
        public SpotCoordinatesRulerDisplayLogic(RulerBase ruler)
            : base(ruler)
        {
        }

        public override string DisplayValue
        {
            get { return RulerMesurment.GetDistanceTextWithSign(CalculateValue().y, RulerMesurment.LabelMode.RULER); }
        }

        public override bool NeedToShowValue
        {
            get { return true; }
        }

        public override bool NeedToShowDelta
        {
            get { return true; }
        }

        public override void GetDisplayDelta(out string x, out string y, out string z)
        {
            x = string.Empty;
            y = string.Empty;
            z = string.Empty;

            // Looked up once per call here; DisplayValue performs its own separate lookup.
            var delta = CalculateValue();
            // Only the delta fields pass through this conversion; the label formats y taken before
            // it.
            delta = Vector3d.ConvertToNavis(delta);

            x = RulerMesurment.GetDistanceTextWithSign(delta.x, RulerMesurment.LabelMode.RULER);
            y = RulerMesurment.GetDistanceTextWithSign(delta.y, RulerMesurment.LabelMode.RULER);
            z = RulerMesurment.GetDistanceTextWithSign(delta.z, RulerMesurment.LabelMode.RULER);
        }

        private Vector3d CalculateValue()
        {
           return Marker.api.PointToWorld(TypeHelper.ToVimVector3d(_ruler.FirstEndpoint.Point));
        }
    }
}
