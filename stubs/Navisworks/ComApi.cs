// Stand-in for the Navisworks COM API (Autodesk.Navisworks.Api.Interop.ComApi) and its bridge to the .NET
// API (Autodesk.Navisworks.Api.ComApi.ComApiBridge): paths to items, fragments that generate their
// triangles into a listener, the state's current and saved views (with clipping planes), scene lights,
// pictures of the view. Interfaces as the interop declares them; the classes behind them are this
// stand-in's, made from the .NET document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    [Flags]
    public enum nwEVertexProperty { eNORMAL = 1, eCOLOR = 2, eTEX_COORD = 4 }
    public enum nwEProjection { eProjection_ORTHOGRAPHIC = 0, eProjection_PERSPECTIVE = 1 }
    public enum nwETestResultStatus { eTestResultStatus_NEW = 0, eTestResultStatus_ACTIVE = 1, eTestResultStatus_REVIEWED = 2, eTestResultStatus_APPROVED = 3, eTestResultStatus_RESOLVED = 4 }
    public enum nwEObjectType { eObjectType_nwLPlane3f, eObjectType_nwLUnitVec3f }

    public interface InwSimpleVertex
    {
        object coord { get; }
        object normal { get; }
        object color { get; }
        object tex_coord { get; }
    }

    public interface InwSimplePrimitivesCB
    {
        void Line(InwSimpleVertex v1, InwSimpleVertex v2);
        void Point(InwSimpleVertex v1);
        void SnapPoint(InwSimpleVertex v1);
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
    }

    public class InwLPos3f { public double data1, data2, data3; public InwLPos3f(double x, double y, double z) { data1 = x; data2 = y; data3 = z; } }
    public class InwLUnitVec3f { public double data1, data2, data3; public InwLUnitVec3f() { } public InwLUnitVec3f(double x, double y, double z) { data1 = x; data2 = y; data3 = z; } public void SetValue(double x, double y, double z) { data1 = x; data2 = y; data3 = z; } }
    public class InwLVec3f { public double data1, data2, data3; public InwLVec3f(double x, double y, double z) { data1 = x; data2 = y; data3 = z; } }

    /// <summary>A 4x4 matrix for row vectors, flat row-major (translation in 12..14).</summary>
    public class InwLTransform3f
    {
        public Array Matrix { get; }
        public InwLTransform3f(double[] m) { Matrix = m; }
    }

    public class InwLRotation3f
    {
        readonly Rotation3D r;
        internal InwLRotation3f(Rotation3D r) { this.r = r; }
        public double angle => r.ToAxisAndAngle().Angle;
        public InwLUnitVec3f GetAxis() { var a = r.ToAxisAndAngle().Axis; return new InwLUnitVec3f(a.X, a.Y, a.Z); }
    }

    public class InwNvCamera
    {
        readonly Viewpoint v;
        internal InwNvCamera(Viewpoint v) { this.v = v; }
        public InwLPos3f Position => new InwLPos3f(v.Position.X, v.Position.Y, v.Position.Z);
        public InwLRotation3f Rotation => new InwLRotation3f(v.Rotation);
        public nwEProjection Projection => v.Projection == ViewpointProjection.Orthographic ? nwEProjection.eProjection_ORTHOGRAPHIC : nwEProjection.eProjection_PERSPECTIVE;
        public double HeightField => v.HeightField;
    }

    public class InwNvViewPoint
    {
        internal readonly Viewpoint v;
        internal InwNvViewPoint(Viewpoint v) { this.v = v; }
        public InwNvCamera Camera => new InwNvCamera(v);
    }

    /// <summary>A plane n·p = distance (n a unit normal).</summary>
    public class InwLPlane3f
    {
        InwLUnitVec3f n = new InwLUnitVec3f(0, 0, 1);
        double d;
        public InwLUnitVec3f GetNormal() => n;
        public double distance() => d;
        public void SetValue(InwLUnitVec3f normal, double distance) { n = normal; d = distance; }
    }

    public enum nwEClipPlaneState { eClipPlaneState_DISABLED, eClipPlaneState_ENABLED }

    public class InwOaClipPlane
    {
        public InwLPlane3f Plane { get; set; } = new InwLPlane3f();
        public double BaseDistance { get; set; }
        public bool Enabled { get; set; }
    }

    public class InwClippingPlaneColl2 : IEnumerable
    {
        readonly List<InwOaClipPlane> planes = new List<InwOaClipPlane>();
        public int Count => planes.Count;
        public bool Enabled { get; set; }
        public void CreatePlane(int index) { planes.Insert(Math.Min(index - 1, planes.Count), new InwOaClipPlane()); }
        public InwOaClipPlane this[int i] => planes[i - 1];
        public IEnumerator GetEnumerator() => planes.GetEnumerator();
    }

    /// <summary>A view's camera and sections (the COM side of a .NET Viewpoint).</summary>
    public class InwOpAnonView
    {
        readonly Func<Viewpoint> view;
        readonly InwClippingPlaneColl2 clipping = new InwClippingPlaneColl2();
        internal Viewpoint v => view();
        public InwOpAnonView(Viewpoint v, IEnumerable<double[]> planes = null) : this(() => v, planes) { }
        internal InwOpAnonView(Func<Viewpoint> view, IEnumerable<double[]> planes)
        {
            this.view = view;
            if (planes != null)
                foreach (var p in planes)
                {
                    clipping.CreatePlane(clipping.Count + 1);
                    var c = clipping[clipping.Count];
                    c.Plane.SetValue(new InwLUnitVec3f(p[0], p[1], p[2]), p[3]);
                    c.Enabled = true;
                }
            clipping.Enabled = clipping.Count > 0;
        }
        internal IEnumerable<double[]> EnabledPlanes => clipping.Cast<InwOaClipPlane>().Where(p => p.Enabled)
            .Select(p => new[] { p.Plane.GetNormal().data1, p.Plane.GetNormal().data2, p.Plane.GetNormal().data3, p.BaseDistance + p.Plane.distance() }).ToList();
        public InwNvViewPoint ViewPoint => new InwNvViewPoint(v);
        public object ClippingPlanes() => clipping;
    }

    public interface InwOpSavedView
    {
        string name { get; }
    }

    public class InwOpView : InwOpSavedView
    {
        public string name { get; }
        public InwOpAnonView anonview { get; }
        public InwOpView(string name, InwOpAnonView anonview) { this.name = name; this.anonview = anonview; }
    }

    public class InwOpFolderView : InwOpSavedView
    {
        readonly List<InwOpSavedView> views;
        public string name { get; }
        public InwOpFolderView(string name, List<InwOpSavedView> views) { this.name = name; this.views = views; }
        public IEnumerable<InwOpSavedView> SavedViews() => views;
    }

    public class InwOpComment3
    {
        public string User { get; set; }
        public string Body { get; set; }
        public object Date { get; set; }
        public nwETestResultStatus status { get; set; }
    }

    // ---- lights

    public class InwLColor { public double data1, data2, data3; public InwLColor(double r, double g, double b) { data1 = r; data2 = g; data3 = b; } }

    public class InwOaCommonLight
    {
        public string ObjectName { get; set; }
        public InwLColor DiffuseColor { get; set; } = new InwLColor(1, 1, 1);
        public double Intensity { get; set; } = 1;
    }

    public class InwOaPointLight : InwOaCommonLight
    {
        public InwLPos3f Position { get; set; } = new InwLPos3f(0, 0, 0);
    }

    public class InwOaSpotLight : InwOaPointLight
    {
        public InwLVec3f Direction { get; set; } = new InwLVec3f(0, 0, -1);
        public double CutoffAngle { get; set; } = Math.PI / 4;
    }

    public class InwLightsColl : List<InwOaCommonLight> { }

    // ---- geometry

    class SimpleVertex : InwSimpleVertex
    {
        public object coord { get; set; }
        public object normal { get; set; }
        public object color { get; set; }
        public object tex_coord { get; set; }
    }

    /// <summary>Where an item is in the model tree: the child index at each level below the document (1-based).</summary>
    public class InwOaPath
    {
        internal readonly ModelItem item;
        internal InwOaPath(ModelItem item) { this.item = item; }
        public object ArrayData
        {
            get
            {
                var idx = new List<int>();
                for (var i = item; i != null; i = i.Parent)
                {
                    var siblings = i.Parent != null ? i.Parent.Children.ToList() : Application.MainDocument.Models.RootItems.ToList();
                    idx.Insert(0, siblings.IndexOf(i) + 1);
                }
                return idx.ToArray();
            }
        }
        /// <summary>The fragments of the item's geometry (one per item here; none without geometry).</summary>
        public InwFragmentsColl Fragments() => new InwFragmentsColl(item.HasGeometry ? new List<InwOaFragment3> { new InwOaFragment3(this) } : new List<InwOaFragment3>());
    }

    public class InwOaPath3 : InwOaPath
    {
        internal InwOaPath3(ModelItem item) : base(item) { }
        /// <summary>The next path showing the same geometry (another instance); items here are not instanced, so there is none.</summary>
        public object GetNextInstance() => null;
    }

    public class InwFragmentsColl : IEnumerable
    {
        readonly List<InwOaFragment3> frags;
        internal InwFragmentsColl(List<InwOaFragment3> frags) { this.frags = frags; }
        public int Count => frags.Count;
        public IEnumerator GetEnumerator() => frags.GetEnumerator();
    }

    public class InwOaFragment3
    {
        readonly InwOaPath owner;
        internal InwOaFragment3(InwOaPath owner) { this.owner = owner; }
        public InwOaPath path => owner;
        /// <summary>
        /// This stub returns a fixed value, so it always reports normals only. Navisworks reports
        /// the vertex properties the fragment actually carries.
        /// </summary>
        public nwEVertexProperty VertexProps => nwEVertexProperty.eNORMAL;

        /// <summary>The fragment's material as the interop gives it: boxed floats, ambient 0-3, diffuse 4-6, specular 7-9, emissive 10-12, shininess 13, transparency 14.</summary>
        public Array Appearance
        {
            get
            {
                // The material is not read here. Ambient and diffuse both take the item's colour,
                // specular is fixed at 0.1, and emissive and shininess are 0, whereas Navisworks
                // returns the fragment's own material values.
                var g = owner.item.Geometry;
                var c = g.ActiveColor;
                return new object[] { (float)c.R, (float)c.G, (float)c.B, 1f, (float)c.R, (float)c.G, (float)c.B, 0.1f, 0.1f, 0.1f, 0f, 0f, 0f, 0f, (float)g.ActiveTransparency };
            }
        }

        /// <summary>The fragment's local-to-world matrix (its geometry's transform, then the model's).</summary>
        public InwLTransform3f GetLocalToWorldMatrix()
        {
            var t = Transform3D.Multiply(owner.item.Transform, owner.item.Geometry.ActiveTransform);
            var m = t.Linear;
            // Row vectors: row i holds the image of axis i, so the linear part is transposed.
            return new InwLTransform3f(new double[] {
                m.Get(0, 0), m.Get(1, 0), m.Get(2, 0), 0,
                m.Get(0, 1), m.Get(1, 1), m.Get(2, 1), 0,
                m.Get(0, 2), m.Get(1, 2), m.Get(2, 2), 0,
                t.Translation.X, t.Translation.Y, t.Translation.Z, 1 });
        }

        /// <summary>Calls back the listener once per triangle, in the item's local coordinates (what the host does).</summary>
        public void GenerateSimplePrimitives(nwEVertexProperty props, InwSimplePrimitivesCB cb)
        {
            // The props argument is ignored: every vertex gets a normal, a colour and a zero
            // texture coordinate. Only Triangle is called, never Line, Point or SnapPoint, unlike
            // Navisworks, which reports line and point geometry through those callbacks.
            var tri = owner.item.Geometry.Triangles;
            var c = owner.item.Geometry.ActiveColor;
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                var p = new[] { new Point3D(tri[i], tri[i + 1], tri[i + 2]), new Point3D(tri[i + 3], tri[i + 4], tri[i + 5]), new Point3D(tri[i + 6], tri[i + 7], tri[i + 8]) };
                // All three vertices carry the triangle's flat face normal, taken from its
                // winding, rather than the per-vertex normals the host gives.
                var n = (p[1] - p[0]).Cross(p[2] - p[0]).Normalize();
                var v = p.Select(q => (InwSimpleVertex)new SimpleVertex
                {
                    coord = new float[] { (float)q.X, (float)q.Y, (float)q.Z },
                    normal = new float[] { (float)n.X, (float)n.Y, (float)n.Z },
                    color = new float[] { (float)c.R, (float)c.G, (float)c.B, 1 },
                    tex_coord = new float[] { 0, 0 },
                }).ToArray();
                cb.Triangle(v[0], v[1], v[2]);
            }
        }
    }

    public class InwOaNode
    {
        readonly InwOaPath path;
        internal InwOaNode(ModelItem item) { path = new InwOaPath(item); }
        public InwFragmentsColl Fragments() => path.Fragments();
    }

    public class InwOaPartition2
    {
        readonly ModelItem root;
        public InwOaPartition2(ModelItem root) { this.root = root; }
        public IEnumerable Children() => root.Children.Select(c => new InwOaNode(c)).ToList();
    }

    /// <summary>The COM state of the running host: the current view, the saved views, lights, pictures.</summary>
    public class InwOpState10
    {
        internal InwOpState10() { }
        Document Doc => Application.MainDocument;

        readonly Dictionary<Document, InwOpAnonView> current = new Dictionary<Document, InwOpAnonView>();

        /// <summary>The document's current view: its camera is the document's current viewpoint, its sections stay with it.</summary>
        public InwOpAnonView CurrentView
        {
            get
            {
                var doc = Doc;
                if (!current.TryGetValue(doc, out var view))
                    current[doc] = view = new InwOpAnonView(() => doc.CurrentViewpoint.Value, null);
                return view;
            }
            set
            {
                var doc = Doc;
                doc.CurrentViewpoint.CopyFrom(value.v);
                current[doc] = new InwOpAnonView(() => doc.CurrentViewpoint.Value, value.EnabledPlanes);
            }
        }

        public IEnumerable<InwOpSavedView> SavedViews() => Doc.SavedViewpoints.RootItem.Children.Select(ToCom).Where(v => v != null).ToList();

        static InwOpSavedView ToCom(SavedItem item)
        {
            if (item is GroupItem g)
                return new InwOpFolderView(g.DisplayName, g.Children.Select(ToCom).Where(v => v != null).ToList());
            if (item is SavedViewpoint sv)
                return new InwOpView(sv.DisplayName, new InwOpAnonView(sv.Viewpoint, sv.ClipPlanes));
            return null;
        }

        public InwLightsColl Lights { get; } = new InwLightsColl();
        /// <summary>
        /// Lights starts empty and nothing in this stub fills it from the document, so this returns
        /// no lights unless a caller adds some. Navisworks returns the lights of the loaded scene.
        /// </summary>
        public InwLightsColl SceneLights() => Lights;

        /// <summary>
        /// Only the plane type is told apart: any other type gives a unit vector, and a and b are
        /// ignored. The Navisworks factory makes the type asked for.
        /// </summary>
        public object ObjectFactory(nwEObjectType type, object a, object b)
        {
            switch (type)
            {
                case nwEObjectType.eObjectType_nwLPlane3f: return new InwLPlane3f();
                default: return new InwLUnitVec3f();
            }
        }

        /// <summary>No display here: a picture has no bitmap handle (Handle 0).</summary>
        public object CreatePicture(InwOpAnonView view, object style, object width, object height) => null;
    }
}

namespace Autodesk.Navisworks.Api.ComApi
{
    using Autodesk.Navisworks.Api.Interop.ComApi;

    public static class ComApiBridge
    {
        public static InwOpState10 State { get; } = new InwOpState10();
        public static InwOaPath ToInwOaPath(ModelItem item) => new InwOaPath3(item);
        public static Viewpoint ToViewpoint(InwOpAnonView view) => view.v.CreateCopy();
        public static InwOpAnonView ToInwOpAnonView(Viewpoint v) => new InwOpAnonView(v);
    }
}
