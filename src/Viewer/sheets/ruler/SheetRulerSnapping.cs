using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Snapping of the sheet ruler's ends to the drawing: the ends of the page's segments, their
/// intersections, or a point on a segment, within a few pixels. Only the segments in the visible
/// part are kept (Recalcualte). Points are in sheet units (width 1, y grows down by the height ratio).
/// </summary>
public class SheetRulerSnapping
{
    public const float SnapPixels = 10f;
    const int MaxSegments = 20000;

    readonly PDVFSheetViewBase view;
    readonly List<Edge> visible = new List<Edge>();
    float radius = 0.01f;

    public SheetRulerSnapping(PDVFSheetViewBase view)
    {
        this.view = view;
    }

    public int SegmentCount { get { return visible.Count; } }

    /// <summary>Keeps the segments inside visibleRect (sheet units); the snap radius follows the sheet's width on screen.</summary>
    public void Recalcualte(Rect visibleRect, float rectWidth)
    {
        visible.Clear();
        radius = rectWidth > 0 ? SnapPixels / rectWidth : 0.01f;
        if (view == null)
            return;
        var extents = view.GetExtents();
        var width = extents.x > 0 ? extents.x : 1f;
        var area = new Rect(visibleRect.x - radius, visibleRect.y - radius, visibleRect.width + 2 * radius, visibleRect.height + 2 * radius);
        var e = view.GetPageSegmentsEnumerator();
        if (e == null)
            return;
        while (e.MoveNext() && visible.Count < MaxSegments)
        {
            var edge = new Edge(e.Current.p0 / width, e.Current.p1 / width);
            var bounds = Rect.MinMaxRect(Mathf.Min(edge.p0.x, edge.p1.x), Mathf.Min(edge.p0.y, edge.p1.y), Mathf.Max(edge.p0.x, edge.p1.x), Mathf.Max(edge.p0.y, edge.p1.y));
            if (bounds.Overlaps(area))
                visible.Add(edge);
        }
    }

    /// <summary>The snap point near pos: an end of a segment first, then an intersection, then a point on a segment.</summary>
    public bool Snap(Vector2 pos, out Vector2 snapPos, out bool isIntersection)
    {
        snapPos = pos;
        isIntersection = false;
        float best = radius;
        bool found = false;
        foreach (var e in visible)
            foreach (var p in new[] { e.p0, e.p1 })
            {
                var d = (p - pos).magnitude;
                if (d <= best)
                {
                    best = d;
                    snapPos = p;
                    found = true;
                }
            }
        if (found)
            return true;

        var near = new List<Edge>();
        foreach (var e in visible)
            if (e.Distance(pos) <= radius)
                near.Add(e);
        for (int i = 0; i < near.Count; ++i)
            for (int j = i + 1; j < near.Count; ++j)
            {
                Vector2 x;
                if (Intersect(near[i], near[j], out x) && (x - pos).magnitude <= best)
                {
                    best = (x - pos).magnitude;
                    snapPos = x;
                    isIntersection = true;
                    found = true;
                }
            }
        if (found)
            return true;

        foreach (var e in near)
        {
            var n = e.Nearest(pos);
            var d = (n - pos).magnitude;
            if (d <= best)
            {
                best = d;
                snapPos = n;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Along dir from pos (a shift-drag keeps the direction): the nearest crossing with a segment within the radius.</summary>
    public bool ShiftSnap(Vector2 pos, Vector2 dir, out Vector2 snapPos)
    {
        snapPos = pos;
        if (dir.sqrMagnitude <= 0f)
            return false;
        dir.Normalize();
        var probe = new Edge(pos - dir * radius, pos + dir * radius);
        float best = radius;
        bool found = false;
        foreach (var e in visible)
        {
            Vector2 x;
            if (Intersect(probe, e, out x) && (x - pos).magnitude <= best)
            {
                best = (x - pos).magnitude;
                snapPos = x;
                found = true;
            }
        }
        return found;
    }

    public void StopAndClear()
    {
        visible.Clear();
    }

    static bool Intersect(Edge a, Edge b, out Vector2 x)
    {
        x = Vector2.zero;
        var r = a.p1 - a.p0;
        var s = b.p1 - b.p0;
        var denom = r.x * s.y - r.y * s.x;
        if (Mathf.Abs(denom) < 1e-9f)
            return false;
        var q = b.p0 - a.p0;
        var t = (q.x * s.y - q.y * s.x) / denom;
        var u = (q.x * r.y - q.y * r.x) / denom;
        if (t < 0 || t > 1 || u < 0 || u > 1)
            return false;
        x = a.p0 + r * t;
        return true;
    }
}
