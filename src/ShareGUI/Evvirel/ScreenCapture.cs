using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Evvirel
{
    /// <summary>Saves what each screen shows, for the logs of a failed job.</summary>
    public class ScreenCapture
    {
        /// <summary>One file per screen: fileName, with the screen's number before the extension from the second on.</summary>
        public void CaptureScreensToFiles(string fileName, ImageFormat format)
        {
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; ++i)
            {
                var bounds = screens[i].Bounds;
                using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(bitmap))
                        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    string file = i == 0 ? fileName : Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_" + i + Path.GetExtension(fileName));
                    bitmap.Save(file, format);
                }
            }
        }
    }
}
