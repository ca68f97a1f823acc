/*
 * Adds value helpers to the vimexp message types: construction, sums, differences, tolerance
 * comparison and vim.Vector3d conversion for Vector3d, a ONE constant and comparison for Vector3,
 * and identity, copy, comparison and product for Matrix3x3d. The matrix methods flatten their
 * entries row-major through rows(), so AlmostEqual and the product read the entries in the same
 * order. The product treats a null operand as the identity.
 */
using System;

namespace vimexp
{
    public partial struct Vector3d
    {
        public static readonly Vector3d ZERO = new Vector3d();

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public void set(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double LenghtSquared { get { return x * x + y * y + z * z; } }

        public bool AlmostEqual(Vector3d other, double eps)
        {
            return Math.Abs(x - other.x) <= eps && Math.Abs(y - other.y) <= eps && Math.Abs(z - other.z) <= eps;
        }

        public static implicit operator vim.Vector3d(Vector3d v) { return new vim.Vector3d(v.x, v.y, v.z); }
        /// <summary>
        /// A null vim.Vector3d converts to ZERO rather than throwing, so an absent vector reads as
        /// the origin.
        /// </summary>
        public static implicit operator Vector3d(vim.Vector3d v) { return v == null ? ZERO : new Vector3d(v.x, v.y, v.z); }

        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }

        public override string ToString()
        {
            // Invariant culture keeps '.' as the decimal point whatever the locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
        }
    }

    public partial struct Vector3
    {
        public static readonly Vector3 ONE = new Vector3 { x = 1, y = 1, z = 1 };

        public bool AlmostEqual(Vector3 other, float eps = 1e-6f)
        {
            return Math.Abs(x - other.x) <= eps && Math.Abs(y - other.y) <= eps && Math.Abs(z - other.z) <= eps;
        }
    }

    /// <summary>Rotation in double precision; callers treat a null matrix as the identity.</summary>
    public partial class Matrix3x3d
    {
        public static Matrix3x3d CreateIdentity()
        {
            return new Matrix3x3d { m00 = 1, m11 = 1, m22 = 1 };
        }

        public bool IsIdentity
        {
            // Builds a fresh identity on each call and allows 1e-9 of difference per entry.
            get { return AlmostEqual(CreateIdentity(), 1e-9); }
        }

        public Matrix3x3d Copy()
        {
            return (Matrix3x3d)MemberwiseClone();
        }

        /// <summary>
        /// Row-major: entry (i, j) sits at index i * 3 + j.
        /// </summary>
        double[] rows() { return new[] { m00, m01, m02, m10, m11, m12, m20, m21, m22 }; }

        public bool AlmostEqual(Matrix3x3d other, double eps)
        {
            if (other == null) return false;
            double[] a = rows(), b = other.rows();
            for (int i = 0; i < 9; ++i)
                if (Math.Abs(a[i] - b[i]) > eps) return false;
            return true;
        }

        /// <summary>Product a * b; a null operand is the identity.</summary>
        public static Matrix3x3d operator *(Matrix3x3d a, Matrix3x3d b)
        {
            // Null times null stays null; otherwise the other operand is copied, so the result
            // never aliases an input.
            if (a == null) return b == null ? null : b.Copy();
            if (b == null) return a.Copy();
            double[] x = a.rows(), y = b.rows(), r = new double[9];
            for (int i = 0; i < 3; ++i)
                for (int j = 0; j < 3; ++j)
                    for (int k = 0; k < 3; ++k)
                        r[i * 3 + j] += x[i * 3 + k] * y[k * 3 + j];
            return new Matrix3x3d { m00 = r[0], m01 = r[1], m02 = r[2], m10 = r[3], m11 = r[4], m12 = r[5], m20 = r[6], m21 = r[7], m22 = r[8] };
        }
    }
}
