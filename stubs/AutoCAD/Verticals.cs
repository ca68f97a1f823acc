// Stand-ins for the parts around AutoCAD's core that the plug-in calls: boundary representation
// (Autodesk.AutoCAD.BoundaryRepresentation), AutoCAD Architecture/MEP (Autodesk.Aec: multi-view blocks,
// display representations, streamed bodies with materials, property sets, the project navigator),
// Plant 3D (Autodesk.ProcessPower) and Civil 3D (Autodesk.Civil). No vertical product is running here:
// there is no current Architecture or Plant project unless a caller sets one, and no AEC object
// streams a body unless it was given one.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Hit
    {
        public Point3d Point { get; }
        internal Hit(Point3d point) { Point = point; }
    }

    /// <summary>Topology of an entity; only line containment on planar regions is answered.</summary>
    public class Brep : IDisposable
    {
        readonly Region region;
        public Brep(Entity entity) { region = entity as Region; }

        /// <summary>Where the line meets the region's face (at most numHitsWanted points).</summary>
        public Hit[] GetLineContainment(Line3d line, int numHitsWanted)
        {
            if (region == null || numHitsWanted < 1) return new Hit[0];
            var pts = region.Boundary;
            var n = region.Normal;
            double den = line.Direction.DotProduct(n);
            if (Math.Abs(den) < 1e-12) return new Hit[0];
            double t = (pts[0] - line.StartPoint).DotProduct(n) / den;
            var p = line.StartPoint + line.Direction * t;
            // Inside when the point is on the same side of every edge (convex or not: winding test).
            double winding = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                var a = pts[i] - p; var b = pts[(i + 1) % pts.Length] - p;
                winding += Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            }
            return Math.Abs(winding) > Math.PI ? new[] { new Hit(p) } : new Hit[0];
        }

        public void Dispose() { }
    }
}

namespace Autodesk.Aec.Modeler
{
    public enum PointInBodyLocation { Outside = 0, Inside = 1, OnBoundary = 2 }

    public class Vertex
    {
        public Point3d Point { get; }
        public Vertex(Point3d point) { Point = point; }
    }

    public class Edge
    {
        public Vertex Vertex { get; }
        public Edge(Vertex vertex) { Vertex = vertex; }
    }

    public class Face
    {
        public List<Edge> Edges { get; }
        public Face(IEnumerable<Point3d> corners) { Edges = corners.Select(p => new Edge(new Vertex(p))).ToList(); }
    }

    /// <summary>A closed body made of planar faces (an AEC object's streamed geometry).</summary>
    public class Body
    {
        public List<Face> Faces { get; private set; }
        public List<Vertex> Vertices { get { return Faces.SelectMany(f => f.Edges.Select(e => e.Vertex)).ToList(); } }

        public Body(IEnumerable<Point3d[]> faces) { Faces = faces.Select(f => new Face(f)).ToList(); }

        public Body Transform(Matrix3d m)
        {
            return new Body(Faces.Select(f => f.Edges.Select(e => e.Vertex.Point.TransformBy(m)).ToArray()));
        }

        /// <summary>Splits every face into triangles (fans from its first corner).</summary>
        public void TriangulateAllFaces()
        {
            var tris = new List<Point3d[]>();
            foreach (var f in Faces)
            {
                var p = f.Edges.Select(e => e.Vertex.Point).ToArray();
                for (int i = 1; i + 1 < p.Length; i++) tris.Add(new[] { p[0], p[i], p[i + 1] });
            }
            Faces = tris.Select(t => new Face(t)).ToList();
        }

        /// <summary>Inside when a ray from the point crosses the body's faces an odd number of times.</summary>
        public PointInBodyLocation Contains(Point3d point)
        {
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            int crossings = 0;
            foreach (var f in Faces)
            {
                var p = f.Edges.Select(e => e.Vertex.Point).ToArray();
                for (int i = 1; i + 1 < p.Length; i++)
                {
                    var n = (p[i] - p[0]).CrossProduct(p[i + 1] - p[0]);
                    double den = n.DotProduct(dir);
                    double dist = n.DotProduct(point - p[0]);
                    if (Math.Abs(dist) < 1e-9 && InTriangle(point, p[0], p[i], p[i + 1], n)) return PointInBodyLocation.OnBoundary;
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = -dist / den;
                    if (t > 0 && InTriangle(point + dir * t, p[0], p[i], p[i + 1], n)) crossings++;
                }
            }
            return crossings % 2 == 1 ? PointInBodyLocation.Inside : PointInBodyLocation.Outside;
        }

        static bool InTriangle(Point3d q, Point3d a, Point3d b, Point3d c, Vector3d n)
        {
            return (b - a).CrossProduct(q - a).DotProduct(n) >= 0 && (c - b).CrossProduct(q - b).DotProduct(n) >= 0 && (a - c).CrossProduct(q - c).DotProduct(n) >= 0;
        }
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    using Autodesk.Aec.Modeler;

    /// <summary>An AEC object: it has its own coordinate system and streams its body per material.</summary>
    public class Geo : Curve
    {
        public Matrix3d GeoEcs { get; set; } = Matrix3d.Identity;

        /// <summary>The object's body for each material it is made of (in its own coordinates).</summary>
        public Dictionary<ObjectId, Body> BodiesByMaterial { get; } = new Dictionary<ObjectId, Body>();
    }

    public class MultiViewBlockReference : Geo { }

    public class DisplayRepresentationManager
    {
        readonly Database db;
        public DisplayRepresentationManager(Database database) { db = database; }
        public ObjectId DisplayConfigurationIdForCurrentViewport { get { return db.CurrentViewportTableRecordId; } }
        public static ObjectIdCollection GetActiveDisplayRepresentationSets(Database database) { return new ObjectIdCollection(); }
    }

    /// <summary>Collects the bodies an AEC object streams, one per material definition.</summary>
    public class StreamCollectMaterials : IDisposable
    {
        readonly Dictionary<ObjectId, Body> bodies = new Dictionary<ObjectId, Body>();
        public StreamCollectMaterials(Database database) { }
        public bool CombineBodies { get; set; }
        public ObjectIdCollection MaterialIds { get { return new ObjectIdCollection(bodies.Keys.ToArray()); } }
        public void PushDisplayParameters(ObjectId displayConfiguration, Transaction transaction) { }
        public void PopDisplayParameters() { }

        public void Stream(Geo geo)
        {
            foreach (var kv in geo.BodiesByMaterial)
                bodies[kv.Key] = kv.Value.Transform(geo.GeoEcs);
        }

        public Body GetBody(ObjectId materialId) { return bodies[materialId]; }
        public void Dispose() { }
    }

    /// <summary>Collects one combined body of what it streams.</summary>
    public class StreamCollectBodies
    {
        readonly List<Point3d[]> faces = new List<Point3d[]>();
        public StreamCollectBodies(Database database) { }
        public void PushDisplayParameters(ObjectId displayConfiguration, Transaction transaction) { }
        public void PopDisplayParameters() { }

        public void StreamDrawable(Entity entity)
        {
            var geo = entity as Geo;
            if (geo == null) return;
            foreach (var body in geo.BodiesByMaterial.Values)
                faces.AddRange(body.Transform(geo.GeoEcs).Faces.Select(f => f.Edges.Select(e => e.Vertex.Point).ToArray()));
        }

        public Body GetBody() { return new Body(faces); }
    }

    public class OverrideDisplayProperties
    {
        public ObjectId DisplayPropertyId { get; set; }
    }

    /// <summary>An AEC material definition: its overrides point at the render material to use.</summary>
    public class MaterialDefinition : DBObject
    {
        public List<OverrideDisplayProperties> Overrides { get; } = new List<OverrideDisplayProperties>();
    }

    public class DisplayPropertiesMaterial : DBObject
    {
        public ObjectId SurfaceRenderingMaterialId { get; set; }
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public class PropertyDefinition
    {
        public string Name { get; set; }
    }

    public class PropertySetDefinition : DBObject
    {
        public string Name { get; set; }
        public List<PropertyDefinition> Definitions { get; } = new List<PropertyDefinition>();
    }

    /// <summary>The values of one property set definition attached to an object.</summary>
    public class PropertySet : DBObject
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal PropertySetDefinition definition;
        public string PropertySetDefinitionName { get { return definition.Name; } }
        public int PropertyNameToId(string name) { return definition.Definitions.FindIndex(d => d.Name == name); }
        public object GetAt(int id) { object v; return values.TryGetValue(id, out v) ? v : null; }
        public void SetAt(int id, object value) { values[id] = value; }
    }

    /// <summary>The property sets attached to objects.</summary>
    public static class PropertyDataServices
    {
        static readonly Dictionary<ObjectId, List<PropertySet>> attached = new Dictionary<ObjectId, List<PropertySet>>();

        /// <summary>Attaches a new property set of the definition (an object of the same drawing) to the object.</summary>
        public static PropertySet AddPropertySet(DBObject obj, PropertySetDefinition definition)
        {
            var set = new PropertySet { definition = definition };
            obj.Database.Add(set);
            List<PropertySet> list;
            if (!attached.TryGetValue(obj.ObjectId, out list)) attached[obj.ObjectId] = list = new List<PropertySet>();
            list.Add(set);
            return set;
        }

        static IEnumerable<PropertySet> Sets(DBObject obj)
        {
            List<PropertySet> list;
            return attached.TryGetValue(obj.ObjectId, out list) ? list : Enumerable.Empty<PropertySet>();
        }

        public static ObjectIdCollection GetPropertySets(DBObject obj) { return new ObjectIdCollection(Sets(obj).Select(s => s.ObjectId).ToArray()); }

        public static ObjectIdCollection GetPropertySetDefinitionsUsed(DBObject obj)
        {
            return new ObjectIdCollection(Sets(obj).Select(s => obj.Database.Add(s.definition)).Distinct().ToArray());
        }
    }
}

namespace Autodesk.Aec.Project
{
    public class ProjectFileName
    {
        public string Path { get; set; }
    }

    /// <summary>A drawing of the project navigator (or a category folder).</summary>
    public class ProjectFile
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public bool DwgExists { get; set; }
        public bool IsCategory { get; set; }
        public string FileLogicalPath { get; set; }
        public string DrawingFullPath { get; set; }
        public string FileFullPath { get; set; }
        public string Category { get; set; }
    }

    public class Project
    {
        public List<ProjectFile> Sheets { get; } = new List<ProjectFile>();
        public ProjectFile[] GetSheets() { return Sheets.ToArray(); }
    }

    public class ProjectBaseManager
    {
        readonly Dictionary<string, Project> projects = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
        public bool HasCurrentProject { get { return CurrentProjectFileName != null; } }
        public ProjectFileName CurrentProjectFileName { get; private set; }

        /// <summary>Makes a project current (what opening it in the navigator does).</summary>
        public void SetCurrentProject(string path, Project project) { projects[path] = project; CurrentProjectFileName = new ProjectFileName { Path = path }; }

        public Project OpenProject(OpenMode mode, string path)
        {
            Project p;
            if (!projects.TryGetValue(path, out p)) throw new System.IO.FileNotFoundException("no project", path);
            return p;
        }
    }

    public class ProjectBaseServices
    {
        public static ProjectBaseServices Service { get; } = new ProjectBaseServices();
        public ProjectBaseManager ProjectManager { get; } = new ProjectBaseManager();
    }
}

namespace Autodesk.ProcessPower.ProjectManager
{
    public class PnPProjectDrawing
    {
        public string Name { get; set; }
        public int Id { get; set; }
        public string Guid { get; set; }
        public string RelativeFileName { get; set; }
    }

    /// <summary>A part of a Plant project (P&amp;ID, Plant 3D, ortho, iso) and its drawings.</summary>
    public class Project
    {
        public List<PnPProjectDrawing> Drawings { get; } = new List<PnPProjectDrawing>();
        public List<PnPProjectDrawing> GetPnPDrawingFiles() { return Drawings.ToList(); }
    }

    public class PlantProject
    {
        public string Name { get; set; }
        public string ProjectFolderPath { get; set; }
        public List<Project> ProjectParts { get; } = new List<Project>();

        static readonly Dictionary<string, PlantProject> known = new Dictionary<string, PlantProject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The path of the project that opens by default.</summary>
        public static string DefaultProject { get; set; }

        /// <summary>Registers a project under its Project.xml path, as if it were on disk.</summary>
        public static void Register(string projectXmlPath, PlantProject project) { known[projectXmlPath] = project; }

        public static PlantProject LoadProject(string projectXmlPath, bool readOnly, string userName, string password)
        {
            PlantProject p;
            return known.TryGetValue(projectXmlPath, out p) ? p : null;
        }
    }
}

namespace Autodesk.ProcessPower.PlantInstance
{
    using Autodesk.ProcessPower.ProjectManager;

    public static class PlantApplication
    {
        public static PlantProject CurrentProject { get; private set; }
        public static void SetCurrentProject(PlantProject project, bool load) { CurrentProject = project; }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>A Civil 3D object (alignment, surface...): named.</summary>
    public class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public string Name { get; set; }
    }
}
