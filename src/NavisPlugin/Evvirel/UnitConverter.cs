/*
 * Formats Navisworks property values as display strings and converts lengths, areas and volumes
 * into a preferred linear unit read from the Windows registry. UnitConverter.Inint_UnitConverter
 * must run first: it reads the registry value into static fields and then builds the shared
 * UnitInfoInterface. That object's scale factor and suffix are fixed at that moment, and
 * PDataTypeToString and printDouble read them on every call. If the registry unit equals the
 * active document's unit, or cannot be read, values keep a scale of 1.
 */
using Autodesk.Navisworks.Api;
using System;
using static vimexp.Utils;

namespace Evvirel
{
    /// <summary>
    /// Maps the chosen Navisworks unit onto the inherited vimexp units value and keeps the factor
    /// and text suffix used when printing.
    /// </summary>
    class UnitInfoInterface :UnitInfo
    {
        /// <summary>
        /// Stays 1 unless SetUnits finds a registry unit that differs from the document's unit.
        /// </summary>
        public double scale_factor = 1;
        public string suffix = " ft";
        /// <summary>
        /// Units without a case that sets it (yards and smaller or larger units) keep the empty
        /// string.
        /// </summary>
        string sufForClashes = "";

        public override void SetUnits()
        {
            // Uses the registry unit only when it is set and differs from the document's unit;
            // otherwise the document's own unit drives the suffix.
            Autodesk.Navisworks.Api.Units docunits = UnitConverter.isDifferentFromModel ? UnitConverter.LinearUnits : Autodesk.Navisworks.Api.Application.ActiveDocument.Units;

            if (UnitConverter.isDifferentFromModel)
            {
                // The factor converts from the document's units into the registry unit, and
                // printDouble multiplies every length by it.
                scale_factor = Autodesk.Navisworks.Api.UnitConversion.ScaleFactor(Autodesk.Navisworks.Api.Application.ActiveDocument.Units, docunits);
            }
            switch (docunits)
            {
                case Autodesk.Navisworks.Api.Units.Meters: units = vimexp.Units.METERS; break;
                case Autodesk.Navisworks.Api.Units.Centimeters: units = vimexp.Units.CENTIMETERS; break;
                case Autodesk.Navisworks.Api.Units.Millimeters: units = vimexp.Units.MILLIMETERS; break;
                case Autodesk.Navisworks.Api.Units.Feet: units = vimexp.Units.FEET; break;
                case Autodesk.Navisworks.Api.Units.Inches: units = vimexp.Units.INCHES; break;
                case Autodesk.Navisworks.Api.Units.Yards: units = vimexp.Units.YARDS; break;
                case Autodesk.Navisworks.Api.Units.Kilometers: units = vimexp.Units.KILOMETERS; break;
                case Autodesk.Navisworks.Api.Units.Microinches: units = vimexp.Units.MICROINCHES; break;
                case Autodesk.Navisworks.Api.Units.Micrometers: units = vimexp.Units.MICROMETERS; break;
                case Autodesk.Navisworks.Api.Units.Miles: units = vimexp.Units.MILES; break;
                case Autodesk.Navisworks.Api.Units.Mils: units = vimexp.Units.MILS; break;
                // Any Navisworks unit without a matching case is labelled as feet, but
                // scale_factor is not changed to match.
                default:
                    units = vimexp.Units.FEET;
                    break;
            }

            // Must run after units is assigned, since FillUnits picks its suffix from that value.
            FillUnits();
        }

        private void FillUnits()
        {
            vimexp.Units units = this.units;
            switch (units)
            {
                case vimexp.Units.METERS:
                    {
                        suffix = sufForClashes = " m";
                        break;
                    }
                case vimexp.Units.CENTIMETERS:
                    {
                        suffix = sufForClashes = " cm";
                        this.units = vimexp.Units.CENTIMETERS;
                        break;
                    }
                case vimexp.Units.MILLIMETERS:
                    {
                        suffix = sufForClashes = " mm";
                        this.units = vimexp.Units.MILLIMETERS;
                        break;
                    }
                case vimexp.Units.FEET:
                    {
                        // Feet and inches get distinct suffixes for the two fields; the metric
                        // cases use the same text for both.
                        sufForClashes = " '";
                        suffix = " ft";
                        break;
                    }
                case vimexp.Units.INCHES:
                    {
                        sufForClashes = " \"";
                        suffix = " in";
                        break;
                    }
                case vimexp.Units.YARDS:
                    {
                        suffix = " yd";
                        break;
                    }
                case vimexp.Units.KILOMETERS:
                    {
                        suffix = " km";
                        break;
                    }
                case vimexp.Units.MICROINCHES:
                    {
                        suffix = " ui";
                        break;
                    }
                case vimexp.Units.MICROMETERS:
                    {
                        suffix = " um";
                        break;
                    }
                case vimexp.Units.MILES:
                    {
                        suffix = " mi";
                        break;
                    }
                case vimexp.Units.MILS:
                    {
                        suffix = " Mils";
                        break;
                    }
            }
        }
    }
    class UnitConverter
    {
        static Autodesk.Navisworks.Api.Units m_linearUnits;
        static bool m_isSet;

        /// <summary>
        /// True only after Inint_UnitConverter has parsed an integer from the registry value.
        /// </summary>
        public static bool isSet
        {
            get { return m_isSet; }
        }

        //---------------------------------------------------------------------
        public static Autodesk.Navisworks.Api.Units LinearUnits
        {
            get { return m_linearUnits; }
        }

        //---------------------------------------------------------------------
        public static bool isDifferentFromModel
        {
            get
            {
                // Without a registry value, no conversion is applied and the document's units are
                // used.
                if (isSet == false)
                    return false;
                return (Autodesk.Navisworks.Api.Application.ActiveDocument.Units != m_linearUnits);
            }
        }

        //---------------------------------------------------------------------
        public static void Inint_UnitConverter()
        {
            try
            {
                m_isSet = false;
                // The key path contains the API major and minor version, so each Navisworks
                // version reads its own display-unit setting.
                string path = String.Format(@"Software\Autodesk\Navisworks Manage x64\{0}.{1}\GlobalOptions\interface\disp_units", Autodesk.Navisworks.Api.Application.Version.ApiMajor.ToString(),
                    Autodesk.Navisworks.Api.Application.Version.ApiMinor.ToString());
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);
                if (key != null)
                {
                    // If the value is not a string, the cast throws and the empty catch leaves
                    // m_isSet false. A missing value gives null, which TryParse rejects.
                    string str = (string)key.GetValue("linear_format");
                    int val = -1;
                    if (Int32.TryParse(str, out val))
                    {
                        // The integer is cast straight to the Units enum with no range check.
                        m_linearUnits = (Autodesk.Navisworks.Api.Units)val;
                        m_isSet = true;
                    }
                }

            }
            catch (Exception)
            {
            }
            // Runs even when the registry read fails, so unitInfoInterface exists after any call
            // to this method.
            unitInfoInterface = new UnitInfoInterface();
            unitInfoInterface.SetUnits();
        }
        //---------------------------------------------------------------------
        static UnitInfoInterface unitInfoInterface;
        
        //---------------------------------------------------------------------
        static string printDouble(double val, string suf)
        {

            // Applies the linear factor once. For example, 2.5 with a factor of 1 and suffix " ft"
            // gives "2.500 ft", with the decimal separator taken from the current culture.
            val *= unitInfoInterface.scale_factor;
            if (!String.IsNullOrEmpty(suf))
            {
                return val.ToString("f3") + suf;
            }

            return (val).ToString("f3");
        }

        //---------------------------------------------------------------------
        public static string PDataTypeToString(VariantData dt, bool printUnits = true)
        {
            // When units are not wanted, or the value is not a length, area or volume, it falls
            // through to the plain formatting below without scaling.
            if (printUnits)
            {
                if (dt.IsDoubleLength)
                {
                    // units:
                    string unit = unitInfoInterface.suffix;

                    return printDouble(dt.ToDoubleLength(), unit);
                }
                else if (dt.IsDoubleArea)
                {
                    var unit = unitInfoInterface.suffix;
                    unit += "²";

                    // Area needs the factor squared: one multiply here plus one in printDouble.
                    // With a factor of 2, an area of 3 prints as 12.000.
                    return printDouble((unitInfoInterface.scale_factor*dt.ToDoubleArea()), unit);
                }
                else if (dt.IsDoubleVolume)
                {
                    string unit = unitInfoInterface.suffix;
                    unit += "³";
                    // Volume needs the factor cubed: two multiplies here plus one in printDouble.
                    // With a factor of 2, a volume of 3 prints as 24.000.
                    return printDouble((unitInfoInterface.scale_factor * unitInfoInterface.scale_factor * dt.ToDoubleVolume()), unit);
                }
            }
            //---------------------------------------------------------------------
            if (dt.IsAnyDouble)
            {
                return (dt.ToAnyDouble().ToString());
            }
            else if (dt.IsBoolean)
            {
                return (dt.ToBoolean().ToString());
            }
            else if (dt.IsDateTime)
            {
                return (dt.ToDateTime().ToString());
            }
            else if (dt.IsDisplayString)
            {
                return (dt.ToDisplayString());
            }
            else if (dt.IsIdentifierString)
            {
                return (dt.ToIdentifierString());
            }
            else if (dt.IsInt32)
            {
                return (dt.ToInt32().ToString());
            }
            else if (dt.IsPoint2D)
            {
                // Coordinates are joined with "; " and are neither scaled nor rounded.
                return (dt.ToPoint2D().X.ToString() + "; " + dt.ToPoint2D().Y.ToString());
            }
            else if (dt.IsPoint3D)
            {
                return (dt.ToPoint3D().X.ToString() + "; " + dt.ToPoint3D().Y.ToString() + "; " + dt.ToPoint3D().Z.ToString());
            }
            // Types that match none of the checks above return null, so callers must handle a
            // missing string.
            return null;
        }
    }
}
