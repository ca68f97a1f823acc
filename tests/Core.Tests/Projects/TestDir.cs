using System.IO;

namespace Core.Tests.Projects
{
    static class TestDir
    {
        /// <summary>A new empty folder under the system temp folder.</summary>
        public static string Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-projects-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
