/*
 * Keeps the per-axis minimum and maximum corners of a set of 3D points, widening them as points or
 * other boxes are added. A new box starts inverted, with each minimum above each maximum, so it
 * reports invalid until the first point collapses both corners onto that point. Union and ToString
 * depend on that validity check, and center and extent are computed from the corners each time
 * they are asked for.
 */
namespace vimexp
{
	//
	// Summary:
	//     A structure encapsulating a box in 3d (not neccessary axis-aligned).
	public class BoundingBoxXYZ
	{
		public Vector3d minPt;

		public Vector3d maxPt;

		public vim.Transform_d transform;

		public bool isBig = false;

        public override string ToString()
        {
            if (!IsValid)
                return "INVALID";

            return string.Format("c = {0}, e = {1}", GetCenter (), GetExtent ());
        }

        public BoundingBoxXYZ()
		{
			// unset, invalid bb
			minPt = new Vector3d { x = 8.988465674311579e+307, y = 8.988465674311579e+307, z = 8.988465674311579e+307 };
			maxPt = new Vector3d { x = -8.988465674311579e+307, y = -8.988465674311579e+307, z = -8.988465674311579e+307 };
		}

		public bool IsValid
		{
			get
			{
                return maxPt.x >= minPt.x && maxPt.y >= minPt.y && maxPt.z >= minPt.z;
			}
		}
			
		/// <summary>
		/// Expand the bounding box to contain given point.
		/// </summary>
		/// <param name="v"></param>
		public void AddPoint(Vector3d v)
		{
			AddPoint (v.x, v.y, v.z);
		}

		public bool AlmostEqual(BoundingBoxXYZ other)
		{
			return minPt.AlmostEqual(other.minPt, 0.005) && maxPt.AlmostEqual(other.maxPt, 0.005);
		}

		public void AddPoint(double x, double y, double z)
		{
			// Each axis widens on its own, so a fresh box given (1,2,3) and then (0,5,3) ends with
			// min (0,2,3) and max (1,5,3).
			if (minPt.x > x) minPt.x = x;
			if (minPt.y > y) minPt.y = y;
			if (minPt.z > z) minPt.z = z;
			if (maxPt.x < x) maxPt.x = x;
			if (maxPt.y < y) maxPt.y = y;
			if (maxPt.z < z) maxPt.z = z;
		}

		/// <returns>center of the box</returns>
		public Vector3d GetCenter()
		{
			return new Vector3d {
				x = 0.5 * (maxPt.x + minPt.x),
				y = 0.5 * (maxPt.y + minPt.y),
				z = 0.5 * (maxPt.z + minPt.z)
			};
		}

		/// <returns>Extent from center.</returns>
		public Vector3d GetExtent()
		{
			// This is half the size on each axis, so min (0,0,0) and max (2,4,6) give an extent of
			// (1,2,3), the same as the center.
			return new Vector3d {
				x = 0.5 * (maxPt.x - minPt.x),
				y = 0.5 * (maxPt.y - minPt.y),
				z = 0.5 * (maxPt.z - minPt.z)
			};
		}

		public void OffsetBy(Vector3d offs)
		{
			minPt.x -= offs.x;
			minPt.y -= offs.y;
			minPt.z -= offs.z;
			maxPt.x -= offs.x;
			maxPt.y -= offs.y;
			maxPt.z -= offs.z;
		}

		public void Union(BoundingBoxXYZ other)
		{
			// Skipping an invalid box keeps its inverted starting corners from being added as
			// points, which would stretch this box to huge values.
			if (other == null || !other.IsValid)
				return;
			AddPoint (other.minPt);
			AddPoint (other.maxPt);
		}

		public void Set(BoundingBoxXYZ other)
		{
			minPt.set (other.minPt.x, other.minPt.y, other.minPt.z);
			maxPt.set (other.maxPt.x, other.maxPt.y, other.maxPt.z);
		}
	}
}
