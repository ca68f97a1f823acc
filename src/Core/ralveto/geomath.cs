/*
 * Small row-major matrix types for geometry: a 3x3 double matrix with inverse and vector
 * transform, and a 4x4 float matrix with product, tolerance equality and in-place inverse. Vectors
 * are treated as rows, so a point is multiplied on the left, and translation sits in the fourth
 * row of Matrix4f. Both inverses divide by the determinant without checking it, so a singular
 * matrix yields infinite or NaN entries instead of an exception.
 */
using System;

namespace ralveto
{
    using vim;

    public class Matrix3x3d
    {
        public double _11, _12, _13;
        public double _21, _22, _23;
        public double _31, _32, _33;

        /// <summary>
        /// Unset doubles default to zero, so setting the diagonal makes an identity matrix.
        /// </summary>
        public Matrix3x3d()
        {
            _11 = _22 = _33 = 1.0;
        }

        /// <summary>
        /// Returns a new matrix and leaves this one unchanged, built from the adjugate times 1/det
        /// with det expanded along the first row. For diag(2,4,5), det is 40 and res._11 is 4*5/40
        /// = 0.5.
        /// </summary>
        public Matrix3x3d Inverse()
        {
            Matrix3x3d res = new Matrix3x3d();
            double det = _11 * (_22 * _33 - _32 * _23) -
                         _12 * (_21 * _33 - _23 * _31) +
                         _13 * (_21 * _32 - _22 * _31);
            det = 1.0 / det;
            res._11 = (_22 * _33 - _32 * _23) * det; res._12 = (_13 * _32 - _12 * _33) * det; res._13 = (_12 * _23 - _13 * _22) * det;
            res._21 = (_23 * _31 - _21 * _33) * det; res._22 = (_11 * _33 - _13 * _31) * det; res._23 = (_21 * _13 - _11 * _23) * det;
            res._31 = (_21 * _32 - _31 * _22) * det; res._32 = (_31 * _12 - _11 * _32) * det; res._33 = (_11 * _22 - _21 * _12) * det;
            return res;
        }

        /// <summary>
        /// Multiplies v as a row vector by the matrix, so each output component uses a column, e.g.
        /// x = v dotted with (_11,_21,_31); the identity returns v unchanged.
        /// </summary>
        public Vector3d transformVector(Vector3d v)
        {
            return new Vector3d
            {
                x = (_11 * v.x) + (_21 * v.y) + (_31 * v.z),
                y = (_12 * v.x) + (_22 * v.y) + (_32 * v.z),
                z = (_13 * v.x) + (_23 * v.y) + (_33 * v.z),
            };
        }
    }

    // on top of row major matrices
    public class Matrix4f
    {
        public float _11, _12, _13, _14;
        public float _21, _22, _23, _24;
        public float _31, _32, _33, _34;
        public float _41, _42, _43, _44;

        /// <summary>
        /// rotate holds nine values laid out row by row; position fills the fourth row and scale
        /// goes into _44, while the fourth column is zeroed.
        /// </summary>
        public Matrix4f(float[] rotate, float[] position, float scale)
        {
            _11 = rotate[0]; _12 = rotate[1]; _13 = rotate[2]; _14 = 0;
            _21 = rotate[3]; _22 = rotate[4]; _23 = rotate[5]; _24 = 0;
            _31 = rotate[6]; _32 = rotate[7]; _33 = rotate[8]; _34 = 0;
            _41 = position[0]; _42 = position[1]; _43 = position[2]; _44 = scale;
        }

        public Matrix4f()
        {
            _11 = _22 = _33 = _44 = 1.0f;
            _12 = _13 = _14 = _21 = _23 = _24 = _31 = _32 = _34 = _41 = _42 = _43 = 0.0f;
        }

        public Matrix4f(Matrix4f b)
        {
            _11 = b._11; _12 = b._12; _13 = b._13; _14 = b._14;
            _21 = b._21; _22 = b._22; _23 = b._23; _24 = b._24;
            _31 = b._31; _32 = b._32; _33 = b._33; _34 = b._34;
            _41 = b._41; _42 = b._42; _43 = b._43; _44 = b._44;
        }

        /// <summary>
        /// Standard product where r_ij is row i of a dotted with column j of b; with translation a
        /// (_41 = 5) and identity b, r._41 is 5.
        /// </summary>
        public static Matrix4f operator *(Matrix4f a, Matrix4f b)
        {
            Matrix4f r = new Matrix4f();
            r._11 = a._11 * b._11 + a._12 * b._21 + a._13 * b._31 + a._14 * b._41;
            r._21 = a._21 * b._11 + a._22 * b._21 + a._23 * b._31 + a._24 * b._41;
            r._31 = a._31 * b._11 + a._32 * b._21 + a._33 * b._31 + a._34 * b._41;
            r._41 = a._41 * b._11 + a._42 * b._21 + a._43 * b._31 + a._44 * b._41;

            r._12 = a._11 * b._12 + a._12 * b._22 + a._13 * b._32 + a._14 * b._42;
            r._22 = a._21 * b._12 + a._22 * b._22 + a._23 * b._32 + a._24 * b._42;
            r._32 = a._31 * b._12 + a._32 * b._22 + a._33 * b._32 + a._34 * b._42;
            r._42 = a._41 * b._12 + a._42 * b._22 + a._43 * b._32 + a._44 * b._42;

            r._13 = a._11 * b._13 + a._12 * b._23 + a._13 * b._33 + a._14 * b._43;
            r._23 = a._21 * b._13 + a._22 * b._23 + a._23 * b._33 + a._24 * b._43;
            r._33 = a._31 * b._13 + a._32 * b._23 + a._33 * b._33 + a._34 * b._43;
            r._43 = a._41 * b._13 + a._42 * b._23 + a._43 * b._33 + a._44 * b._43;

            r._14 = a._11 * b._14 + a._12 * b._24 + a._13 * b._34 + a._14 * b._44;
            r._24 = a._21 * b._14 + a._22 * b._24 + a._23 * b._34 + a._24 * b._44;
            r._34 = a._31 * b._14 + a._32 * b._24 + a._33 * b._34 + a._34 * b._44;
            r._44 = a._41 * b._14 + a._42 * b._24 + a._43 * b._34 + a._44 * b._44;

            return r;
        }

        public static bool operator ==(Matrix4f a, Matrix4f b)
        {
            // Also covers both being null, before the null checks below.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // The casts to object stop these null tests from calling this operator recursively.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // up to 1 degree
            double a_r_thr = Math.PI / 180.0;
            // up to 1 cm
            double a_t_thr = 0.01;

            if (Math.Abs(a._11 - b._11) > a_r_thr) return false;
            if (Math.Abs(a._12 - b._12) > a_r_thr) return false;
            if (Math.Abs(a._13 - b._13) > a_r_thr) return false;

            if (Math.Abs(a._21 - b._21) > a_r_thr) return false;
            if (Math.Abs(a._22 - b._22) > a_r_thr) return false;
            if (Math.Abs(a._23 - b._23) > a_r_thr) return false;

            if (Math.Abs(a._31 - b._31) > a_r_thr) return false;
            if (Math.Abs(a._32 - b._32) > a_r_thr) return false;
            if (Math.Abs(a._33 - b._33) > a_r_thr) return false;

            if (Math.Abs(a._41 - b._41) > a_t_thr) return false;
            if (Math.Abs(a._42 - b._42) > a_t_thr) return false;
            if (Math.Abs(a._43 - b._43) > a_t_thr) return false;

            return true;
        }

        public static bool operator !=(Matrix4f a, Matrix4f b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Overwrites this matrix with its inverse, using cofactors built from 2x2 subdeterminants
        /// of the upper two and then the lower two rows.
        /// </summary>
        public void inverse()
        {
            // precomputed sub-matrix determinants
            float s0 = _13 * _24 - _23 * _14;
            float s1 = _13 * _34 - _33 * _14;
            float s2 = _13 * _44 - _43 * _14;
            float s3 = _23 * _34 - _33 * _24;
            float s4 = _23 * _44 - _43 * _24;
            float s5 = _33 * _44 - _43 * _34;

            float c5 = _22 * s1 - _32 * s0 - _12 * s3;
            float c4 = _12 * s4 - _22 * s2 + _42 * s0;
            float c3 = _32 * s2 - _42 * s1 - _12 * s5;
            float c2 = _22 * s5 - _32 * s4 + _42 * s3;

            // Determinant expanded along the first column from the cofactors above.
            float det = _41 * c5 + _31 * c4 + _21 * c3 + _11 * c2;

            float c1 = _11 * s3 - _21 * s1 + _31 * s0;
            float c0 = _21 * s2 - _41 * s0 - _11 * s4;
            float b1 = _11 * s5 - _31 * s2 + _41 * s1;
            float b0 = _31 * s4 - _41 * s3 - _21 * s5;

            // next 2x2 determinants computation
            s0 = _11 * _22 - _21 * _12;
            s1 = _11 * _32 - _31 * _12;
            s2 = _11 * _42 - _41 * _12;
            s3 = _21 * _32 - _31 * _22;
            s4 = _21 * _42 - _41 * _22;
            s5 = _31 * _42 - _41 * _32;

            float d5 = _13 * s3 - _23 * s1 + _33 * s0;
            float d4 = _23 * s2 - _43 * s0 - _13 * s4;
            float d3 = _13 * s5 - _33 * s2 + _43 * s1;
            float d2 = _33 * s4 - _43 * s3 - _23 * s5;

            float a5 = _24 * s1 - _34 * s0 - _14 * s3;
            float a4 = _14 * s4 - _24 * s2 + _44 * s0;
            float a3 = _34 * s2 - _44 * s1 - _14 * s5;
            float a2 = _24 * s5 - _34 * s4 + _44 * s3;

            // compute 1.0/det only once
            float invDeterminant = 1.0f / det;

            // compute inverse using adjoint and determinant
            _11 = c2 * invDeterminant;
            _12 = c3 * invDeterminant;
            _13 = c4 * invDeterminant;
            _14 = c5 * invDeterminant;

            _21 = b0 * invDeterminant;
            _22 = b1 * invDeterminant;
            _23 = c0 * invDeterminant;
            _24 = c1 * invDeterminant;

            _31 = a2 * invDeterminant;
            _32 = a3 * invDeterminant;
            _33 = a4 * invDeterminant;
            _34 = a5 * invDeterminant;

            _41 = d2 * invDeterminant;
            _42 = d3 * invDeterminant;
            _43 = d4 * invDeterminant;
            _44 = d5 * invDeterminant;
        }
    }
}
