/*
 * Maps each units value to its localization key; None and any unlisted value share the key "None".
 */
using settings;

public static class UnitsExtensions
{
    public static string GetLocalizationKey(this UnitsEnum units)
    {
        switch (units)
        {
            case UnitsEnum.Feet:
                return "Feet";

            case UnitsEnum.Meters:
                return "Meters";

            case UnitsEnum.Millimeters:
                return "Millimeters";

            case UnitsEnum.None:
            default:
                return "None";
        }
    }
}
