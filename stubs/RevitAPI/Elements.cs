// Stand-in for the Revit host's model (Autodesk.Revit.DB): a document holds its elements in memory, each with
// an id, category, parameters and geometry a test gives it; FilteredElementCollector queries them. Units are
// the host's internal feet; formatting of values goes through the document's Units. Written from the
// plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IComparable<ElementId>
    {
        public int IntegerValue { get; }
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) { IntegerValue = (int)category; }
        public ElementId(BuiltInParameter parameter) { IntegerValue = (int)parameter; }

        public static ElementId InvalidElementId => new ElementId(-1);

        public override bool Equals(object obj) => obj is ElementId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public int CompareTo(ElementId other) => IntegerValue.CompareTo(other.IntegerValue);
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        public ElementId Id { get; }
        public string Name { get; set; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public Category Parent { get; set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        public bool AllowsBoundParameters { get; set; } = true;
        public bool CanAddSubcategory { get; set; } = true;
        public Color LineColor { get; set; }
        public Material Material { get; set; }

        public Category(BuiltInCategory builtIn, string name) { Id = new ElementId(builtIn); Name = name; }
        public Category(ElementId id, string name) { Id = id; Name = name; }
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        protected readonly List<Category> items = new List<Category>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public void Insert(Category c) { if (!items.Contains(c)) items.Add(c); }
        public bool Contains(string name) => items.Any(c => c.Name == name);
        public Category get_Item(string name) => items.FirstOrDefault(c => c.Name == name);
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>The document's categories (Settings.Categories).</summary>
    public class Categories : CategoryNameMap
    {
        /// <summary>
        /// Holds only the categories of elements passed to Document.Add, so any other built-in
        /// category gives null; in Revit every category of the document is present.
        /// </summary>
        public Category get_Item(BuiltInCategory builtIn) => items.FirstOrDefault(c => c.Id.IntegerValue == (int)builtIn);
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum UnitType { UT_Undefined, UT_Number, UT_Length, UT_Area, UT_Volume, UT_Angle }
    public enum DisplayUnitType { DUT_UNDEFINED, DUT_GENERAL, DUT_METERS, DUT_CENTIMETERS, DUT_MILLIMETERS, DUT_DECIMAL_FEET, DUT_DECIMAL_INCHES, DUT_SQUARE_METERS, DUT_CUBIC_METERS, DUT_DECIMAL_DEGREES }
    public enum ParameterType { Invalid, Text, Integer, Number, Length, Area, Volume, YesNo, Material }
    public enum BuiltInParameterGroup { INVALID = -1, PG_IDENTITY_DATA, PG_CONSTRAINTS, PG_DIMENSIONS, PG_GEOMETRY, PG_MATERIALS, PG_PHASING, PG_GRAPHICS, PG_TEXT, PG_DATA, PG_LIGHT_PHOTOMETRICS, PG_GENERAL }

    public class Definition
    {
        public string Name { get; }
        public ParameterType ParameterType { get; set; }
        public UnitType UnitType { get; set; }
        public BuiltInParameterGroup ParameterGroup { get; set; } = BuiltInParameterGroup.PG_IDENTITY_DATA;
        public Definition(string name) { Name = name; }
    }

    /// <summary>A named value of an element, stored as the host stores it (doubles in feet, ids, integers, text).</summary>
    public class Parameter
    {
        object value;
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public ElementId Id { get; }
        public BuiltInParameter BuiltIn { get; }
        public bool IsReadOnly { get; set; }

        public Parameter(string name, StorageType storageType, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID, UnitType unitType = UnitType.UT_Undefined)
        {
            Definition = new Definition(name) { UnitType = unitType, ParameterType = ToParameterType(storageType, unitType) };
            StorageType = storageType;
            BuiltIn = builtIn;
            Id = new ElementId(builtIn);
            this.value = value;
        }

        static ParameterType ToParameterType(StorageType st, UnitType ut)
        {
            switch (st)
            {
                case StorageType.String: return ParameterType.Text;
                case StorageType.Integer: return ParameterType.Integer;
                case StorageType.Double: return ut == UnitType.UT_Length ? ParameterType.Length : ut == UnitType.UT_Area ? ParameterType.Area : ut == UnitType.UT_Volume ? ParameterType.Volume : ParameterType.Number;
            }
            return ParameterType.Invalid;
        }

        public bool HasValue => value != null;
        public double AsDouble() => value is double d ? d : 0;
        public int AsInteger() => value is int i ? i : 0;
        public string AsString() => value as string;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Gives the raw stored value as text, with no unit conversion, whereas Revit formats the
        /// value in the document's display units.
        /// </summary>
        public string AsValueString() => value?.ToString();
        /// <summary>
        /// Each Set stores any value whatever the parameter's storage type and returns true, even
        /// when IsReadOnly is set or no transaction is open; Revit checks both the storage type and
        /// the read-only state.
        /// </summary>
        public bool Set(double v) { value = v; return true; }
        public bool Set(int v) { value = v; return true; }
        public bool Set(string v) { value = v; return true; }
        public bool Set(ElementId v) { value = v; return true; }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        readonly List<Parameter> items;
        public ParameterSet(List<Parameter> items) { this.items = items; }
        public int Size => items.Count;
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ParameterMap : IEnumerable<Parameter>
    {
        readonly List<Parameter> items;
        public ParameterMap(List<Parameter> items) { this.items = items; }
        public int Size => items.Count;
        public bool Contains(string name) => items.Any(p => p.Definition.Name == name);
        public Parameter this[string name] => items.FirstOrDefault(p => p.Definition.Name == name);
        public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }

    /// <summary>An element of a document: id, category, parameters and the triangles the export hands over.</summary>
    public class Element
    {
        internal readonly List<Parameter> parameters = new List<Parameter>();
        string name;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public virtual string Name { get => name; set => name = value; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; }
        public Location Location { get; set; }
        public bool IsValidObject => Document != null;
        public bool ViewSpecific { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Faces of the element's own geometry, each with its material (what the export sends as OnMaterial + OnPolymesh).</summary>
        public List<KeyValuePair<ElementId, PolymeshTopology>> Geometry { get; } = new List<KeyValuePair<ElementId, PolymeshTopology>>();
        /// <summary>Box per view, or the model box under the null key.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public ParameterSet Parameters => new ParameterSet(parameters);
        public ParameterMap ParametersMap => new ParameterMap(parameters);

        public Parameter AddParameter(Parameter p) { parameters.Add(p); return p; }
        public Parameter get_Parameter(BuiltInParameter builtIn) => parameters.FirstOrDefault(p => p.BuiltIn == builtIn && builtIn != BuiltInParameter.INVALID);
        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => parameters.Where(p => p.Definition.Name == name).ToList();
        public ElementId GetTypeId() => TypeId;
        /// <summary>
        /// The view is ignored, so every view, null included, gets the same box; Revit gives a box
        /// for the view or null where the element is not shown in it.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public ExternalFileReference ExternalFileReference { get; set; }
        public ExternalFileReference GetExternalFileReference() => ExternalFileReference;
        /// <summary>
        /// returnPaintMaterials is ignored; only the materials of the element's own Geometry faces
        /// are returned.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => Geometry.Select(g => g.Key).Distinct().ToList();
    }

    public class ElementType : Element
    {
        public string FamilyName { get; set; }
    }

    public class FamilySymbol : ElementType { }

    public partial class FamilyInstance : Element
    {
        /// <summary>The light the instance's family carries (lighting fixtures), or null.</summary>
        public Lighting.LightType Light { get; set; }
        /// <summary>The RPC content (people, plants...) the instance shows, or null.</summary>
        public Visual.Asset RpcAsset { get; set; }
        public FamilySymbol Symbol { get; set; }
        /// <summary>Where the symbol's geometry is placed in the model.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
        public Transform GetTotalTransform() => Transform;
    }

    public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

    public class WallType : ElementType
    {
        public WallFunction Function { get; set; }
    }

    public class Wall : Element
    {
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
    }

    public class AssemblyInstance : Element
    {
        public List<ElementId> Members { get; } = new List<ElementId>();
        public ICollection<ElementId> GetMemberIds() => new List<ElementId>(Members);
    }
    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> items = new List<Element>();
        public void Insert(Element e) => items.Add(e);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Level : Element
    {
        public double Elevation { get; set; }
        public double ProjectElevation { get; set; }
        /// <summary>
        /// Both answers are fixed at true here, whereas Revit answers for the given view and end.
        /// </summary>
        public bool CanBeVisibleInView(View view) => true;
        public bool IsBubbleVisibleInView(DatumEnds end, View view) => true;
    }

    public enum DatumEnds { End0, End1 }

    public class Grid : Element
    {
        public Curve Curve { get; set; }
        /// <summary>
        /// Always false, even for a grid with an arc curve, unlike Revit; GetCurvesInView likewise
        /// ignores the extent type and the view.
        /// </summary>
        public bool IsCurved => false;
        public bool IsBubbleVisibleInView(DatumEnds end, View view) => true;
        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view) => new List<Curve> { Curve };
    }

    public enum DatumExtentType { Model, ViewSpecific }

    public class Phase : Element { }

    public class PhaseArray : IEnumerable<Phase>
    {
        readonly List<Phase> items = new List<Phase>();
        public void Append(Phase p) => items.Add(p);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Phase get_Item(int i) => items[i];
        public IEnumerator<Phase> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class PhaseFilter : Element { }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
        public string MaterialClass { get; set; } = "";
        public string MaterialCategory { get; set; } = "";
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        public Visual.Asset Asset { get; set; }
        public Visual.Asset GetRenderingAsset() => Asset;
    }

    public class FillPattern
    {
        public string Name { get; set; }
        /// <summary>
        /// Decided only by whether the name contains "Solid", while Revit looks at the pattern
        /// itself.
        /// </summary>
        public bool IsSolidFill => Name != null && Name.Contains("Solid");
    }

    public class FillPatternElement : Element
    {
        public FillPattern Pattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => Pattern;
    }

    public class ProjectInfo : Element
    {
        public string Author { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string Address { get; set; } = "";
        public string Number { get; set; } = "";
        public string Status { get; set; } = "";
        public string BuildingName { get; set; } = "";
        public string OrganizationName { get; set; } = "";
    }

    public class SiteLocation : Element
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Elevation { get; set; }
        public double TimeZone { get; set; }
        public string PlaceName { get; set; } = "";
        public string WeatherStationName { get; set; } = "";
    }

    public class ProjectPosition
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public class ProjectLocation : Element
    {
        public ProjectPosition Position { get; set; } = new ProjectPosition();
        /// <summary>
        /// The point is ignored and the one stored position is returned; Revit works out the
        /// position at the given point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
        public SiteLocation GetSiteLocation() => Document?.SiteLocation;
    }

    public class BasePoint : Element
    {
        public bool IsShared { get; set; }
        public XYZ Position { get; set; } = XYZ.Zero;
    }

    /// <summary>How the document shows lengths; UnitFormatUtils formats parameter values with it.</summary>
    public class Units
    {
        readonly Dictionary<UnitType, DisplayUnitType> display = new Dictionary<UnitType, DisplayUnitType>
        {
            { UnitType.UT_Length, DisplayUnitType.DUT_MILLIMETERS },
            { UnitType.UT_Area, DisplayUnitType.DUT_SQUARE_METERS },
            { UnitType.UT_Volume, DisplayUnitType.DUT_CUBIC_METERS },
            { UnitType.UT_Angle, DisplayUnitType.DUT_DECIMAL_DEGREES },
        };
        public DisplayUnitType GetDisplayUnit(UnitType ut) => display.TryGetValue(ut, out var d) ? d : DisplayUnitType.DUT_GENERAL;
        public void SetDisplayUnit(UnitType ut, DisplayUnitType d) => display[ut] = d;
    }

    public static class UnitUtils
    {
        const double Foot = 0.3048;
        public static double ConvertFromInternalUnits(double value, DisplayUnitType unit)
        {
            switch (unit)
            {
                case DisplayUnitType.DUT_METERS: return value * Foot;
                case DisplayUnitType.DUT_CENTIMETERS: return value * Foot * 100;
                case DisplayUnitType.DUT_MILLIMETERS: return value * Foot * 1000;
                case DisplayUnitType.DUT_DECIMAL_INCHES: return value * 12;
                case DisplayUnitType.DUT_SQUARE_METERS: return value * Foot * Foot;
                case DisplayUnitType.DUT_CUBIC_METERS: return value * Foot * Foot * Foot;
                case DisplayUnitType.DUT_DECIMAL_DEGREES: return value * 180 / Math.PI;
            }
            return value;
        }
        public static double ConvertToInternalUnits(double value, DisplayUnitType unit) => value / ConvertFromInternalUnits(1, unit);
    }

    public static class UnitFormatUtils
    {
        /// <summary>The value (internal units) in the document's display unit of its kind, as text.</summary>
        public static string Format(Units units, UnitType unitType, double value, bool maxAccuracy, bool forEditing)
        {
            // Rounds to three decimals, or gives the round-trip form with maxAccuracy, ignores
            // forEditing and adds no unit symbol, whereas Revit follows the document's format
            // options.
            double shown = UnitUtils.ConvertFromInternalUnits(value, units.GetDisplayUnit(unitType));
            return shown.ToString(maxAccuracy ? "R" : "0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public static class LabelUtils
    {
        /// <summary>The user-visible name of a built-in parameter (its enum name in words).</summary>
        public static string GetLabelFor(BuiltInParameter p) =>
            System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.ToString().ToLowerInvariant().Replace('_', ' '));
    }

    public static class ExportUtils
    {
        /// <summary>The element's stable id for exports (its unique id as a GUID).</summary>
        public static System.Guid GetExportId(Document doc, ElementId id)
        {
            var e = doc.GetElement(id);
            string key = (e?.UniqueId ?? doc.Title + ":" + id.IntegerValue);
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new System.Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key)));
        }
    }

    /// <summary>
    /// Start, Commit and RollBack only set or clear a flag on the document: RollBack undoes
    /// nothing, Commit runs no failure processing, and Start does not refuse a second open
    /// transaction, all unlike Revit.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly Document doc;
        public string Name { get; }
        public Transaction(Document doc, string name) { this.doc = doc; Name = name; }
        public TransactionStatus Start() { doc.transactionOpen = true; return TransactionStatus.Started; }
        public TransactionStatus Commit() { doc.transactionOpen = false; return TransactionStatus.Committed; }
        public TransactionStatus RollBack() { doc.transactionOpen = false; return TransactionStatus.RolledBack; }
        public bool HasStarted() => doc.transactionOpen;
        public void Dispose() { doc.transactionOpen = false; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }
}
