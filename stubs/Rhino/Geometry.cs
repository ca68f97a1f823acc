// Stand-in for RhinoCommon's geometry (Rhino.Geometry): points, vectors, transforms, meshes, boxes as
// breps, extrusions of closed polylines and lights. The math is real; a brep is meshed face by face
// (planar faces), an extrusion into its sides and caps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public void Transform(Transform t)
        {
            double w = t.M30 * X + t.M31 * Y + t.M32 * Z + t.M33;
            double x = t.M00 * X + t.M01 * Y + t.M02 * Z + t.M03;
            double y = t.M10 * X + t.M11 * Y + t.M12 * Z + t.M13;
            double z = t.M20 * X + t.M21 * Y + t.M22 * Z + t.M23;
            X = x / w; Y = y / w; Z = z / w;
        }
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool Unitize()
        {
            double l = Length;
            if (l == 0) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    }

    /// <summary>A 4x4 transform, rows then columns (M03, M13, M23 the translation).</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(Vector3d v)
        {
            var t = Identity;
            t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z;
            return t;
        }

        /// <summary>The rotation about center that turns the direction start into end (Rodrigues).</summary>
        public static Transform Rotation(Vector3d start, Vector3d end, Point3d center)
        {
            start.Unitize(); end.Unitize();
            var axis = Vector3d.CrossProduct(start, end);
            double sin = axis.Length, cos = start * end;
            if (sin < 1e-12)
            {
                if (cos > 0) return Identity;
                // Opposite directions: half a turn about any axis perpendicular to start.
                axis = Vector3d.CrossProduct(start, Math.Abs(start.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis);
                sin = 0; cos = -1;
            }
            axis.Unitize();
            double x = axis.X, y = axis.Y, z = axis.Z, c1 = 1 - cos;
            var r = new Transform
            {
                M00 = cos + x * x * c1, M01 = x * y * c1 - z * sin, M02 = x * z * c1 + y * sin,
                M10 = y * x * c1 + z * sin, M11 = cos + y * y * c1, M12 = y * z * c1 - x * sin,
                M20 = z * x * c1 - y * sin, M21 = z * y * c1 + x * sin, M22 = cos + z * z * c1,
                M33 = 1,
            };
            var c = center;
            var moved = c; moved.Transform(r);
            r.M03 = c.X - moved.X; r.M13 = c.Y - moved.Y; r.M23 = c.Z - moved.Z;
            return r;
        }

        public double this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
                }
                throw new IndexOutOfRangeException();
            }
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }
    }

    public abstract class GeometryBase
    {
    }

    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }

    public class MeshingParameters
    {
        public static MeshingParameters Coarse => new MeshingParameters();
        /// <summary>
        /// Both presets are empty objects in this stub, and no meshing code here reads them.
        /// </summary>
        public static MeshingParameters Default => new MeshingParameters();
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
    }

    public class MeshVertexList
    {
        internal readonly List<Point3f> points = new List<Point3f>();
        public int Count => points.Count;
        public int Add(double x, double y, double z) { points.Add(new Point3f((float)x, (float)y, (float)z)); return points.Count - 1; }
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
        public Point3f this[int index] => points[index];
        public Point3f[] ToPoint3fArray() => points.ToArray();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly List<MeshFace> faces = new List<MeshFace>();
        public int Count => faces.Count;
        public int AddFace(int a, int b, int c) { faces.Add(new MeshFace { A = a, B = b, C = c, D = c }); return faces.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { faces.Add(new MeshFace { A = a, B = b, C = c, D = d }); return faces.Count - 1; }
        public IEnumerator<MeshFace> GetEnumerator() => faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList
    {
        readonly List<Point2f> uvs = new List<Point2f>();
        public int Count => uvs.Count;
        public int Add(double u, double v) { uvs.Add(new Point2f((float)u, (float)v)); return uvs.Count - 1; }
        public Point2f this[int index] => uvs[index];
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();

        /// <summary>
        /// The accurate argument is ignored here, and a mesh with no vertices makes LINQ's Min
        /// throw InvalidOperationException, whereas Rhino gives an empty bounding box.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            return new BoundingBox(Vertices.points.Select(p => new Point3d(p.X, p.Y, p.Z)));
        }

        /// <summary>One mesh per face of the brep: its polygon as one quad or triangle, or as a fan.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            return brep.faces.Select(FromPolygon).ToArray();
        }

        internal static Mesh FromPolygon(Point3d[] polygon)
        {
            var m = new Mesh();
            foreach (var p in polygon)
                m.Vertices.Add(p);
            if (polygon.Length == 4)
                m.Faces.AddFace(0, 1, 2, 3);
            else
                for (int i = 1; i + 1 < polygon.Length; i++)
                    m.Faces.AddFace(0, i, i + 1);
            return m;
        }
    }

    /// <summary>A boundary representation of planar faces (each a polygon, counter-clockwise seen from outside).</summary>
    public class Brep : GeometryBase
    {
        internal readonly List<Point3d[]> faces = new List<Point3d[]>();

        public static Brep CreateFromBox(BoundingBox box)
        {
            var a = box.Min; var b = box.Max;
            Point3d P(double x, double y, double z) => new Point3d(x, y, z);
            var brep = new Brep();
            brep.faces.Add(new[] { P(a.X, a.Y, a.Z), P(a.X, b.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, a.Y, a.Z) });
            brep.faces.Add(new[] { P(a.X, a.Y, b.Z), P(b.X, a.Y, b.Z), P(b.X, b.Y, b.Z), P(a.X, b.Y, b.Z) });
            brep.faces.Add(new[] { P(a.X, a.Y, a.Z), P(b.X, a.Y, a.Z), P(b.X, a.Y, b.Z), P(a.X, a.Y, b.Z) });
            brep.faces.Add(new[] { P(b.X, a.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, b.Y, b.Z), P(b.X, a.Y, b.Z) });
            brep.faces.Add(new[] { P(b.X, b.Y, a.Z), P(a.X, b.Y, a.Z), P(a.X, b.Y, b.Z), P(b.X, b.Y, b.Z) });
            brep.faces.Add(new[] { P(a.X, b.Y, a.Z), P(a.X, a.Y, a.Z), P(a.X, a.Y, b.Z), P(a.X, b.Y, b.Z) });
            return brep;
        }
    }

    public abstract class Curve : GeometryBase
    {
    }

    public class PolylineCurve : Curve
    {
        internal readonly List<Point3d> points;
        public PolylineCurve(IEnumerable<Point3d> points) { this.points = points.ToList(); }
    }

    /// <summary>A closed planar polyline profile (in the XY plane) pushed up along Z.</summary>
    public class Extrusion : Surface
    {
        List<Point3d> profile;
        double height;
        bool cap;

        /// <summary>
        /// Any curve other than a PolylineCurve makes the cast throw InvalidCastException in this
        /// stub, whereas Rhino accepts other planar curves and returns null when it cannot extrude.
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            var pts = ((PolylineCurve)planarCurve).points.ToList();
            if (pts.Count > 1 && pts[0].X == pts[pts.Count - 1].X && pts[0].Y == pts[pts.Count - 1].Y && pts[0].Z == pts[pts.Count - 1].Z)
                pts.RemoveAt(pts.Count - 1);
            return new Extrusion { profile = pts, height = height, cap = cap };
        }

        /// <summary>The render mesh: a quad per side, the caps as fans.</summary>
        public Mesh GetMesh(MeshType meshType)
        {
            var m = new Mesh();
            int n = profile.Count;
            var up = new Vector3d(0, 0, height);
            foreach (var p in profile) m.Vertices.Add(p);
            foreach (var p in profile) m.Vertices.Add(p + up);
            for (int i = 0; i < n; i++)
                m.Faces.AddFace(i, (i + 1) % n, n + (i + 1) % n, n + i);
            if (cap)
                for (int i = 1; i + 1 < n; i++)
                {
                    m.Faces.AddFace(0, i + 1, i);
                    m.Faces.AddFace(n, n + i, n + i + 1);
                }
            return m;
        }
    }

    public abstract class Surface : GeometryBase
    {
    }

    public enum LightStyle { None = 0, WorldDirectional = 7, WorldPoint = 8, WorldSpot = 9, WorldRectangular = 11 }

    public class Light : GeometryBase
    {
        public string Name { get; set; }
        public LightStyle LightStyle { get; set; } = LightStyle.WorldPoint;
        public bool IsSpotLight => LightStyle == LightStyle.WorldSpot;
        public bool IsPointLight => LightStyle == LightStyle.WorldPoint;
        public bool IsRectangularLight => LightStyle == LightStyle.WorldRectangular;
        public bool IsDirectionalLight => LightStyle == LightStyle.WorldDirectional;
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; } = new Vector3d(0, 0, -1);
        public Color Diffuse { get; set; } = Color.White;
        public double Intensity { get; set; } = 1;
        public double SpotAngleRadians { get; set; } = Math.PI / 4;
        public double PowerWatts { get; set; }
        public double PowerCandela { get; set; }
        public double PowerLumens { get; set; }
    }
}
