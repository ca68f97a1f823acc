namespace Evvirel
{
    /// <summary>The result code the bridge puts in its SMarkerApi answers (0: done).</summary>
    enum SResults
    {
        SUCCESS = 0,
    }

    /// <summary>The object types the bridge gives the objects it makes itself (the add-on's meshes come with theirs).</summary>
    enum SurfaceType
    {
        Light = vimexp.ObjectDesc.ObjectType.Light,
        Room = vimexp.ObjectDesc.ObjectType.Room,
    }

    static class Vector3dDot
    {
        /// <summary>Utilites' section planes compare normals as a.Dot(b).</summary>
        public static double Dot(this vim.Vector3d a, vim.Vector3d b)
        {
            return vim.Vector3d.Dot(a, b);
        }
    }
}
