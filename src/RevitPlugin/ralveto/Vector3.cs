namespace ralveto
{
    /// <summary>A point in single precision, as the plans exporter's ConvertV3 gives it.</summary>
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }
}
