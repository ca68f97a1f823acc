namespace vim
{
    /// <summary>A point of a sheet or a decal corner in single precision, as the Revit export reads it; a sheet link line takes it as a Vector2d.</summary>
    public struct Vector2
    {
        public float x;
        public float y;

        public static implicit operator Vector2d(Vector2 v) { return new Vector2d { x = v.x, y = v.y }; }
    }
}
