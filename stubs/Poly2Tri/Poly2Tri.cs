// Stand-in for the Poly2Tri triangulation library (no registry serves it): the members that
// 004_MellaLor's Mesh calls. A simple polygon is triangulated by ear clipping (no holes, no Steiner
// points); triangles come out counter-clockwise, as Poly2Tri hands them.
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

        public Polygon(IList<PolygonPoint> points)
        {
            Points = new List<PolygonPoint>(points);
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
