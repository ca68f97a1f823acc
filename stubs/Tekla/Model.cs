// Stand-in for Tekla Structures' model (Tekla.Structures.Model, .Model.UI): the open model is in memory;
// a test creates it (ModelHandler.CreateNewSingleUserModel) and inserts objects (parts with a profile and
// material, bolts, single rebars, grids, phases, reference models, views) as the API's Insert does.
// A part's solid is the box of its rectangular profile ("H*W") along its axis. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures
{
    public enum PropertyTypeEnum { TYPE_INT = 0, TYPE_DOUBLE = 1, TYPE_STRING = 2 }

    public class Identifier
    {
        static int next = 1000;
        /// <summary>
        /// Each object gets the next id, counting up from 1001, as soon as it is constructed. In
        /// Tekla, a new object's Identifier has ID 0 until Insert succeeds.
        /// </summary>
        public int ID { get; set; } = ++next;
        public Guid GUID { get; set; } = Guid.NewGuid();
    }
}

namespace Tekla.Structures.Model
{
    /// <summary>The open model: what the API's objects are inserted into.</summary>
    internal static class Open
    {
        internal static string Name, Path;
        internal static readonly List<ModelObject> Objects = new List<ModelObject>();
        internal static readonly List<Phase> Phases = new List<Phase>();
        internal static readonly HashSet<ModelObject> Selected = new HashSet<ModelObject>();
        internal static readonly List<UI.View> Views = new List<UI.View>();
        internal static BasePoint BasePoint;
        internal static double NorthDirection;
    }

    public class ModelHandler
    {
        /// <summary>Creates a model folder and opens the new, empty model (the previous one is closed).</summary>
        public bool CreateNewSingleUserModel(string ModelName, string ModelPath, string Template = "")
        {
            Open.Name = ModelName;
            Open.Path = System.IO.Path.Combine(ModelPath, ModelName);
            System.IO.Directory.CreateDirectory(Open.Path);
            Open.Objects.Clear(); Open.Phases.Clear(); Open.Selected.Clear(); Open.Views.Clear();
            Tekla.Structures.Drawing.DrawingHandler.drawings.Clear();
            Open.Phases.Add(new Phase(1, "Phase 1"));
            Open.BasePoint = null;
            Open.NorthDirection = 0;
            return true;
        }

        public bool IsModelOpened() => Open.Path != null;

        /// <summary>Closes the open model: nothing is open afterwards.</summary>
        public bool Close()
        {
            Open.Name = Open.Path = null;
            Open.Objects.Clear(); Open.Views.Clear(); Open.Selected.Clear();
            return true;
        }
    }

    public class ModelInfo
    {
        public string ModelName { get; internal set; }
        public string ModelPath { get; internal set; }
        public double NorthDirection { get; set; }
    }

    public class Model
    {
        public bool GetConnectionStatus() => Open.Path != null;
        public ModelInfo GetInfo() => new ModelInfo { ModelName = Open.Name, ModelPath = Open.Path, NorthDirection = Open.NorthDirection };
        public PhaseCollection GetPhases() => new PhaseCollection(Open.Phases);
        /// <summary>
        /// Does nothing here, because Insert already changes the in-memory model. In Tekla,
        /// CommitChanges is what sends pending changes to the model.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class Phase
    {
        public int PhaseNumber { get; set; }
        public string PhaseName { get; set; }
        public Phase() { }
        public Phase(int number, string name) { PhaseNumber = number; PhaseName = name; }
        /// <summary>Adds the phase to the model's phases.</summary>
        public bool Insert() { Open.Phases.Add(this); return true; }
    }

    public class PhaseCollection : IEnumerable
    {
        readonly List<Phase> phases;
        internal PhaseCollection(List<Phase> phases) { this.phases = phases.ToList(); }
        public int Count => phases.Count;
        public IEnumerator GetEnumerator() => phases.GetEnumerator();
    }

    public class ProjectInfo
    {
        /// <summary>The model's project base point, null when it has none.</summary>
        public static BasePoint GetProjectBasePoint() => Open.BasePoint;
    }

    /// <summary>A project base point: its place in the model and its coordinates and angle in the project's system.</summary>
    public class BasePoint
    {
        public double LocationInModelX { get; set; }
        public double LocationInModelY { get; set; }
        public double LocationInModelZ { get; set; }
        public double EastCoordinate { get; set; }
        public double NorthCoordinate { get; set; }
        public double Elevation { get; set; }
        public double AngleToNorth { get; set; }

        public bool Insert() { Open.BasePoint = this; return true; }

        Point ModelOrigin => new Point(LocationInModelX, LocationInModelY, LocationInModelZ);

        /// <summary>A model point in the base point's system (turned by the angle to north, moved to its coordinates).</summary>
        public Point ConvertToBasePoint(Point p)
        {
            double dx = p.X - LocationInModelX, dy = p.Y - LocationInModelY;
            double c = Math.Cos(AngleToNorth), s = Math.Sin(AngleToNorth);
            return new Point(EastCoordinate + dx * c - dy * s, NorthCoordinate + dx * s + dy * c, Elevation + p.Z - LocationInModelZ);
        }

        /// <summary>The inverse of ConvertToBasePoint.</summary>
        public Point ConvertFromBasePoint(Point p)
        {
            double dx = p.X - EastCoordinate, dy = p.Y - NorthCoordinate;
            double c = Math.Cos(AngleToNorth), s = Math.Sin(AngleToNorth);
            return new Point(LocationInModelX + dx * c + dy * s, LocationInModelY - dx * s + dy * c, LocationInModelZ + p.Z - Elevation);
        }
    }

    public abstract class ModelObject
    {
        internal Phase phase;
        internal readonly Hashtable userProperties = new Hashtable();
        public Identifier Identifier { get; set; } = new Identifier();

        /// <summary>Adds the object to the open model (in the model's current phase: the first).</summary>
        public virtual bool Insert()
        {
            if (Open.Path == null) return false;
            if (phase == null) phase = Open.Phases.FirstOrDefault();
            Open.Objects.Add(this);
            return true;
        }

        /// <summary>
        /// Only tells whether this instance was inserted. In Tekla, Select reads the object's
        /// properties back from the model by its identifier, which this stub never does.
        /// </summary>
        public bool Select() => Open.Objects.Contains(this);

        public bool GetPhase(out Phase phase) { phase = this.phase; return phase != null; }
        public bool SetPhase(Phase phase) { this.phase = phase; return true; }

        public bool SetUserProperty(string name, string value) { userProperties[name] = value; return true; }
        public bool SetUserProperty(string name, double value) { userProperties[name] = value; return true; }
        public bool SetUserProperty(string name, int value) { userProperties[name] = value; return true; }

        public bool GetAllUserProperties(ref Hashtable values)
        {
            foreach (DictionaryEntry e in userProperties)
                values[e.Key] = e.Value;
            return true;
        }

        /// <summary>The report properties named in the lists (strings, doubles, integers) that the object has.</summary>
        public bool GetAllReportProperties(ArrayList stringNames, ArrayList doubleNames, ArrayList integerNames, ref Hashtable values)
        {
            foreach (var list in new[] { stringNames, doubleNames, integerNames })
                foreach (string name in list)
                {
                    object v = ReportProperty(name);
                    if (v != null) values[name] = v;
                }
            return true;
        }

        internal virtual object ReportProperty(string name) => userProperties[name];
    }

    public class ModelObjectEnumerator : IEnumerator
    {
        readonly List<ModelObject> items;
        int index = -1;
        internal ModelObjectEnumerator(IEnumerable<ModelObject> items) { this.items = items.ToList(); }
        public ModelObject Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
        public int GetSize() => items.Count;
    }

    public class ModelObjectSelector
    {
        /// <summary>Every object of the model that is one of the types (or derives from one).</summary>
        public ModelObjectEnumerator GetAllObjectsWithType(Type[] TypeFilter)
        {
            return new ModelObjectEnumerator(Open.Objects.Where(o => TypeFilter.Any(t => t.IsInstanceOfType(o))));
        }

        public ModelObjectEnumerator GetAllObjects() => new ModelObjectEnumerator(Open.Objects);
    }

    public class NumberingSeries
    {
        public string Prefix { get; set; } = "";
        public int StartNumber { get; set; } = 1;
        public NumberingSeries() { }
        public NumberingSeries(string prefix, int startNumber) { Prefix = prefix; StartNumber = startNumber; }
    }

    public class Material
    {
        public string MaterialString { get; set; } = "";
    }

    public class Profile
    {
        public string ProfileString { get; set; } = "";
    }

    public class Position
    {
        public enum RotationEnum { FRONT = 0, TOP = 1, BACK = 2, BELOW = 3 }
        public enum PlaneEnum { MIDDLE = 0, LEFT = 1, RIGHT = 2 }
        public enum DepthEnum { MIDDLE = 0, FRONT = 1, BEHIND = 2 }
        public RotationEnum Rotation { get; set; }
        public double RotationOffset { get; set; }
        public PlaneEnum Plane { get; set; }
        public double PlaneOffset { get; set; }
        public DepthEnum Depth { get; set; }
        public double DepthOffset { get; set; }
    }

    public class Assembly : ModelObject
    {
    }

    /// <summary>A part's solid: planar faces, each with its loops (the first the outline) of vertices.</summary>
    public class Solid
    {
        internal readonly List<List<List<Point>>> faces = new List<List<List<Point>>>();
        public FaceEnumerator GetFaceEnumerator() => new FaceEnumerator(faces.Select(f => new Face(f)));
    }

    public class Face
    {
        readonly List<List<Point>> loops;
        internal Face(List<List<Point>> loops) { this.loops = loops; }
        public LoopEnumerator GetLoopEnumerator() => new LoopEnumerator(loops.Select(l => new Loop(l)));
    }

    public class Loop
    {
        readonly List<Point> vertices;
        internal Loop(List<Point> vertices) { this.vertices = vertices; }
        public VertexEnumerator GetVertexEnumerator() => new VertexEnumerator(vertices.Select(v => new Point(v)));
    }

    public class SolidEnumerator<T> : IEnumerator where T : class
    {
        readonly List<T> items;
        int index = -1;
        internal SolidEnumerator(IEnumerable<T> items) { this.items = items.ToList(); }
        public T Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
    }

    public class FaceEnumerator : SolidEnumerator<Face> { internal FaceEnumerator(IEnumerable<Face> f) : base(f) { } }
    public class LoopEnumerator : SolidEnumerator<Loop> { internal LoopEnumerator(IEnumerable<Loop> l) : base(l) { } }
    public class VertexEnumerator : SolidEnumerator<Point> { internal VertexEnumerator(IEnumerable<Point> v) : base(v) { } }

    public abstract class Part : ModelObject
    {
        readonly Assembly assembly = new Assembly();
        public string Name { get; set; } = "";
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries();
        public NumberingSeries PartNumber { get; set; } = new NumberingSeries();
        public string Finish { get; set; } = "";
        public Material Material { get; set; } = new Material();
        public string Class { get; set; } = "1";
        public Profile Profile { get; set; } = new Profile();
        public Position Position { get; set; } = new Position();
        public CastUnitTypeEnum CastUnitType { get; set; }
        public enum CastUnitTypeEnum { PRECAST = 0, CAST_IN_PLACE = 1 }

        public Assembly GetAssembly() => assembly;
        /// <summary>The part mark: assembly prefix and number, then part prefix and number.</summary>
        public string GetPartMark() => string.Format("{0}{1}/{2}{3}", AssemblyNumber.Prefix, AssemblyNumber.StartNumber, PartNumber.Prefix, PartNumber.StartNumber);
        public abstract Solid GetSolid();

        /// <summary>
        /// Answers only these five names, then user properties. Tekla reports many more, such as
        /// LENGTH or WEIGHT, which give nothing here.
        /// </summary>
        internal override object ReportProperty(string name)
        {
            switch (name)
            {
                case "NAME": return Name;
                case "MATERIAL": return Material.MaterialString;
                case "PROFILE": return Profile.ProfileString;
                case "CLASS": return Class;
                case "FINISH": return Finish;
                default: return base.ReportProperty(name);
            }
        }

        /// <summary>The profile's height and width from its string ("H*W", any letters before).</summary>
        internal bool ProfileSize(out double height, out double width)
        {
            var numbers = new string(Profile.ProfileString.SkipWhile(c => !char.IsDigit(c)).ToArray()).Split('*', 'X', 'x');
            height = width = 0;
            return numbers.Length == 2
                && double.TryParse(numbers[0], NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                && double.TryParse(numbers[1], NumberStyles.Float, CultureInfo.InvariantCulture, out width);
        }

        /// <summary>The box of a rectangular profile along start-end (its height along the part's up, Z or, for a vertical part, Y).</summary>
        internal Solid Box(Point start, Point end)
        {
            var solid = new Solid();
            double h, w;
            var axis = new Vector(end - start);
            // The solid has no faces when the profile is not two numbers or when start equals end.
            // For example, "HEA300" leaves only "300", one piece, so ProfileSize fails. Tekla
            // would give the profile's real shape.
            if (!ProfileSize(out h, out w) || axis.GetLength() == 0)
                return solid;
            axis.Normalize();
            var up = Math.Abs(axis.Z) > 0.99 ? new Vector(0, 1, 0) : new Vector(0, 0, 1);
            var side = axis.Cross(up).GetNormal();
            up = side.Cross(axis).GetNormal();
            Point C(Point basis, double u, double s) => basis + up * u + side * s;
            var a = new[] { C(start, -h / 2, -w / 2), C(start, -h / 2, w / 2), C(start, h / 2, w / 2), C(start, h / 2, -w / 2) };
            var b = new[] { C(end, -h / 2, -w / 2), C(end, -h / 2, w / 2), C(end, h / 2, w / 2), C(end, h / 2, -w / 2) };
            void F(params Point[] pts) => solid.faces.Add(new List<List<Point>> { pts.ToList() });
            F(a[3], a[2], a[1], a[0]);
            F(b[0], b[1], b[2], b[3]);
            for (int i = 0; i < 4; i++)
                F(a[i], a[(i + 1) % 4], b[(i + 1) % 4], b[i]);
            return solid;
        }
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum { BEAM = 0, PANEL = 1, COLUMN = 2 }
        readonly List<SurfaceTreatment> treatments = new List<SurfaceTreatment>();
        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
        public BeamTypeEnum Type { get; set; }
        public Beam() { }
        public Beam(Point startPoint, Point endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        public Beam(BeamTypeEnum type) { Type = type; }
        public override Solid GetSolid() => Box(StartPoint, EndPoint);
        public ModelObjectEnumerator GetSurfaceTreatments() => new ModelObjectEnumerator(treatments);
        internal void Add(SurfaceTreatment t) => treatments.Add(t);
    }

    /// <summary>A plate bent from straight legs (given as beams' axes) of one thickness: the solid is its legs' boxes.</summary>
    public class BentPlate : Part
    {
        public double Thickness { get; set; }
        /// <summary>
        /// Always a solid with no faces in this stub, unlike Tekla, where a bent plate's solid
        /// holds its geometry.
        /// </summary>
        public override Solid GetSolid() => new Solid();
    }

    public class SurfaceTreatment : ModelObject
    {
        public double Thickness { get; set; }
        public Part Father { get; set; }
        public override bool Insert()
        {
            (Father as Beam)?.Add(this);
            return base.Insert();
        }
    }

    public abstract class BoltGroup : ModelObject
    {
        public double BoltSize { get; set; }
        public string BoltStandard { get; set; } = "";
        public BoltTypeEnum BoltType { get; set; }
        public enum BoltTypeEnum { BOLT_TYPE_SITE = 0, BOLT_TYPE_WORKSHOP = 1 }
        public double CutLength { get; set; }
        public double ExtraLength { get; set; }
        public double Length { get; set; }
        public double Tolerance { get; set; }
        public Point FirstPosition { get; set; } = new Point();
        public Point SecondPosition { get; set; } = new Point();
    }

    public class BoltArray : BoltGroup
    {
        readonly List<double> distX = new List<double>(), distY = new List<double>();
        public bool AddBoltDistX(double d) { distX.Add(d); return true; }
        public bool AddBoltDistY(double d) { distY.Add(d); return true; }
        public int GetBoltDistXCount() => distX.Count;
        public int GetBoltDistYCount() => distY.Count;
        public double GetBoltDistX(int index) => distX[index];
        public double GetBoltDistY(int index) => distY[index];
    }

    public class BoltCircle : BoltGroup { }
    public class BoltXYList : BoltGroup { }

    public class RebarGeometry
    {
        public double Diameter { get; set; }
        public PolyLine Shape { get; set; }
    }

    public abstract class Reinforcement : ModelObject
    {
        public string Name { get; set; } = "";
        public int Class { get; set; } = 1;
        public string Grade { get; set; } = "";
        public NumberingSeries NumberingSeries { get; set; }
        public abstract ArrayList GetRebarGeometries(bool withHooks);
    }

    /// <summary>One bar along a polygon of points, of the diameter its size names ("12" is 12 mm).</summary>
    public class SingleRebar : Reinforcement
    {
        public Polygon Polygon { get; set; } = new Polygon();
        public string Size { get; set; } = "12";
        public override ArrayList GetRebarGeometries(bool withHooks)
        {
            // The diameter is Size parsed as a number, so a size such as "#4" throws
            // FormatException here. Tekla takes the diameter from its rebar catalog.
            return new ArrayList { new RebarGeometry { Diameter = double.Parse(Size, CultureInfo.InvariantCulture), Shape = new PolyLine(new ArrayList(Polygon.Points)) } };
        }
    }

    /// <summary>
    /// These three kinds give no geometries in this stub. In Tekla, GetRebarGeometries returns a
    /// RebarGeometry for each bar.
    /// </summary>
    public class RebarGroup : Reinforcement { public override ArrayList GetRebarGeometries(bool withHooks) => new ArrayList(); }
    public class RebarMesh : Reinforcement { public override ArrayList GetRebarGeometries(bool withHooks) => new ArrayList(); }
    public class RebarStrand : Reinforcement { public override ArrayList GetRebarGeometries(bool withHooks) => new ArrayList(); }

    public class Plane
    {
        public Point Origin { get; set; } = new Point();
        public Vector AxisX { get; set; } = new Vector(1, 0, 0);
        public Vector AxisY { get; set; } = new Vector(0, 1, 0);
    }

    /// <summary>A grid: its lines' offsets and labels per axis. Inserting it adds a horizontal grid plane per Z level.</summary>
    public class Grid : ModelObject
    {
        public string CoordinateX { get; set; } = "";
        public string CoordinateY { get; set; } = "";
        public string CoordinateZ { get; set; } = "0";
        public string LabelX { get; set; } = "";
        public string LabelY { get; set; } = "";
        public string LabelZ { get; set; } = "";
        public Point Origin { get; set; } = new Point();

        /// <summary>
        /// Adds only one horizontal GridPlane per Z level. Tekla's grid also has a vertical
        /// GridPlane for each X and Y line.
        /// </summary>
        public override bool Insert()
        {
            if (!base.Insert()) return false;
            double z = 0;
            foreach (var level in CoordinateZ.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                z += double.Parse(level, CultureInfo.InvariantCulture);
                Open.Objects.Add(new GridPlane
                {
                    Father = this,
                    Plane = new Plane { Origin = new Point(Origin.X, Origin.Y, Origin.Z + z), AxisX = new Vector(Extent(CoordinateX), 0, 0), AxisY = new Vector(0, Extent(CoordinateY), 0) },
                });
            }
            return true;
        }

        static double Extent(string offsets)
        {
            double sum = 0;
            foreach (var o in offsets.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = o.Split('*');
                sum += p.Length == 1 ? double.Parse(p[0], CultureInfo.InvariantCulture) : int.Parse(p[0]) * double.Parse(p[1], CultureInfo.InvariantCulture);
            }
            return sum;
        }
    }

    public class GridPlane : ModelObject
    {
        public Plane Plane { get; set; }
        public Grid Father { get; set; }
    }

    public class ReferenceModel : ModelObject
    {
        public enum VisibilityEnum { HIDDEN = 0, VISIBLE = 1 }
        public string Filename { get; set; }
        public VisibilityEnum Visibility { get; set; } = VisibilityEnum.VISIBLE;
        public double Scale { get; set; } = 1;
        public Point Position { get; set; } = new Point();
        public double Rotation { get; set; }
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        public static bool IsModelOpened() => new ModelHandler().IsModelOpened();
    }
}

namespace Tekla.Structures.Model.UI
{
    using Tekla.Structures.Model;

    public class Color
    {
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public double Transparency { get; set; }
        public Color() { }
        public Color(double red, double green, double blue, double transparency = 1) { Red = red; Green = green; Blue = blue; Transparency = transparency; }
    }

    /// <summary>How objects are shown: a colour per object (by default none: the class colour is not known here).</summary>
    public static class ModelObjectVisualization
    {
        static readonly Dictionary<Guid, Color> colors = new Dictionary<Guid, Color>();

        public static bool SetTemporaryState(List<ModelObject> objects, Color color)
        {
            foreach (var o in objects) colors[o.Identifier.GUID] = color;
            return true;
        }

        public static bool GetRepresentation(ModelObject modelObject, ref Color color)
        {
            Color c;
            if (!colors.TryGetValue(modelObject.Identifier.GUID, out c)) return false;
            color = new Color(c.Red, c.Green, c.Blue, c.Transparency);
            return true;
        }
    }

    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects() => new ModelObjectEnumerator(Open.Objects.Where(Open.Selected.Contains));

        public bool Select(ArrayList objects)
        {
            Open.Selected.Clear();
            foreach (ModelObject o in objects) Open.Selected.Add(o);
            return true;
        }
    }
}
