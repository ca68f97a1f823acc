// Stand-in for AutoCAD's geometry library (Autodesk.AutoCAD.Geometry): points, vectors and 4x4 matrices
// with their real arithmetic, and the collections the plug-in passes around. Only what the plug-in calls.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public override string ToString() { return "(" + X + "," + Y + ")"; }
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public bool IsZeroLength() { return Length < 1e-10; }
        public Vector3d GetNormal() { double l = Length; return l < 1e-300 ? this : new Vector3d(X / l, Y / l, Z / l); }
        public Vector3d Negate() { return new Vector3d(-X, -Y, -Z); }
        public Vector3d DivideBy(double d) { return new Vector3d(X / d, Y / d, Z / d); }
        public Vector3d MultiplyBy(double d) { return new Vector3d(X * d, Y * d, Z * d); }
        public double DotProduct(Vector3d v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public Vector3d CrossProduct(Vector3d v) { return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X); }
        public Vector3d TransformBy(Matrix3d m) { return m.Apply(X, Y, Z, 0).AsVector(); }

        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3d operator -(Vector3d a) { return a.Negate(); }
        public static Vector3d operator *(Vector3d a, double d) { return a.MultiplyBy(d); }
        public static Vector3d operator *(double d, Vector3d a) { return a.MultiplyBy(d); }
        public static Vector3d operator /(Vector3d a, double d) { return a.DivideBy(d); }
        public static Vector3d operator *(Matrix3d m, Vector3d v) { return v.TransformBy(m); }
        public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        public Vector3d GetAsVector() { return new Vector3d(X, Y, Z); }
        public Point3d Add(Vector3d v) { return new Point3d(X + v.X, Y + v.Y, Z + v.Z); }
        public Point3d Subtract(Vector3d v) { return new Point3d(X - v.X, Y - v.Y, Z - v.Z); }
        public Point3d MultiplyBy(double d) { return new Point3d(X * d, Y * d, Z * d); }
        public double DistanceTo(Point3d p) { return (this - p).Length; }
        public Point3d TransformBy(Matrix3d m) { return m.Apply(X, Y, Z, 1).AsPoint(); }

        public static Point3d operator +(Point3d p, Vector3d v) { return p.Add(v); }
        public static Point3d operator -(Point3d p, Vector3d v) { return p.Subtract(v); }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Point3d operator *(Matrix3d m, Point3d p) { return p.TransformBy(m); }
        public static bool operator ==(Point3d a, Point3d b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Point3d a, Point3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Point3d && (Point3d)o == this; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13; }
        public override string ToString() { return "(" + X + "," + Y + "," + Z + ")"; }
    }

    /// <summary>2D affine matrix (3x3), only carried through the raster image call.</summary>
    public struct Matrix2d
    {
    }

    /// <summary>The axes and origin a matrix maps the world's onto (its columns).</summary>
    public struct CoordinateSystem3d
    {
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
        public CoordinateSystem3d(Point3d origin, Vector3d x, Vector3d y, Vector3d z) { Origin = origin; Xaxis = x; Yaxis = y; Zaxis = z; }
    }

    /// <summary>4x4 transform, row-major elements, applied to column vectors (p' = M p).</summary>
    public struct Matrix3d
    {
        readonly double[] m;

        public Matrix3d(double[] values)
        {
            if (values == null || values.Length != 16) throw new ArgumentException("16 values expected");
            m = (double[])values.Clone();
        }

        double E(int r, int c) { return m == null ? (r == c ? 1 : 0) : m[r * 4 + c]; }

        public static Matrix3d Identity { get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); } }
        public double this[int row, int column] { get { return E(row, column); } }
        public double get_ElementAt(int row, int column) { return E(row, column); }
        public Vector3d Translation { get { return new Vector3d(E(0, 3), E(1, 3), E(2, 3)); } }
        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                return new CoordinateSystem3d(new Point3d(E(0, 3), E(1, 3), E(2, 3)), new Vector3d(E(0, 0), E(1, 0), E(2, 0)),
                    new Vector3d(E(0, 1), E(1, 1), E(2, 1)), new Vector3d(E(0, 2), E(1, 2), E(2, 2)));
            }
        }

        internal struct V4
        {
            public double x, y, z, w;
            public Point3d AsPoint() { return w == 0 || w == 1 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w); }
            public Vector3d AsVector() { return new Vector3d(x, y, z); }
        }

        internal V4 Apply(double x, double y, double z, double w)
        {
            return new V4
            {
                x = E(0, 0) * x + E(0, 1) * y + E(0, 2) * z + E(0, 3) * w,
                y = E(1, 0) * x + E(1, 1) * y + E(1, 2) * z + E(1, 3) * w,
                z = E(2, 0) * x + E(2, 1) * y + E(2, 2) * z + E(2, 3) * w,
                w = E(3, 0) * x + E(3, 1) * y + E(3, 2) * z + E(3, 3) * w,
            };
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a.E(i, k) * b.E(k, j);
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        /// <summary>leftSide * this.</summary>
        public Matrix3d PreMultiplyBy(Matrix3d leftSide) { return leftSide * this; }
        public Matrix3d PostMultiplyBy(Matrix3d rightSide) { return this * rightSide; }

        public Matrix3d Inverse()
        {
            // Gauss-Jordan on [M | I].
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) { a[i, j] = E(i, j); a[i, j + 4] = i == j ? 1 : 0; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-300) throw new InvalidOperationException("singular matrix");
                for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                double d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int r = 0; r < 4; r++)
                    if (r != c)
                    {
                        double f = a[r, c];
                        for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                    }
            }
            var res = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) res[i * 4 + j] = a[i, j + 4];
            return new Matrix3d(res);
        }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d Scaling(double s, Point3d center)
        {
            return Displacement(center.GetAsVector()) * new Matrix3d(new double[] { s, 0, 0, 0, 0, s, 0, 0, 0, 0, s, 0, 0, 0, 0, 1 }) * Displacement(center.GetAsVector().Negate());
        }

        /// <summary>Rotation by angle (radians, right hand) about an axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * u.X * u.X + c,       t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c,       t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c,       0,
                0, 0, 0, 1
            });
            return Displacement(center.GetAsVector()) * r * Displacement(center.GetAsVector().Negate());
        }

        /// <summary>Maps the XY plane onto the plane whose normal is given (arbitrary axis algorithm).</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z) : Vector3d.ZAxis.CrossProduct(z)).GetNormal();
            var y = z.CrossProduct(x).GetNormal();
            return AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, Point3d.Origin, x, y, z);
        }

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromX, Vector3d fromY, Vector3d fromZ, Point3d toOrigin, Vector3d toX, Vector3d toY, Vector3d toZ)
        {
            var from = new Matrix3d(new double[] { fromX.X, fromY.X, fromZ.X, fromOrigin.X, fromX.Y, fromY.Y, fromZ.Y, fromOrigin.Y, fromX.Z, fromY.Z, fromZ.Z, fromOrigin.Z, 0, 0, 0, 1 });
            var to = new Matrix3d(new double[] { toX.X, toY.X, toZ.X, toOrigin.X, toX.Y, toY.Y, toZ.Y, toOrigin.Y, toX.Z, toY.Z, toZ.Z, toOrigin.Z, 0, 0, 0, 1 });
            return to * from.Inverse();
        }
    }

    /// <summary>An unbounded 3D line through two points.</summary>
    public class Line3d
    {
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
        public Line3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Vector3d Direction { get { return (EndPoint - StartPoint).GetNormal(); } }
    }

    /// <summary>
    /// A plain List here with no Dispose, whereas AutoCAD's Point3dCollection wraps native memory
    /// and is disposable; code that relies on this stub never has to dispose it.
    /// </summary>
    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public class Vector3dCollection : List<Vector3d> { }
    /// <summary>
    /// Like the point collection above, this is a bare List without the disposable native wrapper
    /// that AutoCAD's IntegerCollection has.
    /// </summary>
    public class IntegerCollection : List<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }
    public class UInt32Collection : List<uint> { }
    public class IntPtrCollection : List<IntPtr> { }
    /// <summary>
    /// Holds plain objects, so this stub accepts any value, while AutoCAD's Curve2dCollection holds
    /// only Curve2d curves.
    /// </summary>
    public class Curve2dCollection : List<object> { }
}
