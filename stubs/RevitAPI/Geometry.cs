// Stand-in for the Revit host's geometry types (Autodesk.Revit.DB): points, vectors, transforms, boxes,
// curves, planes and the triangle meshes that the model's elements carry. The math is real (lengths in
// feet as the host keeps them); written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? new XYZ(0, 0, 0) : Divide(l); }
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public double AngleTo(XYZ o)
        {
            double d = DotProduct(o) / (GetLength() * o.GetLength());
            return Math.Acos(Math.Max(-1, Math.Min(1, d)));
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() => string.Format("({0}, {1}, {2})", X, Y, Z);
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double f) => new UV(a.U * f, a.V * f);
        public static UV operator /(UV a, double f) => new UV(a.U / f, a.V / f);
    }

    /// <summary>A rigid (or scaled) placement: origin and three basis vectors.</summary>
    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        Transform() { }

        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };

        /// <summary>Rotation by angle (radians, right hand) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ a = axis.Normalize();
            Func<XYZ, XYZ> rot = v => v * Math.Cos(angle) + a.CrossProduct(v) * Math.Sin(angle) + a * (a.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public double Scale => BasisX.GetLength();

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>This transform applied after the right one (this * right).</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ),
        };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform ScaleBasisAndOrigin(double scale) => new Transform
        {
            Origin = Origin * scale, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale,
        };

        public Transform Inverse
        {
            get
            {
                // inverse of the 3x3 basis matrix (columns BasisX, BasisY, BasisZ)
                double a = BasisX.X, b = BasisY.X, c = BasisZ.X;
                double d = BasisX.Y, e = BasisY.Y, f = BasisZ.Y;
                double g = BasisX.Z, h = BasisY.Z, i = BasisZ.Z;
                double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                var inv = new Transform
                {
                    BasisX = new XYZ((e * i - f * h) / det, -(d * i - f * g) / det, (d * h - e * g) / det),
                    BasisY = new XYZ(-(b * i - c * h) / det, (a * i - c * g) / det, -(a * h - b * g) / det),
                    BasisZ = new XYZ((b * f - c * e) / det, -(a * f - c * d) / det, (a * e - b * d) / det),
                };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public bool AlmostEqual(Transform o) => Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) && BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class BoundingBoxUV
    {
        public UV Min { get; set; }
        public UV Max { get; set; }
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
    }

    public class Outline
    {
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.Y >= MinimumPoint.Y - tolerance && p.Z >= MinimumPoint.Z - tolerance &&
            p.X <= MaximumPoint.X + tolerance && p.Y <= MaximumPoint.Y + tolerance && p.Z <= MaximumPoint.Z + tolerance;
    }

    public abstract class GeometryObject { }

    public class Curve : GeometryObject
    {
        protected XYZ end0, end1;
        public XYZ GetEndPoint(int index) => index == 0 ? end0 : end1;
        public double Length => end0.DistanceTo(end1);
    }

    public class Line : Curve
    {
        /// <summary>
        /// Any two points make a line here, even coincident ones. Revit's CreateBound throws when
        /// the line would be shorter than its short-curve tolerance.
        /// </summary>
        public static Line CreateBound(XYZ p0, XYZ p1) => new Line { end0 = p0, end1 = p1 };
        public XYZ Origin => end0;
        public XYZ Direction => (end1 - end0).Normalize();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve c) => curves.Add(c);
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => curves.GetEnumerator();
    }

    public class Plane : GeometryObject
    {
        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane { Normal = normal.Normalize(), Origin = origin };
    }

    public class MeshTriangle
    {
        readonly XYZ[] v;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { v = new[] { a, b, c }; }
        public XYZ get_Vertex(int i) => v[i];
    }

    /// <summary>A triangle mesh (a face's triangulation).</summary>
    public class Mesh : GeometryObject
    {
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        internal readonly List<int> indices = new List<int>();
        /// <summary>
        /// Each triangle appends its own three vertices, so Vertices holds three entries per
        /// triangle and none are shared. A Revit mesh indexes vertices that its triangles share.
        /// </summary>
        public void AddTriangle(XYZ a, XYZ b, XYZ c)
        {
            foreach (var p in new[] { a, b, c }) { indices.Add(Vertices.Count); Vertices.Add(p); }
        }
        public int NumTriangles => indices.Count / 3;
        public MeshTriangle get_Triangle(int i) => new MeshTriangle(Vertices[indices[3 * i]], Vertices[indices[3 * i + 1]], Vertices[indices[3 * i + 2]]);
    }

    public class Face : GeometryObject
    {
        public Mesh Mesh { get; set; } = new Mesh();
        public Mesh Triangulate() => Mesh;
    }

    public class Solid : GeometryObject
    {
        public List<Face> Faces { get; } = new List<Face>();
        public double Volume { get; set; }
    }

    public struct PolymeshFacet
    {
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
    }

    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

    /// <summary>The triangles of one face of an element as the export hands them over: points, facets, UVs, normals.</summary>
    public class PolymeshTopology
    {
        readonly List<XYZ> points;
        readonly List<PolymeshFacet> facets;
        readonly List<UV> uvs;
        readonly List<XYZ> normals;

        public PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets, IList<UV> uvs = null, IList<XYZ> normals = null)
        {
            this.points = new List<XYZ>(points);
            this.facets = new List<PolymeshFacet>(facets);
            this.uvs = uvs != null ? new List<UV>(uvs) : new List<UV>();
            this.normals = normals != null ? new List<XYZ>(normals) : new List<XYZ>();
        }

        public int NumberOfPoints => points.Count;
        public int NumberOfFacets => facets.Count;
        public int NumberOfUVs => uvs.Count;
        public int NumberOfNormals => normals.Count;
        /// <summary>
        /// This is always AtEachPoint in this stub, whatever normals were passed in. Revit reports
        /// how the face's normals are actually distributed, which can also be OnEachFacet or
        /// OnePerFace.
        /// </summary>
        public DistributionOfNormals DistributionOfNormals => DistributionOfNormals.AtEachPoint;
        public XYZ GetPoint(int i) => points[i];
        public IList<XYZ> GetPoints() => points;
        public PolymeshFacet GetFacet(int i) => facets[i];
        public IList<PolymeshFacet> GetFacets() => facets;
        public UV GetUV(int i) => uvs[i];
        public IList<UV> GetUVs() => uvs;
        public XYZ GetNormal(int i) => normals[i];
        public IList<XYZ> GetNormals() => normals;

        /// <summary>The same triangles placed by a transform (the export of an instance's symbol geometry).</summary>
        internal PolymeshTopology Transformed(Transform t) =>
            new PolymeshTopology(points.ConvertAll(t.OfPoint), facets, uvs, normals.ConvertAll(t.OfVector));
    }

    public class Color
    {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        /// <summary>
        /// Every color is valid in this stub. Revit reports false for a color that holds no valid
        /// value.
        /// </summary>
        public virtual bool IsValid => true;
    }
}
