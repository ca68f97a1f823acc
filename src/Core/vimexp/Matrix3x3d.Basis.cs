using System;

namespace vimexp
{
    /// <summary>
    /// Row-vector use of the 3x3 matrix, as the Navisworks exporter (008) turns model coordinates
    /// into the scene's: a vector v maps to v * M, so the rows are the images of the axes and
    /// SetBasisX/Y/Z set the columns (the scene's axes in model coordinates). The 4x4 ralveto.Matrix4
    /// uses the same convention, so the two convert entry by entry.
    /// </summary>
    public partial class Matrix3x3d
    {
        public void SetBasisX(double x, double y, double z) { m00 = x; m10 = y; m20 = z; }
        public void SetBasisY(double x, double y, double z) { m01 = x; m11 = y; m21 = z; }
        public void SetBasisZ(double x, double y, double z) { m02 = x; m12 = y; m22 = z; }

        /// <summary>v * M.</summary>
        public Vector3d transformVector(double x, double y, double z)
        {
            return new Vector3d(x * m00 + y * m10 + z * m20, x * m01 + y * m11 + z * m21, x * m02 + y * m12 + z * m22);
        }

        /// <summary>v * M⁻¹ for an orthonormal M (its transpose).</summary>
        public Vector3d transformVectorInv(double x, double y, double z)
        {
            return new Vector3d(x * m00 + y * m01 + z * m02, x * m10 + y * m11 + z * m12, x * m20 + y * m21 + z * m22);
        }

        /// <summary>The inverse of an orthonormal matrix: its transpose.</summary>
        public Matrix3x3d InverseOrthonormaized()
        {
            return new Matrix3x3d { m00 = m00, m01 = m10, m02 = m20, m10 = m01, m11 = m11, m12 = m21, m20 = m02, m21 = m12, m22 = m22 };
        }

        public static explicit operator ralveto.Matrix4(Matrix3x3d m)
        {
            return new ralveto.Matrix4 { _11 = m.m00, _12 = m.m01, _13 = m.m02, _21 = m.m10, _22 = m.m11, _23 = m.m12, _31 = m.m20, _32 = m.m21, _33 = m.m22 };
        }

        /// <summary>The rotation and scale part of a 4x4 matrix (its translation is dropped).</summary>
        public static explicit operator Matrix3x3d(ralveto.Matrix4 m)
        {
            return new Matrix3x3d { m00 = m._11, m01 = m._12, m02 = m._13, m10 = m._21, m11 = m._22, m12 = m._23, m20 = m._31, m21 = m._32, m22 = m._33 };
        }

        /// <summary>a then b (row vectors); a null operand is the identity.</summary>
        public static ralveto.Matrix4 operator *(ralveto.Matrix4 a, Matrix3x3d b)
        {
            if (b == null) return a;
            return a == null ? (ralveto.Matrix4)b : a * (ralveto.Matrix4)b;
        }
    }

    public partial struct Vector3d
    {
        public Vector3d(Vector3d v) : this(v.x, v.y, v.z) { }
        public Vector3d Cross(Vector3d b) { return new Vector3d(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x); }
        public double Dot(Vector3d b) { return x * b.x + y * b.y + z * b.z; }
    }
}
