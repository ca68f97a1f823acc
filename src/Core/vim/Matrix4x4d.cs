namespace vim
{
    /// <summary>A 4x4 matrix of doubles, row by row (m01 is row 0, column 1); new ones are the identity.</summary>
    public class Matrix4x4d
    {
        public double m00 = 1, m01, m02, m03;
        public double m10, m11 = 1, m12, m13;
        public double m20, m21, m22 = 1, m23;
        public double m30, m31, m32, m33 = 1;
    }
}
