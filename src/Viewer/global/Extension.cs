using UnityEngine;

/// <summary>
/// The engine's forms of the scene definitions' values (vim vectors, colours and rotation matrices, with
/// the same axes), and the component-wise vector operations of the scene's bounding volume code.
/// </summary>
public static partial class Extension
{
    public static Vector3 toUnity2(this vim.Vector3 v) { return new Vector3(v.x, v.y, v.z); }
    public static Vector3 toUnity2(this vim.Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static Vector2 toUnity2(this vimexp.Vector2 v) { return new Vector2(v.x, v.y); }
    public static Color toUnity2(this vim.Color c) { return new Color(c.r, c.g, c.b, c.a); }

    /// <summary>The rotation of a 3x3 matrix whose columns are the rotated axes.</summary>
    public static Quaternion toUnity2(this vim.Matrix3x3 m)
    {
        return toMatrix(m).rotation;
    }

    /// <summary>The object-to-world matrix of an instance: scale, then rotation, then translation.</summary>
    public static Matrix4x4 toUnity2(vim.Matrix3x3 rotation, vim.Vector3 position, vim.Vector3 scale)
    {
        var m = toMatrix(rotation) * Matrix4x4.Scale(scale.toUnity2());
        m.m03 = position.x;
        m.m13 = position.y;
        m.m23 = position.z;
        return m;
    }

    public static Matrix4x4 toInverseUnity2(vim.Matrix3x3 rotation, vim.Vector3 position, vim.Vector3 scale)
    {
        return toUnity2(rotation, position, scale).inverse;
    }

    public static Vector3 max(Vector3 a, ref Vector3 b) { return Vector3.Max(a, b); }
    public static Vector3 min(Vector3 a, ref Vector3 b) { return Vector3.Min(a, b); }
    public static Vector3 mul(Vector3 a, ref Vector3 b) { return Vector3.Scale(a, b); }
    public static Vector3 div(Vector3 a, ref Vector3 b) { return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z); }

    static Matrix4x4 toMatrix(vim.Matrix3x3 r)
    {
        var m = Matrix4x4.identity;
        m.m00 = r.m00; m.m01 = r.m01; m.m02 = r.m02;
        m.m10 = r.m10; m.m11 = r.m11; m.m12 = r.m12;
        m.m20 = r.m20; m.m21 = r.m21; m.m22 = r.m22;
        return m;
    }
}
