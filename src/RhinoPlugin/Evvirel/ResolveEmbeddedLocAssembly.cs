/*
 * Builds an AssemblyResolve handler that serves assemblies whose names start with "LocResources"
 * from this assembly's embedded resources, loading each one from bytes. Any other request gets
 * null, so normal resolution goes on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// Resolve embedded loc assemblies for given namespace
        /// </summary>
        /// <param name="namespaceName">Namespace to search</param>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            // Resource names follow namespace.Resources.[culture.]name.dll. For a neutral culture
            // the name is used without checking the resource list. Otherwise the handler tries the
            // full culture name, then the name with '-' replaced by '_', then the two-letter
            // language, and returns null if none exists. For namespace Evvirel, LocResources and
            // pt-BR, it tries Evvirel.Resources.pt-BR.LocResources.dll, then pt_BR, then pt.
            return (sender, args) =>
            {
                // Requested assembly
                var reqAssemblyName = new AssemblyName(args.Name).Name;
                // Check if requested assembly is loc assembly
                if (!reqAssemblyName.StartsWith("LocResources"))
                    return null;
                var executingAssembly = Assembly.GetExecutingAssembly();
                var assembly = new AssemblyName(args.Name);
                var resNames = executingAssembly.GetManifestResourceNames();
                var CName = assembly.CultureInfo.Name;
                var resName = "";
                if (String.IsNullOrEmpty(CName))
                    resName = namespaceName + ".Resources." + reqAssemblyName + ".dll";
                else
                {
                    resName = namespaceName + ".Resources." + CName + "." + reqAssemblyName + ".dll";
                    // Check if it exists
                    if (!resNames.Contains(resName))
                    {
                        CName = CName.Replace('-', '_');
                        resName = namespaceName + ".Resources." + CName + "." + reqAssemblyName + ".dll";
                        // Check if it exists
                        if (!resNames.Contains(resName))
                        {
                            // Try parent  
                            CName = assembly.CultureInfo.TwoLetterISOLanguageName;
                            resName = namespaceName + ".Resources." + CName + "." + reqAssemblyName + ".dll";
                            // Check if it exists
                            if (!resNames.Contains(resName))
                            {
                                return null;
                            }
                        }
                    }
                }
                using (Stream stream = executingAssembly.GetManifestResourceStream(resName))
                {
                    // A missing stream, which can happen for the unchecked neutral-culture name,
                    // also gives null.
                    if (stream == null)
                        return null;
                    var assemblyData = new Byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }
    }
}
