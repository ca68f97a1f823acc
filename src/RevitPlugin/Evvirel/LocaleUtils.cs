/*
 * Provides localization helpers: a factory for an assembly resolve handler that loads satellite
 * resource assemblies embedded in the executing assembly, and a map from numeric locale codes to
 * culture names.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// The handler answers only for assembly names starting with LocResources and returns null
        /// for all others, so the runtime keeps looking elsewhere. Resource names take the form
        /// namespaceName.Resources.[culture.]name.dll.
        /// </summary>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            ResolveEventHandler resolveEventHandler = (object sender, ResolveEventArgs args) =>
            {
                string assemblyName;
                assemblyName = new AssemblyName(args.Name).Name;
                if (!assemblyName.StartsWith("LocResources"))
                {
                    return null;
                }
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                CultureInfo cultureInfo = new AssemblyName(args.Name).CultureInfo;
                string[] manifestResourceNames = executingAssembly.GetManifestResourceNames();
                string name = cultureInfo.Name;
                string resourceName;
                // A neutral culture uses the name without a culture part and skips the existence
                // check, so a missing resource shows up later as a null stream.
                if (string.IsNullOrEmpty(name))
                {
                    resourceName = namespaceName + ".Resources." + assemblyName + ".dll";
                }
                else
                {
                    // Fallback order is the full culture name, then the name with hyphens turned
                    // into underscores, then the two-letter language. For culture pt-BR it tries
                    // pt-BR, then pt_BR, then pt, and returns null if none is embedded.
                    resourceName = namespaceName + ".Resources." + name + "." + assemblyName + ".dll";
                    if (!manifestResourceNames.Contains(resourceName))
                    {
                        name = name.Replace('-', '_');
                        resourceName = namespaceName + ".Resources." + name + "." + assemblyName + ".dll";
                        if (!manifestResourceNames.Contains(resourceName))
                        {
                            name = cultureInfo.TwoLetterISOLanguageName;
                            resourceName = namespaceName + ".Resources." + name + "." + assemblyName + ".dll";
                            if (!manifestResourceNames.Contains(resourceName))
                            {
                                return null;
                            }
                        }
                    }
                }
                using (Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (manifestResourceStream == null)
                        return null;
                    byte[] buf;
                    buf = new byte[manifestResourceStream.Length];
                    manifestResourceStream.Read(buf, 0, buf.Length);
                    // The whole resource is read into memory and the assembly is loaded from those
                    // bytes.
                    return Assembly.Load(buf);
                }
            };
            return resolveEventHandler;
        }
    }
    public static class LocaleUtils
    {
        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = @"Software\Daltalia\Evvirel";
        /// <summary>
        /// Any code without a case falls back to "en".
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 6:
                    return "zh-CN";
                case 14:
                    return "fr-FR";
                case 15:
                    return "de-DE";
                case 22:
                    return "ja-JP";
                case 28:
                    return "pt-PT";
                case 30:
                    return "ru-RU";
                case 34:
                    return "es-ES";
                default:
                    return "en";
            }
        }
        public static void InitLocale()
        {
        }
    }
}
