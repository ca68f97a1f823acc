using UnityEngine;

/// <summary>A straight segment of a drawing, in the sheet's coordinates.</summary>
public struct Edge
{
    public Vector2 p0;
    public Vector2 p1;

    public Edge(Vector2 p0, Vector2 p1)
    {
        this.p0 = p0;
        this.p1 = p1;
    }

    public Vector2 Center { get { return (p0 + p1) * 0.5f; } }
    public float Length { get { return (p1 - p0).magnitude; } }

    /// <summary>The point of the segment nearest to p.</summary>
    public Vector2 Nearest(Vector2 p)
    {
        var d = p1 - p0;
        var len2 = d.sqrMagnitude;
        if (len2 <= 0f)
            return p0;
        var t = Mathf.Clamp01(Vector2.Dot(p - p0, d) / len2);
        return p0 + d * t;
    }

    public float Distance(Vector2 p)
    {
        return (Nearest(p) - p).magnitude;
    }
}
