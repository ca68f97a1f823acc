// Part of the stand-in for the IFC importer (src/ImportIFC)'s native IFC engine: the triangles of a product's body, placed by
// its local placement chain. Items: IfcFacetedBrep (faces as fans of their outer loop), IfcTriangulatedFaceSet,
// IfcExtrudedAreaSolid of a rectangle or polyline profile, IfcMappedItem (its map's items, moved by the
// mapping). Booleans, curves and other solids give no triangles. Vertices are x, y, z, nx, ny, nz.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IfcEngine
{
    public static partial class x86_64
    {
        /// <summary>Tessellates the instance; counts of its vertices and indices (0 when it has no body), kept for finalizeModelling.</summary>
        public static long initializeModellingInstance(long model, ref long noVertices, ref long noIndices, double scale, long instance)
        {
            var open = models[model];
            var inst = Instance(instance);
            var verts = new List<float>();
            if (inst != null)
            {
                var m = open.Model;
                var place = Placement(m, m.Ref(inst, "ObjectPlacement"));
                var shape = m.Ref(inst, "Representation");
                foreach (var rep in m.List(shape, "Representations").Select(m.Get))
                    foreach (var item in m.List(rep, "Items").Select(m.Get))
                        Item(m, item, place, verts);
            }
            open.Vertices = verts.ToArray();
            open.Indices = Enumerable.Range(0, verts.Count / 6).ToArray();
            noVertices = verts.Count / 6;
            noIndices = open.Indices.Length;
            return instance;
        }

        /// <summary>Copies the last tessellation into the caller's arrays.</summary>
        public static long finalizeModelling(long model, float[] vertices, int[] indices, long fvf)
        {
            var open = models[model];
            // The fvf argument is never read here, so vertices are always copied as six floats
            // each (position, then normal), whereas the native engine lays them out according to
            // the format it is given.
            if (vertices != null) Array.Copy(open.Vertices, vertices, Math.Min(vertices.Length, open.Vertices.Length));
            if (indices != null) Array.Copy(open.Indices, indices, Math.Min(indices.Length, open.Indices.Length));
            return 0;
        }

        // 4x4 transforms as 3 columns of axes and an origin: double[12] = X, Y, Z, O.
        static double[] Identity() => new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };

        static double[] Mul(double[] a, double[] b)
        {
            var r = new double[12];
            for (int c = 0; c < 4; c++)
                for (int i = 0; i < 3; i++)
                    r[c * 3 + i] = a[i] * b[c * 3] + a[3 + i] * b[c * 3 + 1] + a[6 + i] * b[c * 3 + 2] + (c == 3 ? a[9 + i] : 0);
            return r;
        }

        static double[] Point(double[] m, double x, double y, double z) =>
            new[] { m[0] * x + m[3] * y + m[6] * z + m[9], m[1] * x + m[4] * y + m[7] * z + m[10], m[2] * x + m[5] * y + m[8] * z + m[11] };

        static double[] Coords(StepModel m, StepInstance point, string attr = "Coordinates")
        {
            var c = m.List(point, attr).Select(v => Convert.ToDouble(v is StepTyped ? ((StepTyped)v).Value : v)).ToList();
            while (c.Count < 3) c.Add(0);
            return c.ToArray();
        }

        static double[] Normalised(double[] v)
        {
            double l = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return l == 0 ? v : new[] { v[0] / l, v[1] / l, v[2] / l };
        }

        static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        /// <summary>An IfcAxis2Placement3D/2D or an IfcLocalPlacement (with the placements it is relative to).</summary>
        static double[] Placement(StepModel m, StepInstance p)
        {
            if (p == null) return Identity();
            if (p.Type == "IFCLOCALPLACEMENT")
                return Mul(Placement(m, m.Ref(p, "PlacementRelTo")), Placement(m, m.Ref(p, "RelativePlacement")));
            var o = Coords(m, m.Ref(p, "Location"));
            var zDir = m.Ref(p, "Axis");
            var z = zDir == null ? new double[] { 0, 0, 1 } : Normalised(Coords(m, zDir, "DirectionRatios"));
            var xDir = m.Ref(p, "RefDirection");
            var x = xDir == null ? new double[] { 1, 0, 0 } : Coords(m, xDir, "DirectionRatios");
            var y = Normalised(Cross(z, x));
            x = Cross(y, z);
            return new[] { x[0], x[1], x[2], y[0], y[1], y[2], z[0], z[1], z[2], o[0], o[1], o[2] };
        }

        static void Item(StepModel m, StepInstance item, double[] place, List<float> verts)
        {
            if (item == null) return;
            switch (item.Type)
            {
                case "IFCMAPPEDITEM":
                    var map = m.Ref(item, "MappingSource");
                    var t = m.Ref(item, "MappingTarget");
                    var target = t == null ? Identity() : Operator(m, t);
                    var inner = Mul(Mul(place, target), Placement(m, m.Ref(map, "MappingOrigin")));
                    foreach (var sub in m.List(m.Ref(map, "MappedRepresentation"), "Items").Select(m.Get))
                        Item(m, sub, inner, verts);
                    break;
                case "IFCFACETEDBREP":
                    foreach (var face in m.List(m.Ref(item, "Outer"), "CfsFaces").Select(m.Get))
                    {
                        var bound = m.List(face, "Bounds").Select(m.Get).FirstOrDefault();
                        var pts = m.List(m.Ref(bound, "Bound"), "Polygon").Select(v => Coords(m, m.Get(v))).ToList();
                        if (bound != null && false.Equals(m.Attribute(bound, "Orientation"))) pts.Reverse();
                        Fan(pts, place, verts);
                    }
                    break;
                case "IFCTRIANGULATEDFACESET":
                    var coords = m.List(m.Ref(item, "Coordinates"), "CoordList").Select(c => ((List<object>)c).Select(Convert.ToDouble).ToArray()).ToList();
                    foreach (List<object> tri in m.List(item, "CoordIndex"))
                        Fan(tri.Select(i => coords[Convert.ToInt32(i is StepTyped ? ((StepTyped)i).Value : i) - 1]).ToList(), place, verts);
                    break;
                case "IFCEXTRUDEDAREASOLID":
                    var profile = Profile(m, m.Ref(item, "SweptArea"));
                    if (profile.Count < 3) break;
                    var solid = Mul(place, Placement(m, m.Ref(item, "Position")));
                    var dir = Coords(m, m.Ref(item, "ExtrudedDirection"), "DirectionRatios");
                    double depth = m.Real(item, "Depth", 0);
                    var top = profile.Select(p => new[] { p[0] + dir[0] * depth, p[1] + dir[1] * depth, p[2] + dir[2] * depth }).ToList();
                    var bottom = new List<double[]>(profile);
                    bottom.Reverse();
                    Fan(bottom, solid, verts);
                    Fan(top, solid, verts);
                    for (int i = 0; i < profile.Count; i++)
                    {
                        int j = (i + 1) % profile.Count;
                        Fan(new List<double[]> { profile[i], profile[j], top[j], top[i] }, solid, verts);
                    }
                    break;
            }
        }

        /// <summary>IfcCartesianTransformationOperator3D(nonUniform): axes scaled by Scale (Scale2, Scale3), then the origin.</summary>
        static double[] Operator(StepModel m, StepInstance t)
        {
            double s1 = m.Real(t, "Scale", 1), s2 = m.Real(t, "Scale2", s1), s3 = m.Real(t, "Scale3", s1);
            var a1 = m.Ref(t, "Axis1") == null ? new double[] { 1, 0, 0 } : Normalised(Coords(m, m.Ref(t, "Axis1"), "DirectionRatios"));
            var a2 = m.Ref(t, "Axis2") == null ? new double[] { 0, 1, 0 } : Normalised(Coords(m, m.Ref(t, "Axis2"), "DirectionRatios"));
            var a3 = m.Ref(t, "Axis3") == null ? Cross(a1, a2) : Normalised(Coords(m, m.Ref(t, "Axis3"), "DirectionRatios"));
            var o = Coords(m, m.Ref(t, "LocalOrigin"));
            return new[] { a1[0] * s1, a1[1] * s1, a1[2] * s1, a2[0] * s2, a2[1] * s2, a2[2] * s2, a3[0] * s3, a3[1] * s3, a3[2] * s3, o[0], o[1], o[2] };
        }

        /// <summary>A profile's outline in its plane (z = 0), counter-clockwise: a rectangle about its position, or a closed polyline.</summary>
        static List<double[]> Profile(StepModel m, StepInstance profile)
        {
            var pts = new List<double[]>();
            if (profile == null) return pts;
            if (profile.Type == "IFCRECTANGLEPROFILEDEF")
            {
                double x = m.Real(profile, "XDim", 0) / 2, y = m.Real(profile, "YDim", 0) / 2;
                var pos = Placement(m, m.Ref(profile, "Position"));
                foreach (var c in new[] { new[] { -x, -y }, new[] { x, -y }, new[] { x, y }, new[] { -x, y } })
                    pts.Add(Point(pos, c[0], c[1], 0));
            }
            else if (profile.Type == "IFCARBITRARYCLOSEDPROFILEDEF")
            {
                pts = m.List(m.Ref(profile, "OuterCurve"), "Points").Select(v => Coords(m, m.Get(v))).ToList();
                if (pts.Count > 1 && pts[0].SequenceEqual(pts[pts.Count - 1])) pts.RemoveAt(pts.Count - 1);
            }
            return pts;
        }

        /// <summary>A planar polygon as a fan of triangles from its first corner, each corner with the face normal.</summary>
        static void Fan(List<double[]> poly, double[] place, List<float> verts)
        {
            var p = poly.Select(c => Point(place, c[0], c[1], c[2])).ToList();
            for (int i = 1; i + 1 < p.Count; i++)
            {
                var n = Normalised(Cross(new[] { p[i][0] - p[0][0], p[i][1] - p[0][1], p[i][2] - p[0][2] }, new[] { p[i + 1][0] - p[0][0], p[i + 1][1] - p[0][1], p[i + 1][2] - p[0][2] }));
                foreach (var v in new[] { p[0], p[i], p[i + 1] })
                    verts.AddRange(new[] { (float)v[0], (float)v[1], (float)v[2], (float)n[0], (float)n[1], (float)n[2] });
            }
        }
    }
}
