using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using vim;

namespace Evvirel
{
    /// <summary>The bridge's helpers that VWBridge and IssueTracker call: the plug-in's origin, the preview, the issue thumbnail.</summary>
    static class Utils
    {
        /// <summary>
        /// The survey point as the plug-in reports it through its origin callback (millimetres, angle in
        /// radians), as the project location of the export or of an issue. Without a callback (no export
        /// dialog shown yet) the origin is zero.
        /// </summary>
        public static SProjectLocation GetProjectLocation(ExportParams exportParams)
        {
            double x = 0, y = 0, z = 0, angle = 0;
            if (VWBridge.m_projectOriginCallback != null)
                VWBridge.m_projectOriginCallback(ref x, ref y, ref z, ref angle);
            amazon.lib.Log.Write("ProjectOrigin : x = {0}, y = {1}, z = {2}, angle = {3}", x, y, z, angle);
            const double mm = 304.8;
            return new SProjectLocation { EastWest = x / mm, NorthSouth = y / mm, Angle = angle, Elevation = z / mm };
        }

        /// <summary>The project's preview: the image the plug-in renders to %TEMP%/vzt_thumb.jpg before it finishes.</summary>
        public static void UpdatePreview()
        {
            var thumbnail = Path.Combine(Path.GetTempPath(), "vzt_thumb.jpg");
            if (!File.Exists(thumbnail))
                return;
            using (var stream = File.OpenRead(thumbnail))
                vim.Vimexp2.InitialProject.WritePreview(stream);
        }

        /// <summary>An issue's small snapshot: the image scaled to 200 pixels wide, as PNG.</summary>
        public static byte[] ResizeImage(string filename)
        {
            using (var image = Image.FromFile(filename))
            {
                int width = Math.Min(200, image.Width);
                int height = Math.Max(1, image.Height * width / image.Width);
                using (var small = new Bitmap(image, width, height))
                using (var ms = new MemoryStream())
                {
                    small.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }

    /// <summary>The name 012's vimexpProject (built here too) gives the preview step of its Close.</summary>
    static class Utilites
    {
        public static void CreatePreview()
        {
            Utils.UpdatePreview();
        }
    }

    /// <summary>A number of the plug-in's JSON as a double: the served LitJson hands a whole number ("X":0) as int or long, and its (double) cast takes a double only.</summary>
    static class JsonNumber
    {
        public static double AsDouble(this LitJson.JsonData d) => d.IsInt ? (int)d : d.IsLong ? (long)d : (double)d;
    }

    class Logging
    {
        /// <summary>Routes trace output to the service log listener under the "vectorworks" name.</summary>
        public static void InitializeTraceListener()
        {
            ralveto.Utils.LogHelper.InitializeLog("vectorworks", null, new DorviLin.SLogTraceListener());
        }
    }
}
