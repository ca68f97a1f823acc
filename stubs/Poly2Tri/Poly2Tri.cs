// Stand-in for the Poly2Tri triangulation library (no registry serves it): the members that
// the OBJ importer (src/ImportOBJ)'s Mesh and 007's Utils call. A simple polygon is triangulated by ear clipping (holes are
// first joined to the outline by a bridge edge; no Steiner points); triangles come out counter-clockwise,
// as Poly2Tri hands them.
using System;
using System.Collections.Generic;

namespace Poly2Tri
{
    public class TriangulationPoint
    {
        public double X, Y;

        public TriangulationPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class PolygonPoint : TriangulationPoint
    {
        public PolygonPoint(double x, double y) : base(x, y) { }
    }

    public class DelaunayTriangle
    {
        public readonly TriangulationPoint[] Points;

        public DelaunayTriangle(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c)
        {
            Points = new[] { a, b, c };
        }
    }

    public class Polygon
    {
        public readonly List<PolygonPoint> Points;
        public readonly List<DelaunayTriangle> Triangles = new List<DelaunayTriangle>();

        public readonly List<Polygon> Holes = new List<Polygon>();

        public Polygon(IList<PolygonPoint> points)
        {
            Points = new List<PolygonPoint>(points);
        }

        public void AddHole(Polygon poly)
        {
            Holes.Add(poly);
        }
    }

    public static class P2T
    {
        /// <summary>Fills polygon.Triangles; throws when the outline is not a simple polygon.</summary>
        public static void Triangulate(Polygon polygon)
        {
            polygon.Triangles.Clear();
            var ring = new List<PolygonPoint>(polygon.Points);
            if (ring.Count < 3)
                throw new ArgumentException("A polygon needs at least 3 points");
            if (SignedArea(ring) < 0)
                ring.Reverse();
            var holes = new List<List<PolygonPoint>>();
            foreach (var h in polygon.Holes)
            {
                var hole = new List<PolygonPoint>(h.Points);
                if (SignedArea(hole) > 0)
                    hole.Reverse();
                holes.Add(hole);
            }
            // Rightmost holes first, each joined at its rightmost point to the nearest outline point it sees.
            holes.Sort((a, b) => MaxX(b).CompareTo(MaxX(a)));
            foreach (var hole in holes)
                Bridge(ring, hole);
            while (ring.Count > 3)
            {
                int ear = FindEar(ring);
                if (ear < 0)
                    throw new InvalidOperationException("The polygon is not simple: no ear found");
                int n = ring.Count;
                polygon.Triangles.Add(new DelaunayTriangle(ring[(ear + n - 1) % n], ring[ear], ring[(ear + 1) % n]));
                ring.RemoveAt(ear);
            }
            polygon.Triangles.Add(new DelaunayTriangle(ring[0], ring[1], ring[2]));
        }

        static double MaxX(List<PolygonPoint> ring)
        {
            double m = double.MinValue;
            foreach (var p in ring) m = Math.Max(m, p.X);
            return m;
        }

        static bool Crosses(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c, TriangulationPoint d)
        {
            if (a == c || a == d || b == c || b == d)
                return false;
            return Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0;
        }

        /// <summary>Splices the hole into the ring through an edge from its rightmost point to a visible ring point (walked both ways).</summary>
        static void Bridge(List<PolygonPoint> ring, List<PolygonPoint> hole)
        {
            int hi = 0;
            for (int i = 1; i < hole.Count; i++)
                if (hole[i].X > hole[hi].X) hi = i;
            var h = hole[hi];
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                var r = ring[i];
                double d = (r.X - h.X) * (r.X - h.X) + (r.Y - h.Y) * (r.Y - h.Y);
                if (d >= bestD)
                    continue;
                bool seen = true;
                for (int j = 0; j < ring.Count && seen; j++)
                    seen = !Crosses(h, r, ring[j], ring[(j + 1) % ring.Count]);
                for (int j = 0; j < hole.Count && seen; j++)
                    seen = !Crosses(h, r, hole[j], hole[(j + 1) % hole.Count]);
                if (seen) { best = i; bestD = d; }
            }
            if (best < 0)
                throw new InvalidOperationException("A hole cannot be joined to the outline");
            var splice = new List<PolygonPoint>();
            for (int k = 0; k <= hole.Count; k++)
                splice.Add(hole[(hi + k) % hole.Count]);
            splice.Add(ring[best]);
            ring.InsertRange(best + 1, splice);
        }

        static double SignedArea(List<PolygonPoint> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        static double Cross(TriangulationPoint a, TriangulationPoint b, TriangulationPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>A convex corner whose triangle holds no other point of the ring.</summary>
        static int FindEar(List<PolygonPoint> ring)
        {
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                var a = ring[(i + n - 1) % n];
                var b = ring[i];
                var c = ring[(i + 1) % n];
                if (Cross(a, b, c) <= 0)
                    continue;
                bool empty = true;
                for (int j = 0; j < n && empty; j++)
                {
                    var p = ring[j];
                    if (p == a || p == b || p == c)
                        continue;
                    empty = !(Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0);
                }
                if (empty)
                    return i;
            }
            return -1;
        }
    }
}
