namespace vim
{
    public partial class BoundingBoxXYZ
    {
        /// <summary>Both corners within 0.005 of the other box's (the tolerance of the exporters' mesh check).</summary>
        public bool AlmostEqual(BoundingBoxXYZ other)
        {
            return other != null && minPt.AlmostEqual(other.minPt, 0.005) && maxPt.AlmostEqual(other.maxPt, 0.005);
        }
    }
}
