/*
 * Provides constants that name a language setting key and its subkey path, and maps integer locale
 * codes to culture names such as "fr-FR", falling back to "en" for any code not listed.
 */
using System;

namespace Evvirel
{
    public static class LocaleUtils
    {
        public const String keyLanguage = "CurrentLanguage_h413354046";
        public const String subKeyDefault = @"Software\Daltalia\Evvirel";

        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 0x0006: return "zh-CN";
                case 0x000E: return "fr-FR";
                case 0x000F: return "de-DE";
                case 0x0016: return "ja-JP";
                case 0x001C: return "pt-PT";
                case 0x001E: return "ru-RU";
                case 0x0022: return "es-ES";
                default: return "en";
            }
        }

        public static void InitLocale()
        {
        }
    }
}
