/*
 * Builds the float identity matrix: diagonal entries 1, all others 0.
 */
namespace vimexp
{
    public partial class Matrix3x3
    {
        public static Matrix3x3 CreateIdentity()
        {
            return new Matrix3x3 { m00 = 1, m11 = 1, m22 = 1 };
        }
    }
}
