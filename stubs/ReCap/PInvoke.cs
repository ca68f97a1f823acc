// Stand-in for the OBJ importer (src/ImportOBJ)'s P/Invoke binding to the native ReCap SDK helper (getProjectInfo), which
// no registry serves. A ReCap project (.rcp) is read as a zip archive whose scans are text entries
// (.xyz or .pts: one point per line, "x y z" first, other columns ignored; a .pts count line has one
// number only and is skipped). It answers the number of points and the origin of the cloud, the
// lowest corner of their bounding box.
using System;
using System.Globalization;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace MellaLor
{
    public static class PInvoke
    {
        /// <summary>0 on success; -1 when the file cannot be read as a project.</summary>
        public static int getProjectInfo(string path, double[] origin, ulong[] count)
        {
            try
            {
                double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
                ulong n = 0;
                using (var zip = new ZipFile(path))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                        if (!entry.IsFile || (ext != ".xyz" && ext != ".pts"))
                            continue;
                        using (var reader = new StreamReader(zip.GetInputStream(entry)))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                var words = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (words.Length < 3)
                                    continue;
                                for (int i = 0; i < 3; i++)
                                    min[i] = Math.Min(min[i], double.Parse(words[i], CultureInfo.InvariantCulture));
                                n++;
                            }
                        }
                    }
                }
                count[0] = n;
                for (int i = 0; i < 3; i++)
                    origin[i] = n == 0 ? 0 : min[i];
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
