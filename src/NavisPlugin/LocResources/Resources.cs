using System.Globalization;
using System.Resources;

namespace LocResources
{
    /// <summary>The Navisworks plug-in's strings (Resources.resx beside this file), as a resource designer class reads them.</summary>
    public static class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("LocResources.Resources", typeof(Resources).Assembly);
        public static CultureInfo Culture { get; set; }

        public static string PointCloudCategory => ResourceManager.GetString("PointCloudCategory", Culture);
        public static string Warning_UntitledProject => ResourceManager.GetString("Warning_UntitledProject", Culture);
    }
}
