/*
 * Turns lengths given in feet and slope cosines into display text. GetDistanceText with a
 * LabelMode picks a FormatAndPrecision from the current unit setting, and the FormatAndPrecision
 * overload does the conversion. Meters and millimeters are scaled and number-formatted; feet are
 * split into whole feet, whole inches and a reduced fraction that GetFeetString assembles.
 * Distances are formatted without a sign, and GetDistanceTextWithSign adds a leading minus.
 * GetSlopeText picks one of five formats from the slope-unit setting.
 */
using aux;
using System;
using UnityEngine;
using System.Globalization;
using settings;

public static class RulerMesurment
{
    public enum FormatAndPrecision
    {
        FEET_1, FEET_INCH_1, FEET_INCH_2, FEET_INCH_4, FEET_INCH_8, FEET_INCH_16, FEET_INCH_32,
        METER_1, METER_01, METER_001, METER_0001,
        MM
    }
    private const int InchesInFeet = 12;
    /// <summary>
    /// One foot is exactly 0.3048 m, so both factors are exact.
    /// </summary>
    private const double FeetToMeters = 0.3048;
    private const double FeetToMillimeters = 304.8;
    /// <summary>
    /// Each # is an optional decimal digit, so with two of them 3.1 prints as 3.1, not 3.10.
    /// </summary>
    private const string format1 = "#";
    private const string format2 = "##";
    private const string format3 = "###";
    /// <summary>
    /// Cosines at or above this value count as level and produce empty slope text.
    /// </summary>
    private const float SlopeThreshold = 0.99999f;

    public static string GetDistanceTextWithSign(double feet, LabelMode mode)
    {
        string res = GetDistanceText(feet, mode);
        if (feet < 0)
            res = "-" + res;
        return res;
    }

    public static bool IsMeter(FormatAndPrecision kind)
    {
        return kind == FormatAndPrecision.METER_1 || kind == FormatAndPrecision.METER_01 || kind ==
               FormatAndPrecision.METER_001 || kind == FormatAndPrecision.METER_0001;
    }


    public static bool IsFeet(FormatAndPrecision kind)
    {
        return kind == FormatAndPrecision.FEET_1 || kind == FormatAndPrecision.FEET_INCH_1 || kind == FormatAndPrecision.FEET_INCH_2 ||
        kind == FormatAndPrecision.FEET_INCH_4 || kind == FormatAndPrecision.FEET_INCH_8 || kind == FormatAndPrecision.FEET_INCH_16 || kind == FormatAndPrecision.FEET_INCH_32;
    }

    public enum LabelMode
    {
        RULER,
        MAP
    }

    /// <summary>
    /// Feet units use sixteenths of an inch and millimeter units use whole millimeters; any other
    /// setting gives meters, with three decimals on the ruler and two on the map.
    /// </summary>
    public static string GetDistanceText(double feet, LabelMode mode)
    {
        var units = Singleton<SettingsService>.Instance.CurrentSettings.Units;
        if (units == UnitsEnum.Feet)
            return GetDistanceText(feet, FormatAndPrecision.FEET_INCH_16);
        if (units == UnitsEnum.Millimeters)
            return GetDistanceText(feet,FormatAndPrecision.MM);
        if (mode == LabelMode.RULER)
            return GetDistanceText(feet, FormatAndPrecision.METER_0001);
        return GetDistanceText(feet, FormatAndPrecision.METER_001);
    }

    public static string GetDistanceText(double feet, FormatAndPrecision kind)
    {
        // The sign is dropped here, so every branch formats the magnitude.
        double tempFeet = Math.Abs(feet);
        if (IsMeter(kind))
        {
            double meters = tempFeet * FeetToMeters;

            string formatMeters = "";
            // METER_1 matches no case, leaves the format empty and prints whole meters. Example:
            // 10 ft is 3.048 m, shown as 3.048 m for METER_0001, 3.05 m for METER_001 and 3 m for
            // both METER_01 and METER_1.
            switch (kind)
            {
                case FormatAndPrecision.METER_0001:
                    formatMeters = format3;
                    break;
                case FormatAndPrecision.METER_001:
                    formatMeters = format2;
                    break;
                case FormatAndPrecision.METER_01:
                    formatMeters = format1;
                    break;
            }
            string res;
            if (formatMeters.Length > 0)
                res = "{0:0." + formatMeters + "} m";
            else
                res = "{0:0} m";

            // string.Format without a culture uses the current culture's decimal separator.
            return string.Format(res, meters);
        }
        else if (kind == FormatAndPrecision.MM)
        {
            double mm = tempFeet * FeetToMillimeters;

            // Example: 10 ft is 3048 mm; fractions are rounded to whole millimeters.
            return string.Format("{0:0} mm", mm);
        }
        else if (IsFeet(kind))
        {
            long feetInt;
            int inchesInt;
            int inchesLast;
            int denominator;

            if (kind == FormatAndPrecision.FEET_1)
            {
                // Math.Round defaults to banker's rounding, so 2.5 ft shows 2' and 3.5 ft shows
                // 4'.
                feetInt = (long)Math.Round(tempFeet);
                inchesInt = 0;
                denominator = 1;
                inchesLast = 0;
            }
            else
            {
                switch (kind)
                {
                    case FormatAndPrecision.FEET_INCH_32:
                        denominator = 32;
                        break;
                    case FormatAndPrecision.FEET_INCH_16:
                        denominator = 16;
                        break;
                    case FormatAndPrecision.FEET_INCH_8:
                        denominator = 8;
                        break;
                    case FormatAndPrecision.FEET_INCH_4:
                        denominator = 4;
                        break;
                    case FormatAndPrecision.FEET_INCH_2:
                        denominator = 2;
                        break;
                    case FormatAndPrecision.FEET_INCH_1:
                        denominator = 1;
                        break;
                    default:
                        Debug.LogError("unknown accuracy");
                        denominator = 16;
                        break;
                }

                // Example with sixteenths: 5.3 ft gives 5 ft and 3.6 in, so 3 whole inches and 0.6
                // × 16 = 9.6, rounded to 10 sixteenths.
                feetInt = (long)Math.Floor(tempFeet);
                var fraction_inchesFloat = (tempFeet - feetInt) * InchesInFeet;
                inchesInt = (int)Math.Floor(fraction_inchesFloat);
                inchesLast = (int)Math.Round((denominator * (fraction_inchesFloat - inchesInt)), MidpointRounding.ToEven);


                // Rounding can reach a full inch, and the extra inch can reach a full foot: 0.999
                // ft gives 11 in and 15.8 rounded to 16 sixteenths, carried to 12 in, then to 1
                // ft, printed 1'.
                if (inchesLast >= denominator)
                {
                    inchesLast -= denominator;
                    inchesInt++;
                }
                if (inchesInt >= InchesInFeet)
                {
                    inchesInt -= InchesInFeet;
                    feetInt++;
                }

                // Halves numerator and denominator while the numerator is even, so 10/16 becomes
                // 5/8; the > 0 guard is needed because 0 is always even and the loop would never
                // end.
                if (inchesLast > 0)
                {
                    while (inchesLast % 2 == 0)
                    {
                        inchesLast = inchesLast / 2;
                        denominator = denominator / 2;
                    }
                }

            }
            // The 5.3 ft example ends as 5' - 3 5/8".
            return GetFeetString(feetInt, inchesInt, inchesLast, denominator);
        }
        Debug.LogError("Unknows distance format: " + kind);
        return "unknown";
    }

    /// <summary>
    /// Builds feet, then inches, then the fraction, leaving out any zero part; a dash separates
    /// feet from inches and the inch mark follows the last part. With all parts zero it returns 0
    /// with no unit, and 0.75 in alone prints 3/4".
    /// </summary>
    private static string GetFeetString(long feetInt, int inchesInt, int inchesLast, int denominator)
    {
        string res = "";
        if (feetInt > 0)
        {
            res = string.Format("{0}'", feetInt);
            if (inchesInt > 0 || inchesLast > 0)
                res += " - ";
        }
        if (inchesInt > 0)
        {
            res += inchesInt;
            if (inchesLast > 0)
                res += " ";
            else
                res += "\"";
        }

        if (inchesLast > 0)
            res += string.Format("{0}/{1}\"", inchesLast, denominator);

        if (res == string.Empty)
            res = "0";

        return res;
    }

    public static string GetSlopeText(float cosValue)
    {
        // Values at or above the threshold return empty text before any setting is read; an exact
        // 0 gives UserText.NoSlope.
        if (cosValue >= SlopeThreshold) 
            return String.Empty;
        if (cosValue == 0)
            return UserText.NoSlope;

        switch (Singleton<SettingsService>.Instance.CurrentSettings.SlopeUnits)
        {
            case SlopeUnitsEnum.Rise1000: return ConvertToRise1000(cosValue);
            case SlopeUnitsEnum.Degrees: return ConvertToDegrees(cosValue);
            case SlopeUnitsEnum.Percentage: return ConvertToPercentage(cosValue);
            case SlopeUnitsEnum.OneToRatio: return ConvertTo1ToRatio(cosValue);
            case SlopeUnitsEnum.RatioTo10: return ConvertToRatioTo10(cosValue);
            // Setting values not listed fall back to the raw cosine text.
            default: return cosValue.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Takes the angle from the cosine and divides 1000 by its tangent: 0.6 gives an angle whose
    /// tangent is 4/3, so 750 / 1000.
    /// </summary>
    private static string ConvertToRise1000(float cosValue)
    {
        var radian = Mathf.Acos(cosValue);
        float slope = 1000 / Mathf.Tan(radian);
        return string.Format("{0:0} / 1000", slope);
    }

    private static string ConvertToDegrees(float cosValue)
    {
        float slope = Mathf.Asin(cosValue) * Mathf.Rad2Deg;
        return string.Format("{0:0.0#}°", slope);
    }

    /// <summary>
    /// Same as the per-mille form but scaled to 100: 0.6 gives 75%.
    /// </summary>
    private static string ConvertToPercentage(float cosValue)
    {
        var radian = Mathf.Acos(cosValue);
        float slope = 100 / Mathf.Tan(radian);
        return string.Format("{0:0}%", slope);
    }

    /// <summary>
    /// Prints the tangent itself: 0.6 gives 1 : 1.33.
    /// </summary>
    private static string ConvertTo1ToRatio(float cosValue)
    {
        var radian = Mathf.Acos(cosValue);
        float slope = Mathf.Tan(radian);
        return string.Format(CultureInfo.CurrentCulture, "1 : {0:0.##}", slope);
    }

    /// <summary>
    /// 0.6 gives 10 / (4/3) = 7.5, printed 7.5 : 10.
    /// </summary>
    private static string ConvertToRatioTo10(float cosValue)
    {
        var radian = Mathf.Acos(cosValue);
        float slope = 10 / Mathf.Tan(radian);
        return string.Format(CultureInfo.CurrentCulture, "{0:0.##} : 10", slope);
    }
}
