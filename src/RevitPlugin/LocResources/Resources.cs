/*
 * Holds the plug-in's localized strings, each looked up by name in the embedded resource set
 * through one shared ResourceManager, in the culture set in Culture.
 */
using System.Globalization;
using System.Resources;

namespace LocResources
{
    /// <summary>The Revit plug-in's strings (Resources.resx beside this file), as a resource designer class reads them.</summary>
    public static class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("LocResources.Resources", typeof(Resources).Assembly);
        /// <summary>
        /// When Culture is null, GetString uses the current thread's UI culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        public static string Filter_All => ResourceManager.GetString("Filter_All", Culture);
        public static string No => ResourceManager.GetString("No", Culture);
        public static string None => ResourceManager.GetString("None", Culture);
        public static string SheetSet => ResourceManager.GetString("SheetSet", Culture);
        public static string Yes => ResourceManager.GetString("Yes", Culture);
    }
}
