namespace vim
{
    /// <summary>
    /// Float 4-vector: a section plane as normal (x, y, z) and offset w. Written into by 008/024's
    /// clip planes and read from 012's ArchMarker JSON.
    /// </summary>
    public class Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }
}
