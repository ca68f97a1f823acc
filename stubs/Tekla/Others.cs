// Stand-in for Tekla Structures' units (Tekla.Structures.Datatype), catalogs (Tekla.Structures.Catalogs:
// the user property definitions a test registers), profile conversion (Tekla.Structures.Dialog) and
// model plug-ins (Tekla.Structures.Plugins: the attributes and base class a plug-in declares).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Tekla.Structures.Datatype
{
    public struct Distance
    {
        public enum UnitType { Millimeter = 0, Centimeter = 1, Meter = 2, Inch = 3, Foot = 4 }
        /// <summary>The unit the user works in (the model's values are always millimetres).</summary>
        public static UnitType CurrentUnitType { get; set; } = UnitType.Millimeter;
        public double Millimeters { get; set; }
        public Distance(double millimeters) { Millimeters = millimeters; }

        static double Per(UnitType u)
        {
            switch (u)
            {
                case UnitType.Centimeter: return 10;
                case UnitType.Meter: return 1000;
                case UnitType.Inch: return 25.4;
                case UnitType.Foot: return 304.8;
                default: return 1;
            }
        }

        public string ToDecimalString() => (Millimeters / Per(CurrentUnitType)).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Feet and inches to a sixteenth, as 1'-3 1/2".</summary>
        public string ToFractionalFeetAndInchesString()
        {
            double inches = Math.Round(Millimeters / 25.4 * 16) / 16;
            int feet = (int)Math.Floor(Math.Abs(inches) / 12);
            double rest = Math.Abs(inches) - feet * 12;
            int whole = (int)Math.Floor(rest);
            int sixteenths = (int)Math.Round((rest - whole) * 16);
            string frac = "";
            if (sixteenths > 0)
            {
                int d = 16;
                while (sixteenths % 2 == 0) { sixteenths /= 2; d /= 2; }
                frac = string.Format(" {0}/{1}", sixteenths, d);
            }
            return string.Format("{0}{1}'-{2}{3}\"", inches < 0 ? "-" : "", feet, whole, frac);
        }
    }
}

namespace Tekla.Structures.Catalogs
{
    public class UserPropertyItem
    {
        public string Name { get; set; }
        public PropertyTypeEnum Type { get; set; }
    }

    public class UserPropertyItemEnumerator : IEnumerator
    {
        readonly List<UserPropertyItem> items;
        int index = -1;
        internal UserPropertyItemEnumerator(IEnumerable<UserPropertyItem> items) { this.items = items.ToList(); }
        public UserPropertyItem Current => items[index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() { index = -1; }
    }

    public class MaterialItem
    {
        public string MaterialName { get; internal set; }
        /// <summary>
        /// Any name is accepted and the call always returns true in this stub; Tekla looks the name
        /// up in the material catalog and returns false when it is not found.
        /// </summary>
        public bool Select(string name) { MaterialName = name; return true; }
    }

    public class MaterialItemEnumerator : IEnumerator
    {
        MaterialItem current = new MaterialItem();
        public MaterialItem Current => current;
        object IEnumerator.Current => Current;
        /// <summary>
        /// The material catalog is empty in this stub: MoveNext always returns false, whereas Tekla
        /// walks the environment's materials.
        /// </summary>
        public bool MoveNext() => false;
        public void Reset() { }
    }

    /// <summary>The environment's catalogs: user property definitions (the objects.inp attributes).</summary>
    public class CatalogHandler
    {
        internal static readonly List<UserPropertyItem> userProperties = new List<UserPropertyItem>();
        public static void DefineUserProperty(string name, PropertyTypeEnum type)
        {
            if (!userProperties.Any(p => p.Name == name))
                userProperties.Add(new UserPropertyItem { Name = name, Type = type });
        }
        public bool GetConnectionStatus() => new Tekla.Structures.Model.Model().GetConnectionStatus();
        public UserPropertyItemEnumerator GetUserPropertyItems() => new UserPropertyItemEnumerator(userProperties);
        public MaterialItemEnumerator GetMaterialItems() => new MaterialItemEnumerator();
        internal static readonly List<PrinterItem> printers = new List<PrinterItem> { new PrinterItem { Name = "PDF" } };
        public PrinterItemEnumerator GetPrinterItems() => new PrinterItemEnumerator(printers);
    }
}

namespace Tekla.Structures.Dialog
{
    public static class ProfileConversion
    {
        /// <summary>A profile string in the current units: parametric sizes in millimetres are converted, named profiles kept.</summary>
        public static bool ConvertToCurrentUnits(string profile, ref string converted)
        {
            // The profile comes back unchanged whatever the current unit is, unlike Tekla; only a
            // null or empty profile returns false.
            if (string.IsNullOrEmpty(profile)) return false;
            converted = profile;
            return true;
        }
    }

    public static class StructuresInstallation
    {
        /// <summary>
        /// The application's own base folder here, not the bin folder of the Tekla Structures
        /// installation as in Tekla.
        /// </summary>
        public static string BinFolder => AppDomain.CurrentDomain.BaseDirectory;
    }

}

namespace Tekla.Structures.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; }
        public PluginAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginUserInterfaceAttribute : Attribute
    {
        public string Description { get; }
        public PluginUserInterfaceAttribute(string description) { Description = description; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StructuresFieldAttribute : Attribute
    {
        public string AttributeName { get; }
        public StructuresFieldAttribute(string attributeName) { AttributeName = attributeName; }
    }

    public class InputDefinition
    {
    }

    /// <summary>A model plug-in: the host builds it with its dialog's data and runs it with the picked input.</summary>
    public abstract class PluginBase
    {
        public abstract List<InputDefinition> DefineInput();
        public abstract bool Run(List<InputDefinition> Input);
    }
}
