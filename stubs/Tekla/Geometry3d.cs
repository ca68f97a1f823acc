// Stand-in for Tekla Structures' geometry (Tekla.Structures.Geometry3d): points, vectors, 4x3 matrices,
// boxes and planes, with their real arithmetic.
using System;
using System.Collections;

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X, Y, Z;
        public Point() { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point(Point p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point a, Point b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.X == b.X && a.Y == b.Y && a.Z == b.Z);
        public static bool operator !=(Point a, Point b) => !(a == b);
        public override bool Equals(object o) => o is Point p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000}, {1:0.000}, {2:0.000})", X, Y, Z);
    }

    public class Vector : Point
    {
        public Vector() { }
        public Vector(double x, double y, double z) : base(x, y, z) { }
        public Vector(Point p) : base(p) { }
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double Normalize() { double l = GetLength(); if (l > 0) { X /= l; Y /= l; Z /= l; } return l; }
        public Vector GetNormal() { var v = new Vector(this); v.Normalize(); return v; }
        public Vector Cross(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double Dot(Vector v) => X * v.X + Y * v.Y + Z * v.Z;
        public static Vector operator *(Vector v, double s) => new Vector(v.X * s, v.Y * s, v.Z * s);
        public static Vector operator *(double s, Vector v) => v * s;
    }

    /// <summary>A 4x3 matrix: rows 0-2 the rotation, row 3 the translation; points are row vectors (p * M).</summary>
    public class Matrix
    {
        readonly double[,] m = new double[4, 3];
        public Matrix() { m[0, 0] = m[1, 1] = m[2, 2] = 1; }
        public double this[int row, int column] { get => m[row, column]; set => m[row, column] = value; }

        public Matrix GetTranspose()
        {
            var t = new Matrix();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    t[r, c] = m[c, r];
            for (int c = 0; c < 3; c++)
                t[3, c] = -(m[3, 0] * t[0, c] + m[3, 1] * t[1, c] + m[3, 2] * t[2, c]);
            return t;
        }

        /// <summary>Transforms a point: the rotation rows as columns of x, y, z, then the translation.</summary>
        public static Point operator *(Matrix a, Point p)
        {
            return new Point(
                p.X * a[0, 0] + p.Y * a[1, 0] + p.Z * a[2, 0] + a[3, 0],
                p.X * a[0, 1] + p.Y * a[1, 1] + p.Z * a[2, 1] + a[3, 1],
                p.X * a[0, 2] + p.Y * a[1, 2] + p.Z * a[2, 2] + a[3, 2]);
        }

        public Point Transform(Point p) => this * p;

        public static Matrix operator *(Matrix a, Matrix b)
        {
            var r = new Matrix();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + (i == 3 ? b[3, j] : 0);
            return r;
        }
    }

    public class AABB
    {
        public Point MinPoint { get; set; }
        public Point MaxPoint { get; set; }
        public AABB() { MinPoint = new Point(); MaxPoint = new Point(); }
        public AABB(Point min, Point max) { MinPoint = min; MaxPoint = max; }
    }

    public class Polygon
    {
        public ArrayList Points { get; set; } = new ArrayList();
    }

    public class PolyLine
    {
        public ArrayList Points { get; set; } = new ArrayList();
        public PolyLine(ArrayList points) { Points = points; }
    }
}
