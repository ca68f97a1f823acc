/*
 * Holds language setting constants for the registry and maps integer locale codes to culture
 * names.
 */
using LocResources;
using System.Windows;
using System.Windows.Markup;
using Tekla.Structures.Dialog;

namespace Evvirel
{
    public static class LocaleUtils
    {
        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = "Software\\Daltalia\\Evvirel";

        /// <summary>
        /// Each listed code returns its culture name, for example 15 gives "de-DE"; any other code
        /// falls back to "en".
        /// </summary>
        static string GetLanguageNameByLocale(int locale)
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
                default: return "en";
            }
        }

        public static void InitLocale()
        {
        }
    }
}
