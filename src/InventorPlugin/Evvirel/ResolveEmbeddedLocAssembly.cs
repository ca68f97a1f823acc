/*
 * Creates an assembly-resolve handler that serves assemblies whose simple name starts with
 * "LocResources" from manifest resources embedded in the executing assembly. For a
 * culture-specific request it tries several resource-name spellings in turn and loads the first
 * one present from memory. For other names, or when nothing matches, it returns null so that
 * resolution continues elsewhere.
 */
namespace Evvirel
{
    using System;
    using System.IO;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return new ResolveEventHandler((sender, args) =>
            {
                // Only works for assemblies containing the resources..
                var assemblyName = new AssemblyName(args.Name).Name;
                if (!assemblyName.StartsWith("LocResources")) return null;

                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                var assembly = new AssemblyName(args.Name);
                var cultureInfo = assembly.CultureInfo;
                var assemblyManifest = thisAssembly.GetManifestResourceNames();

                var cultureName = cultureInfo.Name;
                string resourceName;

                // Neutral culture
                if (string.IsNullOrEmpty(cultureName))
                {
                    resourceName = string.Format("{0}.Resources.{1}.dll", namespaceName, assemblyName);
                }
                else
                {
                    // With namespace N, culture de-DE and name A, the candidates are
                    // N.Resources.de-DE.A.dll, then N.Resources.de_DE.A.dll, then
                    // N.Resources.de_DE.A.resources.dll, then N.Resources.de.A.dll.
                    resourceName = string.Format("{0}.Resources.{1}.{2}.dll", namespaceName, cultureName, assemblyName);
                    if (!assemblyManifest.Contains(resourceName))
                    {
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = string.Format("{0}.Resources.{1}.{2}.dll", namespaceName, cultureName, assemblyName);
                        if (!assemblyManifest.Contains(resourceName))
                        {
                            resourceName = string.Format("{0}.Resources.{1}.{2}.resources.dll", namespaceName, cultureName, assemblyName);
                            if (!assemblyManifest.Contains(resourceName))
                            {
                                cultureName = cultureInfo.TwoLetterISOLanguageName;
                                resourceName = string.Format("{0}.Resources.{1}.{2}.dll", namespaceName, cultureName, assemblyName);
                                if (!assemblyManifest.Contains(resourceName))
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }

                using (Stream stream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // The whole resource is read into memory and loaded from bytes, so the
                        // loaded assembly has no file location.
                        byte[] assemblyData = new byte[stream.Length];
                        stream.Read(assemblyData, 0, assemblyData.Length);
                        return Assembly.Load(assemblyData);
                    }
                    else
                    {
                        return null;
                    }
                }
            });
        }
    }
}
