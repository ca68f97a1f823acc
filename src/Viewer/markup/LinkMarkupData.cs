/*
 * Holds the geometry and look of one link mark and hands it to the shape base as points. A bubble
 * becomes the four corners of a square around its point, drawn as an ellipse; a section becomes
 * its edges laid end to end as polyline points. The constructor decides the kind, since only the
 * edge constructor sets edges. SetHighlight restyles the mark and flags it for redrawing, while
 * IsClicked and Nearest use the same split between bubble and section.
 */
using UnityEngine;

namespace markup
{
    /// <summary>
    /// The mark of a link to another sheet: a bubble at a point, or the lines of a section; drawn
    /// stronger while highlighted (hovered).
    /// </summary>
    public class LinkMarkupData : SingleShapeData
    {
        readonly Edge[] edges;
        readonly Vector2 point;
        readonly float size;
        readonly float widthPoints;
        bool highlighted;

        public LinkMarkupData(float size, Edge[] edges, float widthPoints)
        {
            this.size = size;
            // A null edge list becomes empty, which makes IsSection false, so the mark then acts
            // as a bubble at the origin returned by Center.
            this.edges = edges ?? new Edge[0];
            // A zero or negative width falls back to 1, so the divisions by widthPoints below
            // never divide by zero.
            this.widthPoints = widthPoints > 0 ? widthPoints : 1f;
            point = Center(this.edges);
            Style();
        }

        public LinkMarkupData(float size, Vector2 point, float widthPoints)
        {
            this.size = size;
            this.point = point;
            this.widthPoints = widthPoints > 0 ? widthPoints : 1f;
            Style();
        }

        public bool IsSection { get { return edges != null && edges.Length > 0; } }
        public bool Highlighted { get { return highlighted; } }
        public Vector2 Point { get { return point; } }
        public float Size { get { return size; } }

        void Style()
        {
            eStrokeColor = ColorTypeEnum.Blue;
            eFillColor = ColorTypeEnum.LightBlue;
            eOpacity = OpacityTypeEnum.Opacity30;
            // Thickness is one unit over the width: with widthPoints 4 the normal line is 0.25,
            // and the highlighted one set below is 0.75.
            strokeThickness = 1f / widthPoints;
        }

        public void SetHighlight(bool value)
        {
            // Setting the same value again changes nothing and does not force a redraw.
            if (highlighted == value)
                return;
            highlighted = value;
            strokeThickness = (value ? 3f : 1f) / widthPoints;
            eOpacity = value ? OpacityTypeEnum.Opacity60 : OpacityTypeEnum.Opacity30;
            renderShapeChanged = true;
        }

        protected override int MarkupType { get { return IsSection ? MarkupTypePolyline : MarkupTypeEllipse; } }

        protected override Vector2[] GetPoints()
        {
            if (IsSection)
            {
                // Edge i fills slots 2i and 2i+1, so two edges give four points: p0 and p1 of the
                // first edge, then p0 and p1 of the second.
                var pts = new Vector2[edges.Length * 2];
                for (int i = 0; i < edges.Length; ++i)
                {
                    pts[2 * i] = edges[i].p0;
                    pts[2 * i + 1] = edges[i].p1;
                }
                return pts;
            }
            // h is half the size, so a bubble of size 0.02 at (1,1) spans (0.99,0.99) to
            // (1.01,1.01).
            var h = size * 0.5f;
            return new[] { point + new Vector2(-h, -h), point + new Vector2(h, -h), point + new Vector2(h, h), point + new Vector2(-h, h) };
        }

        public override Rect GetBounds()
        {
            var pts = GetPoints();
            Vector2 min = pts[0], max = pts[0];
            foreach (var p in pts)
            {
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>On the bubble, or near one of the section's lines.</summary>
        public override bool IsClicked(Vector2 pos)
        {
            if (!IsSection)
                return (pos - point).magnitude <= size * 0.5f;
            // The pick band is a quarter of the size or three line widths, whichever is wider:
            // size 0.02 with widthPoints 100 gives max(0.005, 0.03) = 0.03.
            var tolerance = Mathf.Max(size * 0.25f, 3f / widthPoints);
            foreach (var e in edges)
                if (e.Distance(pos) <= tolerance)
                    return true;
            return false;
        }

        /// <summary>The point of the mark nearest to pos.</summary>
        public Vector2 Nearest(Vector2 pos)
        {
            if (!IsSection)
                return point;
            // edges[0] exists here because IsSection needs at least one edge; comparing squared
            // lengths avoids square roots.
            var best = edges[0].Nearest(pos);
            foreach (var e in edges)
            {
                var n = e.Nearest(pos);
                if ((n - pos).sqrMagnitude < (best - pos).sqrMagnitude)
                    best = n;
            }
            return best;
        }

        static Vector2 Center(Edge[] edges)
        {
            // An empty edge list has no centre; the origin is used.
            if (edges.Length == 0)
                return Vector2.zero;
            var sum = Vector2.zero;
            foreach (var e in edges)
                sum += e.Center;
            return sum / edges.Length;
        }
    }
}
