/*
 * Maps a numeric locale code to a culture name, falling back to "en", and holds the registry key
 * and value names of a language setting.
 */
using Microsoft.Win32;

namespace Evvirel
{
    public static class LocaleUtils
    {
        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = @"Software\" + "Daltalia\\Evvirel";

        /// <summary>
        /// For example, 14 gives "fr-FR", while 0 or any other unlisted code gives "en".
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 6: return "zh-CN";
                case 14: return "fr-FR";
                case 15: return "de-DE";
                case 22: return "ja-JP";
                case 28: return "pt-PT";
                case 30: return "ru-RU";
                case 34: return "es-ES";

                default:
                    return "en";
            }
        }

        public static void InitLocale()
        {
        }
    }
}
