using System;

namespace ralveto
{
    /// <summary>
    /// 4x4 transform for row vectors (v' = v * M): rows 1-3 hold the rotated and scaled axes, row 4 the
    /// translation (_41, _42, _43). A new matrix is the identity.
    /// </summary>
    public class Matrix4
    {
        public double _11, _12, _13, _14;
        public double _21, _22, _23, _24;
        public double _31, _32, _33, _34;
        public double _41, _42, _43, _44;

        public Matrix4()
        {
            _11 = _22 = _33 = _44 = 1;
        }

        public Matrix4(Matrix4 m)
        {
            set(m.toArray());
        }

        double[] toArray()
        {
            return new[] { _11, _12, _13, _14, _21, _22, _23, _24, _31, _32, _33, _34, _41, _42, _43, _44 };
        }

        void set(double[] a)
        {
            _11 = a[0]; _12 = a[1]; _13 = a[2]; _14 = a[3];
            _21 = a[4]; _22 = a[5]; _23 = a[6]; _24 = a[7];
            _31 = a[8]; _32 = a[9]; _33 = a[10]; _34 = a[11];
            _41 = a[12]; _42 = a[13]; _43 = a[14]; _44 = a[15];
        }

        public static Matrix4 operator *(Matrix4 a, Matrix4 b)
        {
            double[] x = a.toArray(), y = b.toArray(), r = new double[16];
            for (int i = 0; i < 4; ++i)
                for (int j = 0; j < 4; ++j)
                    for (int k = 0; k < 4; ++k)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            var m = new Matrix4();
            m.set(r);
            return m;
        }

        /// <summary>Scales the axes (rows 1-3) by x, y and z: the scale applies before the rest of the transform.</summary>
        public void Scale(double x, double y, double z)
        {
            _11 *= x; _12 *= x; _13 *= x;
            _21 *= y; _22 *= y; _23 *= y;
            _31 *= z; _32 *= z; _33 *= z;
        }

        /// <summary>Inverts the matrix in place (Gauss-Jordan with partial pivoting); a singular matrix is left as it is.</summary>
        public void inverse()
        {
            double[] a = toArray(), inv = new double[16];
            for (int i = 0; i < 4; ++i) inv[i * 4 + i] = 1;
            for (int c = 0; c < 4; ++c)
            {
                int p = c;
                for (int r = c + 1; r < 4; ++r)
                    if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-300) return;
                for (int k = 0; k < 4; ++k)
                {
                    double t = a[c * 4 + k]; a[c * 4 + k] = a[p * 4 + k]; a[p * 4 + k] = t;
                    t = inv[c * 4 + k]; inv[c * 4 + k] = inv[p * 4 + k]; inv[p * 4 + k] = t;
                }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; ++k) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; ++r)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    for (int k = 0; k < 4; ++k) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            set(inv);
        }
    }
}
