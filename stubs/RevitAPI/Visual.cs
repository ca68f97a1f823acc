// Stand-in for the Revit host's rendering assets (Autodesk.Revit.DB.Visual) and light types
// (Autodesk.Revit.DB.Lighting): appearance assets are trees of named, typed properties a test builds.
// Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance, Structural, Thermal, Content }
    public enum AssetPropertyType
    {
        APT_Unknown, APT_Boolean, APT_Enum, APT_Integer, APT_Float, APT_Double, APT_DoubleArray2d, APT_DoubleArray3d,
        APT_DoubleArray4d, APT_Double44, APT_String, APT_Time, APT_Distance, APT_Asset, APT_Reference, APT_Int64,
        APT_UInt64, APT_List, APT_FloatArray, APT_Properties,
        Unknown = APT_Unknown, Boolean = APT_Boolean, Integer = APT_Integer, Double = APT_Double, String = APT_String, Distance = APT_Distance,
    }

    public class AssetProperty
    {
        readonly List<AssetProperty> connected = new List<AssetProperty>();
        public string Name { get; }
        public virtual AssetPropertyType Type { get; }
        protected AssetProperty(string name, AssetPropertyType type) { Name = name; Type = type; }

        /// <summary>Properties attached to this one (a texture asset on a color, for instance).</summary>
        public int NumberOfConnectedProperties => connected.Count;
        public AssetProperty GetConnectedProperty(int index) => connected[index];
        public IList<AssetProperty> GetAllConnectedProperties() => connected;
        public void AddConnectedProperty(AssetProperty p) => connected.Add(p);
    }

    public class AssetProperties : AssetProperty
    {
        protected readonly List<AssetProperty> items = new List<AssetProperty>();
        public AssetProperties(string name) : base(name, AssetPropertyType.APT_Properties) { }
        protected AssetProperties(string name, AssetPropertyType type) : base(name, type) { }
        public int Size => items.Count;
        public AssetProperty this[int index] => items[index];
        public AssetProperty this[string name] => FindByName(name);
        public AssetProperty FindByName(string name) => items.FirstOrDefault(p => p.Name == name);
        public T Add<T>(T p) where T : AssetProperty { items.Add(p); return p; }
    }

    public class Asset : AssetProperties
    {
        public Asset(string name, string libraryName = "") : base(name, AssetPropertyType.APT_Asset) { LibraryName = libraryName; }
        public string LibraryName { get; }
        public string Title { get; set; }
        /// <summary>
        /// Always Appearance in this stub, unlike Revit, which reports the asset's real kind.
        /// </summary>
        public AssetType AssetType => AssetType.Appearance;
    }

    public class AssetPropertyReference : AssetProperty
    {
        public AssetPropertyReference(string name) : base(name, AssetPropertyType.APT_Reference) { }
    }

    public class AssetPropertyList : AssetProperty
    {
        readonly List<AssetProperty> values;
        public AssetPropertyList(string name, IEnumerable<AssetProperty> values) : base(name, AssetPropertyType.APT_List) { this.values = values.ToList(); }
        public IList<AssetProperty> GetValue() => values;
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name, string value) : base(name, AssetPropertyType.APT_String) { Value = value; }
        public string Value { get; set; }
    }

    public class AssetPropertyBoolean : AssetProperty
    {
        public AssetPropertyBoolean(string name, bool value) : base(name, AssetPropertyType.APT_Boolean) { Value = value; }
        public bool Value { get; set; }
    }

    public class AssetPropertyInteger : AssetProperty
    {
        public AssetPropertyInteger(string name, int value) : base(name, AssetPropertyType.APT_Integer) { Value = value; }
        public int Value { get; set; }
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name, double value) : base(name, AssetPropertyType.APT_Double) { Value = value; }
        public double Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name, double value, DisplayUnitType unit) : base(name, AssetPropertyType.APT_Distance) { Value = value; DisplayUnitType = unit; }
        public double Value { get; set; }
        public DisplayUnitType DisplayUnitType { get; }
    }

    public class AssetPropertyDoubleArray2d : AssetProperty
    {
        public AssetPropertyDoubleArray2d(string name, double u, double v) : base(name, AssetPropertyType.APT_DoubleArray2d) { Value = new List<double> { u, v }; }
        public IList<double> Value { get; }
    }

    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        readonly List<double> values;
        public AssetPropertyDoubleArray4d(string name, double a, double b, double c, double d) : base(name, AssetPropertyType.APT_DoubleArray4d) { values = new List<double> { a, b, c, d }; }
        public IList<double> GetValueAsDoubles() => values;
    }
}

namespace Autodesk.Revit.DB.Lighting
{
    public abstract class InitialIntensity { }

    public class InitialWattageIntensity : InitialIntensity
    {
        public InitialWattageIntensity(double efficacy, double wattage) { Efficacy = efficacy; Wattage = wattage; }
        public double Efficacy { get; }
        public double Wattage { get; }
    }

    public class InitialFluxIntensity : InitialIntensity
    {
        public InitialFluxIntensity(double flux) { Flux = flux; }
        public double Flux { get; }
    }

    /// <summary>The photometric settings of a lighting fixture's family.</summary>
    public class LightType
    {
        public InitialIntensity Intensity { get; set; } = new InitialFluxIntensity(1000);
        public InitialIntensity GetInitialIntensity() => Intensity;

        public static LightType GetLightTypeFromInstance(Document doc, ElementId instanceId) =>
            (doc.GetElement(instanceId) as FamilyInstance)?.Light ?? throw new Exceptions.InvalidOperationException("The element is not a light.");
    }
}
