/*
 * Returns an assembly-resolve handler that loads localisation assemblies embedded as manifest
 * resources in the executing assembly. Only names starting with LocResources are handled. It tries
 * the full culture name, then the name with underscores, then the two-letter language code, and
 * loads the first match from memory.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (sender, args) =>
            {
                var assemblyName = new AssemblyName(args.Name);
                var dllName = assemblyName.Name;

                // Returning null leaves other names to any other resolver or to the default
                // probing.
                if (!dllName.StartsWith("LocResources"))
                    return null;

                var executingAssembly = Assembly.GetExecutingAssembly();
                var cultureInfo = new AssemblyName(args.Name).CultureInfo;

                var resources = executingAssembly.GetManifestResourceNames();

                var name = cultureInfo.Name;

                string resourceName;
                // A neutral culture leaves out the culture segment.
                if (string.IsNullOrEmpty(name))
                {
                    resourceName = namespaceName + ".Resources." + dllName + ".dll";
                }
                else
                {
                    resourceName = namespaceName + ".Resources." + name + "." + dllName + ".dll";
                    // With namespace Evvirel, dll LocResources and culture pt-BR, the tries are
                    // Evvirel.Resources.pt-BR.LocResources.dll, then pt_BR, then pt.
                    if (!resources.Contains(resourceName))
                    {
                        name = name.Replace('-', '_');

                        resourceName = namespaceName + ".Resources." + name + "." + dllName + ".dll";
                        if (!resources.Contains(resourceName))
                        {
                            //fallback to two-letter iso code

                            name = cultureInfo.TwoLetterISOLanguageName;

                            resourceName = namespaceName + ".Resources." + name + "." + dllName + ".dll";
                            if (!resources.Contains(resourceName))
                            {
                                return null;
                            }
                        }
                    }
                }

                using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;
                    // The whole resource is read into memory and loaded from the bytes.
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);

                    return Assembly.Load(bytes);
                }
            };
        }
    }
}
