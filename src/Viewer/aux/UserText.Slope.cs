/*
 * Returns the key a slope unit's name is looked up by, not its translated text.
 */
namespace aux
{
    public static partial class UserText
    {
        /// <summary>The key of a slope unit's name (as the ruler writes its values).</summary>
        public static string GetLocalizationKey(settings.SlopeUnitsEnum units)
        {
            // The enum parameter keeps this overload apart from UserText's
            // GetLocalizationKey(string), which does the reverse lookup.
            switch (units)
            {
                case settings.SlopeUnitsEnum.OneToRatio:
                    return "1 : X";
                case settings.SlopeUnitsEnum.RatioTo10:
                    return "X : 10";
                case settings.SlopeUnitsEnum.Rise1000:
                    return "X / 1000";
                case settings.SlopeUnitsEnum.Degrees:
                    return "Degrees";
                case settings.SlopeUnitsEnum.Percentage:
                    return "Percentage";
                // Any unit value not listed falls back to "None", the same key UserText.None
                // translates.
                default:
                    return "None";
            }
        }
    }
}
