// Stand-in for the Navisworks host's .NET API (Autodesk.Navisworks.Api): the document a test builds in
// memory (models, their item trees with properties and triangle geometry, saved viewpoints, sheets, grids).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;

namespace Autodesk.Navisworks.Api
{
    /// <summary>The running host: one main document (ActiveDocument is the same one).</summary>
    public static class Application
    {
        static Document mainDocument;
        /// <summary>The open document; opening another one raises ActiveDocumentChanged.</summary>
        public static Document MainDocument
        {
            get { return mainDocument; }
            // Settable here so a test can open a document, unlike Navisworks, where MainDocument
            // is read-only. Every set raises ActiveDocumentChanged, including a set to the same
            // document or to null.
            set { mainDocument = value; ActiveDocumentChanged?.Invoke(null, EventArgs.Empty); }
        }
        public static event EventHandler<EventArgs> ActiveDocumentChanged;
        public static Document ActiveDocument => MainDocument;
        public static ApplicationVersion Version { get; } = new ApplicationVersion();
    }

    public class ApplicationVersion
    {
        /// <summary>
        /// Fixed at API 16.0 in this stub, whatever host a test imitates; in Navisworks the version
        /// comes from the running host.
        /// </summary>
        public int ApiMajor => 16;
        public int ApiMinor => 0;
    }

    public class Document : IDisposable
    {
        public string FileName { get; set; } = "";
        public string Title { get; set; } = "";
        public Units Units { get; set; } = Units.Meters;
        public DocumentModels Models { get; }
        public DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentSavedViewpoints();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
        public View ActiveView { get; }
        /// <summary>The document's info; its children are the sheets (open sheets and viewpoint sheets).</summary>
        public DocumentInfo DocumentInfo { get; } = new DocumentInfo();
        public DocumentGrids Grids { get; } = new DocumentGrids();
        public DocumentClash Clash { get; } = new DocumentClash();
        public SheetInfo ActiveSheet { get; private set; }
        public bool IsClear => Models.Count == 0;

        public Document()
        {
            Models = new DocumentModels(this);
            ActiveView = new View(this);
        }

        public DocumentClash GetClash() => Clash;

        /// <summary>Adds a sheet; the first one added is the active sheet.</summary>
        public SheetInfo AddSheet(SheetInfo sheet)
        {
            DocumentInfo.Children.Add(sheet);
            if (ActiveSheet == null) ActiveSheet = sheet;
            return sheet;
        }

        public void SetActiveSheet(string sheetId)
        {
            var sheet = DocumentInfo.Children.OfType<SheetInfo>().FirstOrDefault(s => s.Id == sheetId);
            if (sheet == null)
                throw new ArgumentException("The sheet is not in the document");
            ActiveSheet = sheet;
        }

        public BoundingBox3D GetBoundingBox(bool ignoreHidden)
        {
            var box = new BoundingBox3D();
            foreach (var root in Models.RootItems)
                foreach (var item in root.DescendantsAndSelf)
                    if (item.HasGeometry && !(ignoreHidden && item.IsHidden))
                        box = box.Extend(item.BoundingBox());
            return box;
        }

        /// <summary>Renders the current view: a picture of the asked size (nothing is drawn here).</summary>
        public System.Drawing.Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, int options) => GenerateImage(style, width, height);

        /// <summary>
        /// Nothing is rendered in this stub. Both overloads return a plain white bitmap of the
        /// asked size, and the style and options arguments are ignored.
        /// </summary>
        public System.Drawing.Bitmap GenerateImage(ImageGenerationStyle style, int width, int height)
        {
            var bmp = new System.Drawing.Bitmap(width, height);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.Clear(System.Drawing.Color.White);
            return bmp;
        }

        /// <summary>Saves the document; the stand-in records the file name it was saved under.</summary>
        public bool TrySaveFile(string fileName)
        {
            // Writes a short text marker instead of an NWD file. The call gives true whenever
            // File.WriteAllText succeeds; a write failure surfaces as that call's exception.
            System.IO.File.WriteAllText(fileName, "NWD " + Title);
            SavedFiles.Add(fileName);
            return true;
        }
        public List<string> SavedFiles { get; } = new List<string>();

        /// <summary>
        /// Empty in this stub, so disposing releases nothing and the document stays usable
        /// afterwards.
        /// </summary>
        public void Dispose() { }
    }

    public enum ImageGenerationStyle { Scene, SceneAndOverlay }

    public class DocumentInfo : GroupItem
    {
    }

    public class DocumentModels : IEnumerable<Model>
    {
        readonly Document doc;
        readonly List<Model> models = new List<Model>();
        internal DocumentModels(Document doc) { this.doc = doc; }
        public int Count => models.Count;
        public Model this[int i] => models[i];
        public ModelItemEnumerableCollection RootItems => new ModelItemEnumerableCollection(models.Select(m => m.RootItem));
        public Model First => models.FirstOrDefault();

        /// <summary>Appends a model (what opening or appending a file does): its root item is the file's partition.</summary>
        public Model Add(Model model)
        {
            if (string.IsNullOrEmpty(model.RootItem.ClassName))
            {
                model.RootItem.ClassName = "LcOaPartition";
                model.RootItem.ClassDisplayName = "File";
            }
            model.RootItem.SetModel(model);
            models.Add(model);
            return model;
        }

        /// <summary>Temporary overrides: kept on each item until reset.</summary>
        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color)
        {
            // These overrides are only stored on each item's TemporaryColor and
            // TemporaryTransparency. Nothing is redrawn, and the geometry's own colors stay as
            // they were.
            foreach (var i in items) i.TemporaryColor = color;
        }
        public void OverrideTemporaryTransparency(IEnumerable<ModelItem> items, double transparency)
        {
            foreach (var i in items) i.TemporaryTransparency = transparency;
        }
        public void ResetAllTemporaryMaterials()
        {
            foreach (var m in models)
                foreach (var i in m.RootItem.DescendantsAndSelf)
                {
                    i.TemporaryColor = null;
                    i.TemporaryTransparency = null;
                }
        }
        public IEnumerator<Model> GetEnumerator() => models.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => models.GetEnumerator();
    }

    public class Model
    {
        public string SourceFileName { get; set; } = "";
        public string FileName { get; set; } = "";
        public Guid Guid { get; set; } = Guid.NewGuid();
        public Guid SourceGuid { get; set; } = Guid.NewGuid();
        /// <summary>The file reader that made the model (e.g. "LcNwcLoaderPlugin:lcldrevit" for Revit).</summary>
        public string Creator { get; set; } = "";
        public Units Units { get; set; } = Units.Meters;
        public ModelItem RootItem { get; }
        public Transform3D Transform { get; set; } = new Transform3D();
        public Vector3D UpVector { get; set; } = new Vector3D(0, 0, 1);
        public Vector3D FrontVector { get; set; } = new Vector3D(0, -1, 0);
        public Vector3D RightVector { get; set; } = new Vector3D(1, 0, 0);
        public bool HasUpVector => UpVector != null && !UpVector.IsZero;
        public bool HasFrontVector => FrontVector != null && !FrontVector.IsZero;
        public Model(string sourceFileName, ModelItem root)
        {
            SourceFileName = FileName = sourceFileName;
            RootItem = root;
        }
    }

    public class ModelItem
    {
        readonly List<ModelItem> children = new List<ModelItem>();
        Model model;
        public string DisplayName { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string ClassDisplayName { get; set; } = "";
        public Guid InstanceGuid { get; set; } = Guid.Empty;
        public bool IsHidden { get; set; }
        public bool IsCollection { get; set; }
        public bool IsComposite { get; set; }
        public bool IsInsert { get; set; }
        public bool IsLayer { get; set; }
        public ModelItem Parent { get; private set; }
        /// <summary>Items that show the same geometry (instances) share this code; by default each item has its own.</summary>
        public int InstanceHashCode { get; set; }
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();
        public ModelGeometry Geometry { get; private set; }
        public Color TemporaryColor { get; internal set; }
        public double? TemporaryTransparency { get; internal set; }

        static int nextHash = 1;
        public ModelItem() { InstanceHashCode = nextHash++; }

        public ModelItem Add(ModelItem child)
        {
            child.Parent = this;
            children.Add(child);
            if (model != null) child.SetModel(model);
            return child;
        }

        internal void SetModel(Model m)
        {
            model = m;
            foreach (var c in children) c.SetModel(m);
        }

        /// <summary>Gives the item geometry: triangles in its local coordinates (x1,y1,z1, x2,..., 9 values each) under a transform.</summary>
        public ModelGeometry SetGeometry(double[] triangles, Transform3D transform = null, Color color = null, double transparency = 0)
        {
            Geometry = new ModelGeometry(this, triangles, transform ?? new Transform3D(), color ?? new Color(0.5, 0.5, 0.5), transparency);
            return Geometry;
        }

        public bool HasModel => model != null && model.RootItem == this;
        public Model Model => HasModel ? model : null;
        public bool HasGeometry => Geometry != null;
        public bool HasChildren => children.Count > 0;
        public ModelItemEnumerableCollection Children => new ModelItemEnumerableCollection(children);
        public ModelItemEnumerableCollection Descendants => new ModelItemEnumerableCollection(children.SelectMany(c => c.DescendantsAndSelf));
        public ModelItemEnumerableCollection DescendantsAndSelf => new ModelItemEnumerableCollection(new[] { this }.Concat(children.SelectMany(c => c.DescendantsAndSelf)));
        public ModelItemEnumerableCollection Ancestors => new ModelItemEnumerableCollection(Parent == null ? new ModelItem[0] : Parent.AncestorsAndSelf.ToArray());
        public ModelItemEnumerableCollection AncestorsAndSelf => new ModelItemEnumerableCollection(new[] { this }.Concat(Parent == null ? new ModelItem[0] : Parent.AncestorsAndSelf.ToArray()));
        public ModelItem Creator => null;
        internal Model OwnerModel => model;

        /// <summary>The transform of the item's model (the transform of the file it came from).</summary>
        public Transform3D Transform => model == null ? new Transform3D() : model.Transform;

        public ModelGeometry FindFirstGeometry() => DescendantsAndSelf.Select(i => i.Geometry).FirstOrDefault(g => g != null);

        public BoundingBox3D BoundingBox(bool ignoreHidden) => ignoreHidden && IsHidden ? new BoundingBox3D() : BoundingBox();

        public BoundingBox3D BoundingBox()
        {
            var box = new BoundingBox3D();
            foreach (var i in DescendantsAndSelf)
                if (i.Geometry != null) box = box.Extend(i.Geometry.BoundingBox);
            return box;
        }

        /// <summary>
        /// Holds only the item itself in this stub, even when other items share its
        /// InstanceHashCode.
        /// </summary>
        public IEnumerable<ModelItem> Instances => new[] { this };

        public override string ToString() => DisplayName;
    }

    [Flags]
    public enum PrimitiveTypes { None = 0, Triangles = 1, Lines = 2, Points = 4, SnapPoints = 8, Text = 16, Solids = 32 }

    public class ModelGeometry
    {
        public ModelItem Item { get; }
        /// <summary>Triangles in the item's local coordinates, 9 values each.</summary>
        public double[] Triangles { get; }
        public Transform3D ActiveTransform { get; }
        /// <summary>
        /// Each Original value is always the matching Active one in this stub. Temporary overrides
        /// live on the item, never on its geometry, so the two cannot differ here as they can in
        /// Navisworks.
        /// </summary>
        public Transform3D OriginalTransform => ActiveTransform;
        public Color ActiveColor { get; }
        public Color OriginalColor => ActiveColor;
        public double ActiveTransparency { get; }
        public double OriginalTransparency => ActiveTransparency;
        /// <summary>
        /// Every geometry here reports triangles only, in a single fragment.
        /// </summary>
        public PrimitiveTypes PrimitiveTypes => PrimitiveTypes.Triangles;
        public int PrimitiveCount => Triangles.Length / 9;
        public int FragmentCount => 1;
        internal ModelGeometry(ModelItem item, double[] triangles, Transform3D transform, Color color, double transparency)
        {
            Item = item; Triangles = triangles; ActiveTransform = transform; ActiveColor = color; ActiveTransparency = transparency;
        }
        public BoundingBox3D BoundingBox
        {
            get
            {
                var box = new BoundingBox3D();
                for (int i = 0; i + 2 < Triangles.Length; i += 3)
                {
                    var p = ActiveTransform.Apply(new Point3D(Triangles[i], Triangles[i + 1], Triangles[i + 2]));
                    box = box.Extend(new BoundingBox3D(p, p));
                }
                return box;
            }
        }
    }

    public class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        readonly List<ModelItem> items;
        public ModelItemEnumerableCollection(IEnumerable<ModelItem> items) { this.items = items.ToList(); }
        public int Count => items.Count;
        public ModelItem First => items.FirstOrDefault();
        public bool IsEmpty => items.Count == 0;
        public void CopyTo(ICollection<ModelItem> to) { foreach (var i in items) to.Add(i); }
        public IEnumerator<ModelItem> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ModelItemCollection : List<ModelItem>
    {
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) : base(items) { }
        public bool IsEmpty => Count == 0;
        public void AddRange(ModelItemEnumerableCollection items) { base.AddRange(items); }
        public ModelItem First => Count > 0 ? this[0] : null;
    }

    // ---- properties

    public enum VariantDataType { None, Double, Int32, Boolean, DisplayString, DateTime, DoubleLength, DoubleAngle, NamedConstant, IdentifierString, DoubleArea, DoubleVolume, Point3D, Point2D }

    public class NamedConstant
    {
        public int Value { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public NamedConstant(int value, string name) { Value = value; Name = DisplayName = name; }
    }

    /// <summary>A property value of one of the host's types.</summary>
    public class VariantData
    {
        readonly object value;
        public VariantDataType DataType { get; }
        VariantData(VariantDataType t, object v) { DataType = t; value = v; }
        public static VariantData FromDisplayString(string s) => new VariantData(VariantDataType.DisplayString, s);
        public static VariantData FromIdentifierString(string s) => new VariantData(VariantDataType.IdentifierString, s);
        public static VariantData FromDouble(double d) => new VariantData(VariantDataType.Double, d);
        public static VariantData FromDoubleLength(double d) => new VariantData(VariantDataType.DoubleLength, d);
        public static VariantData FromDoubleAngle(double d) => new VariantData(VariantDataType.DoubleAngle, d);
        public static VariantData FromDoubleArea(double d) => new VariantData(VariantDataType.DoubleArea, d);
        public static VariantData FromDoubleVolume(double d) => new VariantData(VariantDataType.DoubleVolume, d);
        public static VariantData FromInt32(int i) => new VariantData(VariantDataType.Int32, i);
        public static VariantData FromBoolean(bool b) => new VariantData(VariantDataType.Boolean, b);
        public static VariantData FromDateTime(DateTime d) => new VariantData(VariantDataType.DateTime, d);
        public static VariantData FromNamedConstant(NamedConstant c) => new VariantData(VariantDataType.NamedConstant, c);
        public static VariantData FromPoint3D(Point3D p) => new VariantData(VariantDataType.Point3D, p);
        public bool IsNone => DataType == VariantDataType.None;
        public bool IsDisplayString => DataType == VariantDataType.DisplayString;
        public bool IsIdentifierString => DataType == VariantDataType.IdentifierString;
        public bool IsDouble => DataType == VariantDataType.Double;
        public bool IsDoubleLength => DataType == VariantDataType.DoubleLength;
        public bool IsDoubleAngle => DataType == VariantDataType.DoubleAngle;
        public bool IsDoubleArea => DataType == VariantDataType.DoubleArea;
        public bool IsDoubleVolume => DataType == VariantDataType.DoubleVolume;
        public bool IsInt32 => DataType == VariantDataType.Int32;
        public bool IsBoolean => DataType == VariantDataType.Boolean;
        public bool IsDateTime => DataType == VariantDataType.DateTime;
        public bool IsNamedConstant => DataType == VariantDataType.NamedConstant;
        public bool IsPoint3D => DataType == VariantDataType.Point3D;
        public bool IsPoint2D => DataType == VariantDataType.Point2D;
        public static VariantData FromPoint2D(Point2D p) => new VariantData(VariantDataType.Point2D, p);
        public Point2D ToPoint2D() => (Point2D)value;
        public bool IsAnyDouble => IsDouble || IsDoubleLength || IsDoubleAngle || IsDoubleArea || IsDoubleVolume;
        public double ToAnyDouble() => Convert.ToDouble(value);
        public string ToDisplayString() => value is NamedConstant c ? c.DisplayName : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        public string ToIdentifierString() => ToDisplayString();
        public double ToDouble() => Convert.ToDouble(value);
        public double ToDoubleLength() => Convert.ToDouble(value);
        public double ToDoubleAngle() => Convert.ToDouble(value);
        public double ToDoubleArea() => Convert.ToDouble(value);
        public double ToDoubleVolume() => Convert.ToDouble(value);
        public int ToInt32() => Convert.ToInt32(value);
        public bool ToBoolean() => Convert.ToBoolean(value);
        public DateTime ToDateTime() => (DateTime)value;
        public NamedConstant ToNamedConstant() => (NamedConstant)value;
        public Point3D ToPoint3D() => (Point3D)value;
        public override string ToString() => DataType + ":" + ToDisplayString();
    }

    public class DataProperty
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public VariantData Value { get; set; }
        public DataProperty(string name, string displayName, VariantData value) { Name = name; DisplayName = displayName; Value = value; }
        public string CombinedName => Name;
    }

    public class DataPropertyCollection : List<DataProperty>
    {
        public DataProperty FindPropertyByDisplayName(string name) => Find(p => p.DisplayName == name);
        public DataProperty FindPropertyByName(string name) => Find(p => p.Name == name);
    }

    public class PropertyCategory
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public DataPropertyCollection Properties { get; } = new DataPropertyCollection();
        public PropertyCategory(string name, string displayName) { Name = name; DisplayName = displayName; }
        public string CombinedName => Name;
        public PropertyCategory Add(string name, VariantData value) { Properties.Add(new DataProperty(name, name, value)); return this; }
        public PropertyCategory Add(string name, string value) => Add(name, VariantData.FromDisplayString(value));
    }

    public class PropertyCategoryCollection : List<PropertyCategory>
    {
        public PropertyCategory FindCategoryByDisplayName(string name) => Find(c => c.DisplayName == name);
        public PropertyCategory FindCategoryByName(string name) => Find(c => c.Name == name);
        public DataProperty FindPropertyByDisplayName(string category, string property) => FindCategoryByDisplayName(category)?.Properties.FindPropertyByDisplayName(property);
        public DataProperty FindPropertyByName(string category, string property) => FindCategoryByName(category)?.Properties.FindPropertyByName(property);
        public PropertyCategory Add(string name) { var c = new PropertyCategory(name, name); Add(c); return c; }
    }

    public static class PropertyCategoryNames
    {
        public const string Item = "LcOaNode";
        public const string Geometry = "LcOaExGeometry";
    }

    public static class DataPropertyNames
    {
        public const string ItemType = "LcOaSceneBaseClassUserName";
        public const string ItemName = "LcOaSceneBaseUserName";
    }

    // ---- search

    public enum SearchLocations { Self, Descendants, DescendantsAndSelf }

    public class SearchCondition
    {
        readonly string category, property;
        VariantData equal;
        SearchCondition(string category, string property) { this.category = category; this.property = property; }
        /// <summary>
        /// Both factories build the same condition. Matches looks a property up by internal name
        /// first and then by display name, so the by-name and by-display-name searches find the
        /// same properties.
        /// </summary>
        public static SearchCondition HasPropertyByDisplayName(string category, string property) => new SearchCondition(category, property);
        public static SearchCondition HasPropertyByName(string category, string property) => new SearchCondition(category, property);
        public SearchCondition EqualValue(VariantData v) { return new SearchCondition(category, property) { equal = v }; }
        internal bool Matches(ModelItem item)
        {
            var p = item.PropertyCategories.FindPropertyByName(category, property) ?? item.PropertyCategories.FindPropertyByDisplayName(category, property);
            if (p == null) return false;
            return equal == null || p.Value.ToDisplayString() == equal.ToDisplayString();
        }
    }

    public class SearchSelection
    {
        internal bool all;
        internal List<ModelItem> items = new List<ModelItem>();
        public void SelectAll() { all = true; }
        public void CopyFrom(IEnumerable<ModelItem> from) { items = from.ToList(); all = false; }
    }

    public class Search
    {
        public bool PruneBelowMatch { get; set; } = true;
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();
        public SearchSelection Selection { get; } = new SearchSelection();
        public SearchLocations Locations { get; set; } = SearchLocations.DescendantsAndSelf;

        public ModelItemCollection FindAll(Document doc, bool ignoreHidden)
        {
            var starts = Selection.all ? doc.Models.RootItems.ToList() : Selection.items;
            var found = new ModelItemCollection();
            foreach (var s in starts)
                Walk(s, Locations != SearchLocations.Descendants, Locations != SearchLocations.Self, ignoreHidden, found);
            return found;
        }

        void Walk(ModelItem item, bool self, bool below, bool ignoreHidden, ModelItemCollection found)
        {
            if (ignoreHidden && item.IsHidden) return;
            bool match = self && SearchConditions.All(c => c.Matches(item));
            if (match) found.Add(item);
            if (!below || match && PruneBelowMatch) return;
            foreach (var c in item.Children)
                Walk(c, true, true, ignoreHidden, found);
        }
    }
}
