using System;
using System.Reflection;
using System.Linq;

namespace Evvirel
{
    /// <summary>
    /// Resolve embedded locale assemblies.
    /// </summary>
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// Gets the event handler. Call once in plugin load.
        /// </summary>
        /// <returns>The event handler.</returns>
        /// <param name="namespaceName">Namespace name.</param>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            // Assembly resolve handler: handles only assemblies whose short name starts with
            // "LocResources" and loads them from resources embedded in this assembly. Returning
            // null lets other resolvers or the default failure proceed.
            return (sender, args) =>
                {
                    string shortName = new AssemblyName(args.Name).Name;

                    if (!shortName.StartsWith("LocResources"))
                    {
                        return null;
                    }

                    Assembly parent = Assembly.GetExecutingAssembly();
                    var culture = new AssemblyName(args.Name).CultureInfo;

                    var manifestResources = parent.GetManifestResourceNames();

                    // Load the resource
                    string resourceName = namespaceName + ".Resources." + shortName + ".dll";
                    string lang = culture.Name;

                    // Check for a default resource
                    if (string.IsNullOrEmpty(lang))
                    {
                        resourceName = namespaceName + ".Resources." + shortName + ".dll";
                    }
                    // Check for "pt-br" style resources
                    else if (manifestResources.Contains(namespaceName + ".Resources." + lang + "." + shortName + ".dll"))
                    {
                        resourceName = namespaceName + ".Resources." + lang + "." + shortName + ".dll";
                    }
                    // Check for "pt_BR" style resources
                    else if (manifestResources.Contains(namespaceName + ".Resources." + (lang = lang.Replace('-', '_')) + "." + shortName + ".dll"))
                    {
                        resourceName = namespaceName + ".Resources." + lang + "." + shortName + ".dll";
                    }
                    // Check for "pt" style resources
                    else if (manifestResources.Contains(namespaceName + ".Resources." + (lang = culture.TwoLetterISOLanguageName) + "." + shortName + ".dll"))
                    {
                        resourceName = namespaceName + ".Resources." + lang + "." + shortName + ".dll";
                    }
                    // No resource found
                    else
                    {
                        return null; // We could throw an error, but just passing back null will have a similar outcome
                    }

                    using (var stream = parent.GetManifestResourceStream(resourceName))
                    {
                        if (stream == null)
                            return null;
                        // Load the assembly
                        var data = new byte[stream.Length];
                        // A single Read is relied on to fill the whole buffer.
                        stream.Read(data, 0, data.Length);
                        return Assembly.Load(data);
                    }
                };
        }
    }
}
