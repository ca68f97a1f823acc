/*
 * Reads an integer language id from a value under the current user's registry key, maps it to a
 * culture name, and applies that culture in two places: as the process default for threads created
 * later, and as the current culture and UI culture of the calling thread. When the key or value is
 * absent nothing changes, and an exception is logged instead of propagating.
 */
using DorviLin;
using System;
using System.Globalization;
using System.Threading;

namespace Evvirel
{
    public static class LocaleUtils
    {
        public const String keyLanguage = "CurrentLanguage_h413354046";
        public const String subKeyDefault = @"Software\Daltalia\Evvirel";
        /// <summary>
        ///     Get culture name by stored language id
        /// </summary>
        /// <param name="locale"></param>
        /// <returns></returns>
        private static string GetLanguageNameByLocale(int locale)
        {
            // Ids not listed here fall back to the neutral "en"; for example, a stored 14 yields
            // "fr-FR".
            switch (locale)
            {
                case 30:
                    return "ru-RU";
                case 15:
                    return "de-DE";
                case 14:
                    return "fr-FR";
                case 34:
                    return "es-ES";
                case 28:
                    return "pt-PT";
                case 6:
                    return "zh-CN";
                case 22:
                    return "ja-JP";
                default:
                    return "en";
            }
        }
        public static void InitLocale()
        {
            try
            {
                Object val = null;
                using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKeyDefault))
                {
                    if (rk != null)
                        val = rk.GetValue(keyLanguage);
                }
                if (val != null)
                {
                    // The unboxing cast needs the stored registry value to be a 32-bit integer;
                    // any other registry type throws and ends up in the catch block.
                    CultureInfo culture = CultureInfo.CreateSpecificCulture(GetLanguageNameByLocale((int)val));
                    // The Default* properties only reach threads created afterwards, so the
                    // already running calling thread is set separately below.
                    CultureInfo.DefaultThreadCurrentCulture = culture;
                    CultureInfo.DefaultThreadCurrentUICulture = culture;
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;
                }
            }
            catch (Exception e)
            {
                SLog.Write("{0}", e.ToString());
            }
        }
    }
}
