using UnityEngine;

public static partial class Extension
{
    /// <summary>A point of a sheet link's line (viewport UV).</summary>
    public static Vector2 toUnity2(this vim.Vector2d v) { return new Vector2((float)v.x, (float)v.y); }
}
