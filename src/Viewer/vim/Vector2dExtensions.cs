using UnityEngine;

/// <summary>The engine's 2D vectors and the scene's double-precision ones (sheet outlines), component by component.</summary>
public static class Vector2dExtensions
{
    public static vim.Vector2d ToVimVector2d(this Vector2 v)
    {
        return new vim.Vector2d { x = v.x, y = v.y };
    }

    public static Vector2 ToVector2(this vim.Vector2d v)
    {
        return new Vector2((float)v.x, (float)v.y);
    }
}
