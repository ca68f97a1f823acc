namespace Evvirel
{
    /// <summary>
    /// The point transforms of the plug-in's 4x4 matrix library (vmx, not in the repo) on Core's
    /// ralveto.Matrix4: row vectors, v' = v * M with the translation in _41.._43.
    /// </summary>
    static class Matrix4Extensions
    {
        public static void Mul(this Matrix4 m, ref vimexp.Vector3d v)
        {
            double x = v.x, y = v.y, z = v.z;
            v = new vimexp.Vector3d(x * m._11 + y * m._21 + z * m._31 + m._41, x * m._12 + y * m._22 + z * m._32 + m._42, x * m._13 + y * m._23 + z * m._33 + m._43);
        }

        public static Vector3 Mul(this Matrix4 m, Vector3 v)
        {
            return new Vector3(v.X * m._11 + v.Y * m._21 + v.Z * m._31 + m._41, v.X * m._12 + v.Y * m._22 + v.Z * m._32 + m._42, v.X * m._13 + v.Y * m._23 + v.Z * m._33 + m._43);
        }
    }
}
