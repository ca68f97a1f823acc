// Stand-in for Bentley.GeometryNET: points, vectors, ranges, matrices and transforms with their real arithmetic.
using System;

namespace Bentley.GeometryNET
{
    public struct DPoint2d
    {
        public double X, Y;
        public DPoint2d(double x, double y) { X = x; Y = y; }
        public static explicit operator DPoint3d(DPoint2d p) => new DPoint3d(p.X, p.Y, 0);
    }

    public struct DPoint3d
    {
        public double X, Y, Z;
        public DPoint3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static DPoint3d operator +(DPoint3d a, DPoint3d b) => new DPoint3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint3d operator -(DPoint3d a, DPoint3d b) => new DPoint3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct DVector3d
    {
        public double X, Y, Z;
        public DVector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);
        public void NormalizeInPlace()
        {
            double m = Magnitude;
            if (m > 0) { X /= m; Y /= m; Z /= m; }
        }
        public static DVector3d operator *(DVector3d v, double s) => new DVector3d(v.X * s, v.Y * s, v.Z * s);
        public static DVector3d operator +(DVector3d a, DVector3d b) => new DVector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public struct DRange3d
    {
        public DPoint3d Low { get; set; }
        public DPoint3d High { get; set; }
        public double XSize => High.X - Low.X;
        public double YSize => High.Y - Low.Y;
        public double ZSize => High.Z - Low.Z;

        /// <summary>The range of the points given (a null range, low above high, when there is none).</summary>
        public static DRange3d FromPoints(System.Collections.Generic.IEnumerable<DPoint3d> points)
        {
            var lo = new DPoint3d(double.MaxValue, double.MaxValue, double.MaxValue);
            var hi = new DPoint3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (var p in points)
            {
                lo = new DPoint3d(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y), Math.Min(lo.Z, p.Z));
                hi = new DPoint3d(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y), Math.Max(hi.Z, p.Z));
            }
            return new DRange3d { Low = lo, High = hi };
        }
    }

    /// <summary>A 3x3 matrix, rows first.</summary>
    public struct DMatrix3d
    {
        public double XX, XY, XZ, YX, YY, YZ, ZX, ZY, ZZ;
        public static DMatrix3d Identity => new DMatrix3d { XX = 1, YY = 1, ZZ = 1 };

        /// <summary>Its columns are of unit length and at right angles to each other (a pure rotation).</summary>
        public bool IsOrthogonal()
        {
            double[] c0 = { XX, YX, ZX }, c1 = { XY, YY, ZY }, c2 = { XZ, YZ, ZZ };
            Func<double[], double[], double> dot = (a, b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
            const double e = 1e-9;
            return Math.Abs(dot(c0, c0) - 1) < e && Math.Abs(dot(c1, c1) - 1) < e && Math.Abs(dot(c2, c2) - 1) < e
                && Math.Abs(dot(c0, c1)) < e && Math.Abs(dot(c0, c2)) < e && Math.Abs(dot(c1, c2)) < e;
        }
    }

    /// <summary>A 3x3 matrix and a translation: p' = M p + T.</summary>
    public struct DTransform3d
    {
        public DMatrix3d Matrix;
        public DVector3d Translation;

        public static DTransform3d Identity => new DTransform3d { Matrix = DMatrix3d.Identity };

        public DTransform3d(DMatrix3d matrix, DVector3d translation) { Matrix = matrix; Translation = translation; }

        public DPoint3d MultiplyPoint(double x, double y, double z)
        {
            var m = Matrix;
            return new DPoint3d(m.XX * x + m.XY * y + m.XZ * z + Translation.X,
                                m.YX * x + m.YY * y + m.YZ * z + Translation.Y,
                                m.ZX * x + m.ZY * y + m.ZZ * z + Translation.Z);
        }

        public void Multiply(out DPoint3d result, DPoint3d p) { result = MultiplyPoint(p.X, p.Y, p.Z); }

        public static DTransform3d operator *(DTransform3d a, DTransform3d b)
        {
            var m = a.Matrix; var n = b.Matrix;
            var r = new DMatrix3d
            {
                XX = m.XX * n.XX + m.XY * n.YX + m.XZ * n.ZX, XY = m.XX * n.XY + m.XY * n.YY + m.XZ * n.ZY, XZ = m.XX * n.XZ + m.XY * n.YZ + m.XZ * n.ZZ,
                YX = m.YX * n.XX + m.YY * n.YX + m.YZ * n.ZX, YY = m.YX * n.XY + m.YY * n.YY + m.YZ * n.ZY, YZ = m.YX * n.XZ + m.YY * n.YZ + m.YZ * n.ZZ,
                ZX = m.ZX * n.XX + m.ZY * n.YX + m.ZZ * n.ZX, ZY = m.ZX * n.XY + m.ZY * n.YY + m.ZZ * n.ZY, ZZ = m.ZX * n.XZ + m.ZY * n.YZ + m.ZZ * n.ZZ,
            };
            var t = a.MultiplyPoint(b.Translation.X, b.Translation.Y, b.Translation.Z);
            return new DTransform3d(r, new DVector3d(t.X, t.Y, t.Z));
        }

        /// <summary>The inverse transform; false when the matrix is singular.</summary>
        public bool TryInvert(out DTransform3d inverse)
        {
            var m = Matrix;
            double det = m.XX * (m.YY * m.ZZ - m.YZ * m.ZY) - m.XY * (m.YX * m.ZZ - m.YZ * m.ZX) + m.XZ * (m.YX * m.ZY - m.YY * m.ZX);
            if (Math.Abs(det) < 1e-300)
            {
                inverse = Identity;
                return false;
            }
            var i = new DMatrix3d
            {
                XX = (m.YY * m.ZZ - m.YZ * m.ZY) / det, XY = (m.XZ * m.ZY - m.XY * m.ZZ) / det, XZ = (m.XY * m.YZ - m.XZ * m.YY) / det,
                YX = (m.YZ * m.ZX - m.YX * m.ZZ) / det, YY = (m.XX * m.ZZ - m.XZ * m.ZX) / det, YZ = (m.XZ * m.YX - m.XX * m.YZ) / det,
                ZX = (m.YX * m.ZY - m.YY * m.ZX) / det, ZY = (m.XY * m.ZX - m.XX * m.ZY) / det, ZZ = (m.XX * m.YY - m.XY * m.YX) / det,
            };
            var inv = new DTransform3d(i, new DVector3d());
            var t = inv.MultiplyPoint(Translation.X, Translation.Y, Translation.Z);
            inv.Translation = new DVector3d(-t.X, -t.Y, -t.Z);
            inverse = inv;
            return true;
        }
    }
}
