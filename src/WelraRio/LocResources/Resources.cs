using System.Globalization;
using System.Resources;

namespace LocResources
{
    /// <summary>WelraRio's strings (Resources.resx beside this file), as a resource designer class reads them.</summary>
    public static class Resources
    {
        public static readonly ResourceManager ResourceManager = new ResourceManager("LocResources.Resources", typeof(Resources).Assembly);
        public static CultureInfo Culture { get; set; }

        /// <summary>{0}: the CAD program (vim.HostApp.Id).</summary>
        public static string PathToTheCadNotFound => ResourceManager.GetString("PathToTheCadNotFound", Culture);
    }
}
