// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): a Database keeps its
// objects in memory by handle (block, layer and viewport tables, the layout and material dictionaries,
// entities), transactions open them by ObjectId, and each entity draws itself into the graphics
// interface as the host's display would (solids and faces as shells, block references through their
// block with the insertion transform). Drawings "saved" to a path stay in memory for DocumentCollection.Open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7, MicroInches = 8, Mils = 9, Yards = 10, Angstroms = 11, Nanometers = 12, Microns = 13, Decimeters = 14 }
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, XRefDrawing = 14 }
    public enum CollisionType { None = 0, Solid = 1 }
    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }
    public enum DwgVersion { Current = 0 }
    public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight025 = 25 }

    public struct PlotStyleDescriptor { }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() { return Value.ToString("X"); }
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly Database db;
        internal readonly long handle;
        internal ObjectId(Database db, long handle) { this.db = db; this.handle = handle; }

        public static ObjectId Null { get { return new ObjectId(); } }
        public bool IsNull { get { return db == null; } }
        public Handle Handle { get { return new Handle(handle); } }
        public Database Database { get { return db; } }
        public RXClass ObjectClass { get { var o = db == null ? null : db.Find(handle); return o == null ? null : o.RXClass; } }

        public bool Equals(ObjectId other) { return db == other.db && handle == other.handle; }
        public override bool Equals(object obj) { return obj is ObjectId && Equals((ObjectId)obj); }
        public override int GetHashCode() { return handle.GetHashCode(); }
        public static bool operator ==(ObjectId a, ObjectId b) { return a.Equals(b); }
        public static bool operator !=(ObjectId a, ObjectId b) { return !a.Equals(b); }
        public override string ToString() { return "(" + handle + ")"; }
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class DBObjectCollection : List<DBObject> { }

    public abstract class DBObject : Drawable
    {
        internal Database db;
        internal long handle;
        internal ObjectId ownerId;

        public ObjectId ObjectId { get { return db == null ? ObjectId.Null : new ObjectId(db, handle); } }
        public ObjectId Id { get { return ObjectId; } }
        public Handle Handle { get { return new Handle(handle); } }
        public Database Database { get { return db; } }
        public ObjectId OwnerId { get { return ownerId; } }
        public bool IsErased { get; private set; }
        public void Erase() { IsErased = true; }

        /// <summary>The runtime class: this type's name and the DXF name the object is saved under.</summary>
        public RXClass RXClass { get { return new RXClass("AcDb" + GetType().Name, DxfName); } }
        /// <summary>
        /// RXClass builds its name from "AcDb" plus the .NET type name, so Solid3d gives
        /// AcDbSolid3d and Polyline3d gives AcDbPolyline3d, where AutoCAD uses AcDb3dSolid and
        /// AcDb3dPolyline. Likewise, the upper-cased default DXF name gives POLYLINE for the
        /// lightweight Polyline and DBDICTIONARY for DBDictionary, where AutoCAD uses LWPOLYLINE
        /// and DICTIONARY.
        /// </summary>
        protected virtual string DxfName { get { return GetType().Name.ToUpperInvariant(); } }

        /// <summary>Called when the object joins a database (its parts join with it).</summary>
        internal virtual void OnAdded() { }
    }

    public class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        long nextHandle = 0x20;

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId ViewportTableId { get; private set; }
        public ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId MaterialDictionaryId { get; private set; }
        public ObjectId CurrentViewportTableRecordId { get; private set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Inches;
        public Point3d Extmin { get; private set; } = new Point3d(1e20, 1e20, 1e20);
        public Point3d Extmax { get; private set; } = new Point3d(-1e20, -1e20, -1e20);
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo();
        public string Filename { get; private set; } = "";
        public TransactionManager TransactionManager { get; }

        /// <summary>A new drawing: model and paper space, layer "0", the active viewport and the layouts Model and Layout1.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            var bt = new BlockTable();
            BlockTableId = Add(bt);
            var lt = new LayerTable();
            LayerTableId = Add(lt);
            var vt = new ViewportTable();
            ViewportTableId = Add(vt);
            var layouts = new DBDictionary();
            LayoutDictionaryId = Add(layouts);
            MaterialDictionaryId = Add(new DBDictionary());
            lt.Add(new LayerTableRecord { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7) });
            CurrentViewportTableRecordId = vt.Add(new ViewportTableRecord { Name = "*Active" });
            if (!buildDefaultDrawing)
                return;
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            bt.Add(model);
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.Add(paper);
            layouts.SetAt("Model", new Layout { LayoutName = "Model", BlockTableRecordId = model.ObjectId, TabOrder = 0 });
            layouts.SetAt("Layout1", new Layout { LayoutName = "Layout1", BlockTableRecordId = paper.ObjectId, TabOrder = 1 });
        }

        internal ObjectId Add(DBObject obj)
        {
            if (obj.db == this) return obj.ObjectId;
            obj.db = this;
            obj.handle = nextHandle++;
            objects.Add(obj.handle, obj);
            obj.OnAdded();
            return obj.ObjectId;
        }

        internal DBObject Find(long handle)
        {
            DBObject o;
            return objects.TryGetValue(handle, out o) ? o : null;
        }

        internal T Get<T>(ObjectId id) where T : DBObject { return id.db == this ? Find(id.handle) as T : null; }

        /// <summary>Recomputes Extmin/Extmax from the model space entities.</summary>
        public void UpdateExt(bool bestFit)
        {
            var bt = Get<BlockTable>(BlockTableId);
            Extents3d? all = null;
            if (bt.Has(BlockTableRecord.ModelSpace))
                foreach (ObjectId id in Get<BlockTableRecord>(bt[BlockTableRecord.ModelSpace]))
                {
                    var b = Get<Entity>(id)?.Bounds;
                    if (b == null) continue;
                    var e = all ?? b.Value;
                    e.AddExtents(b.Value);
                    all = e;
                }
            if (all != null) { Extmin = all.Value.MinPoint; Extmax = all.Value.MaxPoint; }
        }

        static readonly Dictionary<string, Database> saved = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Writes the drawing's file (a placeholder: the drawing itself stays in this process) so it can be opened by path.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            string full = Path.GetFullPath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, "AutoCAD stand-in drawing\n");
            Filename = full;
            lock (saved) saved[full] = this;
        }

        internal static Database Load(string fileName)
        {
            Database db;
            lock (saved)
                if (saved.TryGetValue(Path.GetFullPath(fileName), out db))
                    return db;
            throw new FileNotFoundException("not a drawing saved in this session", fileName);
        }

        public void Dispose() { }
    }

    public class DatabaseSummaryInfo
    {
        public string Title { get; set; } = "";
        public string RevisionNumber { get; set; } = "";
    }

    public class TransactionManager
    {
        readonly Database db;
        internal TransactionManager(Database db) { this.db = db; }
        public Transaction StartTransaction() { return new Transaction(db); }
    }

    public class Transaction : IDisposable
    {
        readonly Database db;
        internal Transaction(Database db) { this.db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode) { return GetObject(id, mode, false); }

        /// <summary>
        /// The OpenMode is ignored, so every object comes back changeable, whereas AutoCAD enforces
        /// ForRead and throws eNotOpenForWrite on a change. A null or erased id raises
        /// InvalidOperationException here rather than AutoCAD's Runtime.Exception.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            var obj = id.db == null ? null : id.db.Find(id.handle);
            if (obj == null || (obj.IsErased && !openErased))
                throw new InvalidOperationException("eNullObjectId or erased object " + id);
            return obj;
        }

        /// <summary>
        /// This does nothing, because objects already join the database in AppendEntity, SetAt or
        /// SymbolTable.Add. AutoCAD needs this call to tie a new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        /// <summary>
        /// Commit, Abort and Dispose are all empty, so every change takes effect at once and is
        /// never rolled back. In AutoCAD, Abort, or Dispose without Commit, undoes the
        /// transaction's changes.
        /// </summary>
        public void Abort() { }
        public void Dispose() { }
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();
        readonly List<DBObject> pending = new List<DBObject>();

        public ObjectId SetAt(string key, DBObject value)
        {
            entries.RemoveAll(e => e.Key == key);
            if (db == null) { pending.Add(value); entries.Add(new DBDictionaryEntry(key, ObjectId.Null)); return ObjectId.Null; }
            var id = db.Add(value);
            value.ownerId = ObjectId;
            entries.Add(new DBDictionaryEntry(key, id));
            return id;
        }

        public bool Contains(string key) { return entries.Any(e => e.Key == key); }
        /// <summary>
        /// Keys are matched case-sensitively here, and a missing key throws
        /// InvalidOperationException from First. AutoCAD's dictionary keys are case-insensitive,
        /// and a missing key throws its Runtime.Exception with eKeyNotFound.
        /// </summary>
        public ObjectId GetAt(string key) { return entries.First(e => e.Key == key).Value; }
        public int Count { get { return entries.Count; } }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() { return entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        readonly List<SymbolTableRecord> records = new List<SymbolTableRecord>();

        public ObjectId Add(SymbolTableRecord record)
        {
            // A duplicate name throws ArgumentException here, and a missing name in the indexer
            // throws KeyNotFoundException. AutoCAD throws its Runtime.Exception with
            // eDuplicateRecordName and eKeyNotFound instead.
            if (Has(record.Name)) throw new ArgumentException("eDuplicateRecordName " + record.Name);
            records.Add(record);
            record.ownerId = ObjectId;
            return db.Add(record);
        }

        public bool Has(string name) { return records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)); }
        public ObjectId this[string name]
        {
            get
            {
                var r = records.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (r == null) throw new KeyNotFoundException("eKeyNotFound " + name);
                return r.ObjectId;
            }
        }
        public IEnumerator<ObjectId> GetEnumerator() { return records.Select(r => r.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class ViewportTable : SymbolTable { }
    public class ViewportTableRecord : SymbolTableRecord { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsHidden { get; set; }
        public bool IsFrozen { get; set; }
    }

    /// <summary>A block: model space, paper space or a named block definition, holding its entities.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        readonly List<Entity> entities = new List<Entity>();

        public Point3d Origin { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(entity);
            entity.ownerId = ObjectId;
            return db.Add(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator() { return entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A saved view; also what the editor reports as the current view.</summary>
    public class ViewTableRecord : SymbolTableRecord
    {
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 10;
        public double Width { get; set; } = 10;
        public double ViewTwist { get; set; }
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
        public int TabOrder { get; set; }
    }

    /// <summary>The active document's layouts: which one is current, and new ones.</summary>
    public class LayoutManager
    {
        readonly Func<Database> database;
        readonly Dictionary<Database, string> current = new Dictionary<Database, string>();
        LayoutManager(Func<Database> database) { this.database = database; }

        public static LayoutManager Current { get; } = new LayoutManager(() => HostApplicationServices.WorkingDatabase);

        public string CurrentLayout
        {
            get { string name; return current.TryGetValue(database(), out name) ? name : "Model"; }
            set
            {
                var db = database();
                if (!db.Get<DBDictionary>(db.LayoutDictionaryId).Contains(value))
                    throw new ArgumentException("eInvalidInput: no layout " + value);
                current[db] = value;
            }
        }

        /// <summary>A new paper space layout with its own block.</summary>
        public ObjectId CreateLayout(string name)
        {
            var db = database();
            var bt = db.Get<BlockTable>(db.BlockTableId);
            var btr = new BlockTableRecord { Name = PaperSpaceName(bt) };
            bt.Add(btr);
            var layouts = db.Get<DBDictionary>(db.LayoutDictionaryId);
            return layouts.SetAt(name, new Layout { LayoutName = name, BlockTableRecordId = btr.ObjectId, TabOrder = layouts.Count });
        }

        static string PaperSpaceName(BlockTable bt)
        {
            for (int i = 0; ; i++)
                if (!bt.Has(BlockTableRecord.PaperSpace + i)) return BlockTableRecord.PaperSpace + i;
        }

        public ObjectId GetLayoutId(string name)
        {
            var db = database();
            return db.Get<DBDictionary>(db.LayoutDictionaryId).GetAt(name);
        }
    }

    public struct Extents3d
    {
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }

        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }

        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            Extents3d? e = null;
            foreach (var p in points)
            {
                var x = e ?? new Extents3d(p, p);
                x.AddPoint(p);
                e = x;
            }
            return e;
        }
    }

    public struct Extents2d
    {
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
    }

    public struct Scale3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Scale3d(double s) : this(s, s, s) { }
    }

    public class HostApplicationServices
    {
        static Database working;

        /// <summary>The drawing commands work on: the one set, else the active document's.</summary>
        public static Database WorkingDatabase
        {
            get { return working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database; }
            set { working = value; }
        }

        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        /// <summary>The full path of a file named relative to the drawing's folder or the current one.</summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            // Only the given path and then the drawing's own folder are tried, and failure throws
            // FileNotFoundException. AutoCAD also searches its support file search path and throws
            // its own Runtime.Exception.
            if (File.Exists(fileName)) return Path.GetFullPath(fileName);
            if (database != null && !string.IsNullOrEmpty(database.Filename))
            {
                string near = Path.Combine(Path.GetDirectoryName(database.Filename), Path.GetFileName(fileName));
                if (File.Exists(near)) return near;
            }
            throw new FileNotFoundException("eFileNotFound", fileName);
        }
    }

    public static class UnitsConverter
    {
        static double Meters(UnitsValue u)
        {
            switch (u)
            {
                case UnitsValue.Inches: return 0.0254;
                case UnitsValue.Feet: return 0.3048;
                case UnitsValue.Miles: return 1609.344;
                case UnitsValue.Millimeters: return 0.001;
                case UnitsValue.Centimeters: return 0.01;
                case UnitsValue.Meters: return 1;
                case UnitsValue.Kilometers: return 1000;
                case UnitsValue.MicroInches: return 0.0254e-6;
                case UnitsValue.Mils: return 0.0254e-3;
                case UnitsValue.Yards: return 0.9144;
                case UnitsValue.Angstroms: return 1e-10;
                case UnitsValue.Nanometers: return 1e-9;
                case UnitsValue.Microns: return 1e-6;
                case UnitsValue.Decimeters: return 0.1;
                default: return 1;
            }
        }

        /// <summary>The factor that turns a length in "from" units into "to" units.</summary>
        public static double GetConversionFactor(UnitsValue from, UnitsValue to) { return Meters(from) / Meters(to); }
    }

    // ---------------------------------------------------------------- entities

    public class Entity : DBObject
    {
        string layer = "0";
        ObjectId materialId;

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public EntityColor EntityColor { get { return Color.EntityColor; } }
        public short ColorIndex { get { return Color.ColorIndex; } set { Color = Color.FromColorIndex(ColorMethod.ByAci, value); } }
        public bool Visible { get; set; } = true;
        public CollisionType CollisionType { get; set; } = CollisionType.Solid;
        public Mapper MaterialMapper { get; set; }

        public string Layer
        {
            get { return layer; }
            set { if (db != null) LayerIdIn(db, value); layer = value; }
        }

        public ObjectId LayerId { get { return db == null ? ObjectId.Null : LayerIdIn(db, layer); } }

        static ObjectId LayerIdIn(Database db, string name) { return db.Get<LayerTable>(db.LayerTableId)[name]; }

        /// <summary>The material by its dictionary entry name.</summary>
        public string Material
        {
            get { return materialId.IsNull ? "ByLayer" : db.Get<Material>(materialId).Name; }
            set
            {
                var dict = db.Get<DBDictionary>(db.MaterialDictionaryId);
                materialId = dict.GetAt(value);
            }
        }
        public ObjectId MaterialId { get { return materialId; } set { materialId = value; } }

        /// <summary>The name of the block the entity belongs to (*Model_Space, *Paper_Space or a block's).</summary>
        public string BlockName { get { return ownerId.IsNull ? "" : db.Get<BlockTableRecord>(ownerId).Name; } }

        public virtual Extents3d? Bounds { get { return null; } }

        /// <summary>
        /// The base does nothing, so Arc, Polyline, Polyline3d, Face, Region, Light and the other
        /// types without an override stay where they are. AutoCAD transforms every entity type.
        /// </summary>
        public virtual void TransformBy(Matrix3d transform) { }

        /// <summary>The simpler entities the entity is made of (a block reference: its block's, transformed).</summary>
        public virtual void Explode(DBObjectCollection entitySet) { }

        /// <summary>Sets the traits the host sets before an entity draws: its material.</summary>
        protected void SetTraits(SubEntityTraits traits)
        {
            if (!materialId.IsNull) traits.Material = materialId;
        }

        internal override void OnAdded() { if (db != null) LayerIdIn(db, layer); }
    }

    public abstract class Curve : Entity
    {
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
    }

    public class Line : Curve
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public override Extents3d? Bounds { get { return Extents3d.Of(new[] { StartPoint, EndPoint, StartPoint + Normal * Thickness, EndPoint + Normal * Thickness }); } }
        public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        protected override bool SubWorldDraw(WorldDraw wd) { return wd.Geometry.WorldLine(StartPoint, EndPoint); }
        protected override void SubViewportDraw(ViewportDraw vd) { vd.Geometry.WorldLine(StartPoint, EndPoint); }
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        /// <summary>
        /// The box spans ±Radius on all three axes whatever the normal, so a circle lying in the XY
        /// plane still gets a depth of 2·Radius. AutoCAD gives the circle's planar extents.
        /// </summary>
        public override Extents3d? Bounds
        {
            get
            {
                var r = new Vector3d(Radius, Radius, Radius);
                return Extents3d.Of(new[] { Center - r, Center + r + Normal * Thickness });
            }
        }
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
        protected override bool SubWorldDraw(WorldDraw wd) { return wd.Geometry.Circle(Center, Radius, Normal); }
        protected override void SubViewportDraw(ViewportDraw vd) { vd.Geometry.Circle(Center, Radius, Normal); }
    }

    public class Arc : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        /// <summary>
        /// The box covers the whole circle rather than only the arc's span. This Arc also has no
        /// TransformBy or viewport drawing of its own.
        /// </summary>
        public override Extents3d? Bounds
        {
            get
            {
                var r = new Vector3d(Radius, Radius, Radius);
                return Extents3d.Of(new[] { Center - r, Center + r + Normal * Thickness });
            }
        }
        protected override bool SubWorldDraw(WorldDraw wd)
        {
            var start = new Vector3d(Math.Cos(StartAngle), Math.Sin(StartAngle), 0);
            return wd.Geometry.CircularArc(Center, Radius, Normal, start, EndAngle - StartAngle, ArcType.ArcSimple);
        }
    }

    /// <summary>Lightweight polyline: 2D vertices at an elevation, in the plane of its normal.</summary>
    public class Polyline : Curve
    {
        readonly List<Point2d> vertices = new List<Point2d>();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices { get { return vertices.Count; } }

        /// <summary>
        /// Bulge and both widths are dropped, so every segment is straight and has no width.
        /// AutoCAD keeps these values per vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth) { vertices.Insert(index, point); }

        public Point3d GetPoint3dAt(int index)
        {
            var p = vertices[index];
            return new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
        }

        public override Extents3d? Bounds { get { return Extents3d.Of(Enumerable.Range(0, vertices.Count).Select(GetPoint3dAt)); } }
        protected override bool SubWorldDraw(WorldDraw wd) { return wd.Geometry.Polyline(this, 0, Closed ? vertices.Count : vertices.Count - 1); }
        protected override void SubViewportDraw(ViewportDraw vd) { vd.Geometry.Polyline(this, 0, Closed ? vertices.Count : vertices.Count - 1); }
    }

    public class PolylineVertex3d : Entity
    {
        public Point3d Position { get; set; }
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        protected override string DxfName { get { return "VERTEX"; } }
    }

    /// <summary>3D polyline: its vertices are objects of their own, enumerated by id.</summary>
    public class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        readonly List<PolylineVertex3d> vertices = new List<PolylineVertex3d>();
        public Poly3dType PolyType { get; }
        public bool Closed { get; set; }

        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
        {
            PolyType = type;
            Closed = closed;
            foreach (var p in vertices) this.vertices.Add(new PolylineVertex3d(p));
        }

        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            vertices.Add(vertex);
            return db == null ? ObjectId.Null : db.Add(vertex);
        }

        internal IEnumerable<Point3d> Points { get { return vertices.Select(v => v.Position); } }

        internal override void OnAdded()
        {
            base.OnAdded();
            foreach (var v in vertices) { db.Add(v); v.ownerId = ObjectId; }
        }

        protected override string DxfName { get { return "POLYLINE"; } }
        public override Extents3d? Bounds { get { return Extents3d.Of(Points); } }
        protected override bool SubWorldDraw(WorldDraw wd) { return wd.Geometry.Polyline(new Point3dCollection(Points.ToArray()), Normal, IntPtr.Zero); }
        protected override void SubViewportDraw(ViewportDraw vd) { vd.Geometry.Polyline(new Point3dCollection(Points.ToArray()), Normal, IntPtr.Zero); }
        public IEnumerator<ObjectId> GetEnumerator() { return vertices.Select(v => v.ObjectId).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Spline : Curve
    {
        public Point3dCollection FitPoints { get; } = new Point3dCollection();
        public override Extents3d? Bounds { get { return Extents3d.Of(FitPoints); } }
    }

    /// <summary>Shared by the entities made of planar polygons (faces, regions, solids): draws them as one shell.</summary>
    public abstract class FacetedEntity : Entity
    {
        internal abstract IList<Point3d[]> Faces { get; }

        public override Extents3d? Bounds { get { return Extents3d.Of(Faces.SelectMany(f => f)); } }

        protected override bool SubWorldDraw(WorldDraw wd)
        {
            SetTraits(wd.SubEntityTraits);
            var points = new Point3dCollection();
            var faces = new IntegerCollection();
            foreach (var face in Faces)
            {
                faces.Add(face.Length);
                foreach (var p in face)
                {
                    int i = points.IndexOf(p);
                    if (i < 0) { i = points.Count; points.Add(p); }
                    faces.Add(i);
                }
            }
            return wd.Geometry.Shell(points, faces, null, null, null, false);
        }
    }

    /// <summary>3DFACE: three or four corners (the fourth equal to the third for a triangle).</summary>
    public class Face : FacetedEntity
    {
        readonly Point3d[] corners;
        /// <summary>
        /// The four edge-visibility flags are ignored; AutoCAD stores them with the face.
        /// </summary>
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3) { corners = new[] { p0, p1, p2, p3 }; }
        public Point3d GetVertexAt(short index) { return corners[index]; }
        internal override IList<Point3d[]> Faces { get { return new[] { corners[3] == corners[2] ? corners.Take(3).ToArray() : corners }; } }
        protected override string DxfName { get { return "3DFACE"; } }
    }

    public class PolyFaceMesh : Entity
    {
    }

    /// <summary>A planar area bounded by a closed curve.</summary>
    public class Region : FacetedEntity
    {
        internal Point3d[] Boundary { get; private set; }
        public Vector3d Normal { get; private set; }

        /// <summary>One region for each closed curve of the set (closed polylines and circles).</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var regions = new DBObjectCollection();
            foreach (DBObject o in curveSegments)
            {
                Point3d[] pts = null;
                if (o is Polyline3d && ((Polyline3d)o).Closed) pts = ((Polyline3d)o).Points.ToArray();
                else if (o is Polyline && ((Polyline)o).Closed) pts = Enumerable.Range(0, ((Polyline)o).NumberOfVertices).Select(((Polyline)o).GetPoint3dAt).ToArray();
                else if (o is Circle)
                {
                    var c = (Circle)o;
                    var m = Matrix3d.PlaneToWorld(c.Normal);
                    // A circle becomes a 32-sided polygon, so its region's Area falls a little
                    // short of the exact value. For Radius 1, Area gives 16·sin(π/16)·2 ≈ 3.1214
                    // instead of π ≈ 3.1416, while AutoCAD's region is exact.
                    pts = Enumerable.Range(0, 32).Select(i => c.Center + new Vector3d(Math.Cos(i * Math.PI / 16) * c.Radius, Math.Sin(i * Math.PI / 16) * c.Radius, 0).TransformBy(m)).ToArray();
                }
                // Each object must be closed by itself, so a loop made of separate lines or arcs
                // throws here. AutoCAD joins end-connected curves into one region.
                if (pts == null || pts.Length < 3)
                    throw new ArgumentException("eInvalidInput: not a closed curve");
                var n = (pts[1] - pts[0]).CrossProduct(pts[2] - pts[0]);
                if (n.IsZeroLength()) throw new ArgumentException("eDegenerateGeometry");
                regions.Add(new Region { Boundary = pts, Normal = n.GetNormal() });
            }
            return regions;
        }

        internal override IList<Point3d[]> Faces { get { return new[] { Boundary }; } }
        public double Area
        {
            get
            {
                var sum = new Vector3d();
                for (int i = 0; i < Boundary.Length; i++)
                    sum += Boundary[i].GetAsVector().CrossProduct(Boundary[(i + 1) % Boundary.Length].GetAsVector());
                return Math.Abs(sum.DotProduct(Normal)) / 2;
            }
        }
    }

    /// <summary>A closed solid kept as its planar faces.</summary>
    public class Solid3d : FacetedEntity
    {
        List<Point3d[]> faces = new List<Point3d[]>();
        internal override IList<Point3d[]> Faces { get { return faces; } }
        protected override string DxfName { get { return "3DSOLID"; } }

        /// <summary>A box of the given sizes centred at the origin.</summary>
        public void CreateBox(double xLen, double yLen, double zLen)
        {
            double x = xLen / 2, y = yLen / 2, z = zLen / 2;
            var bottom = new[] { new Point3d(-x, -y, -z), new Point3d(-x, y, -z), new Point3d(x, y, -z), new Point3d(x, -y, -z) };
            Prism(bottom, new Vector3d(0, 0, zLen));
        }

        /// <summary>The region swept along its normal by height (no taper).</summary>
        public void Extrude(Region region, double height, double taperAngle)
        {
            Prism(region.Boundary, region.Normal * height);
        }

        void Prism(Point3d[] bottom, Vector3d up)
        {
            faces = new List<Point3d[]>();
            var top = bottom.Select(p => p + up).ToArray();
            faces.Add(bottom.Reverse().ToArray());
            faces.Add(top);
            for (int i = 0; i < bottom.Length; i++)
            {
                int j = (i + 1) % bottom.Length;
                faces.Add(new[] { bottom[i], bottom[j], top[j], top[i] });
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            faces = faces.Select(f => f.Select(p => p.TransformBy(transform)).ToArray()).ToList();
        }
    }

    /// <summary>An insert of a block: drawn as its block's entities under the insertion transform.</summary>
    public class BlockReference : Entity
    {
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }

        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public string Name { get { return db.Get<BlockTableRecord>(BlockTableRecord).Name; } }
        protected override string DxfName { get { return "INSERT"; } }

        public Matrix3d BlockTransform
        {
            get
            {
                var scale = new Matrix3d(new double[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale;
            }
        }

        IEnumerable<Entity> BlockEntities
        {
            get { var btr = db.Get<BlockTableRecord>(BlockTableRecord); return btr.Select(id => db.Get<Entity>(id)); }
        }

        public override Extents3d? Bounds
        {
            get
            {
                var m = BlockTransform;
                Extents3d? all = null;
                foreach (var e in BlockEntities)
                {
                    var b = e.Bounds;
                    if (b == null) continue;
                    var min = b.Value.MinPoint; var max = b.Value.MaxPoint;
                    var corners = new[] { min, max, new Point3d(min.X, min.Y, max.Z), new Point3d(min.X, max.Y, min.Z), new Point3d(max.X, min.Y, min.Z),
                        new Point3d(max.X, max.Y, min.Z), new Point3d(max.X, min.Y, max.Z), new Point3d(min.X, max.Y, max.Z) }.Select(p => p.TransformBy(m));
                    var t = Extents3d.Of(corners).Value;
                    if (all != null) t.AddExtents(all.Value);
                    all = t;
                }
                return all;
            }
        }

        protected override bool SubWorldDraw(WorldDraw wd)
        {
            wd.Geometry.PushModelTransform(BlockTransform);
            wd.Geometry.Draw(db.Get<BlockTableRecord>(BlockTableRecord));
            wd.Geometry.PopModelTransform();
            return true;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var e in BlockEntities)
            {
                var copy = (Entity)e.MemberwiseCopy();
                copy.TransformBy(BlockTransform);
                entitySet.Add(copy);
            }
        }
    }

    public class Light : Entity
    {
        public string Name { get; set; }
        public DrawableType LightType { get; set; } = DrawableType.PointLight;
        public Point3d Position { get; set; }
        public Point3d TargetLocation { get; set; }
        public double Intensity { get; set; } = 1;
        public double LampColorTemp { get; set; } = 3600;
        public double HotspotAngle { get; set; } = Math.PI / 4;
        public Color LightColor { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        protected override string DxfName { get { return "LIGHT"; } }
        public override Extents3d? Bounds { get { return new Extents3d(Position, Position); } }

        /// <summary>The colour the light casts.</summary>
        public Color ResultingColor() { return LightColor; }
    }

    public class PointCloudDefEx : DBObject
    {
        public string SourceFileName { get; set; }
        public long totalPointsCount { get; set; }
        protected override string DxfName { get { return "ACDBPOINTCLOUDDEFEX"; } }
    }

    public class PointCloudEx : Entity
    {
        public string ActiveFileName { get; set; }
        public ObjectId PointCloudDefExId { get; set; }
        public Extents3d NativeExtents { get; set; }
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        protected override string DxfName { get { return "ACDBPOINTCLOUDEX"; } }
        public override Extents3d? Bounds { get { return NativeExtents; } }
    }

    /// <summary>A render material (kept in the drawing's material dictionary).</summary>
    public class Material : DBObject
    {
        public string Name { get; set; }
        public MaterialDiffuseComponent Diffuse { get; set; } = new MaterialDiffuseComponent(new MaterialColor(Method.UseCurrent, 1, new EntityColor(255, 255, 255)), null);
        public MaterialMap Bump { get; set; } = new MaterialMap(Source.File, null, 0, null);
        public MaterialOpacityComponent Opacity { get; set; } = new MaterialOpacityComponent(1, null);
        public double Reflectivity { get; set; }
    }

    static class Copying
    {
        /// <summary>A detached copy of an entity (not in any database).</summary>
        internal static DBObject MemberwiseCopy(this Entity e)
        {
            var copy = (DBObject)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(e, null);
            copy.db = null;
            copy.handle = 0;
            copy.ownerId = ObjectId.Null;
            return copy;
        }
    }
}
