using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>A host with its own image code (the viewer) sets these; otherwise System.Drawing does the work.</summary>
        public static Func<Stream, int, int, Stream> CropAndResizePngWorker;
        public static Action<Stream, Stream> ConvertToPngWorker;

        /// <summary>
        /// The image scaled to cover width x height and cropped to it around its centre, as PNG in
        /// a new stream positioned at its start (a thumbnail).
        /// </summary>
        public static Stream CropAndResizePng(Stream image, int width, int height)
        {
            if (CropAndResizePngWorker != null)
                return CropAndResizePngWorker(image, width, height);
            using (var src = Image.FromStream(image))
            using (var dst = new Bitmap(width, height))
            {
                double scale = Math.Max((double)width / src.Width, (double)height / src.Height);
                int w = (int)Math.Ceiling(src.Width * scale), h = (int)Math.Ceiling(src.Height * scale);
                using (var g = Graphics.FromImage(dst))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, (width - w) / 2, (height - h) / 2, w, h);
                }
                var res = new MemoryStream();
                dst.Save(res, ImageFormat.Png);
                res.Position = 0;
                return res;
            }
        }

        /// <summary>Writes the image (JPEG or any format System.Drawing reads) to output as PNG.</summary>
        public static void ConvertToPng(Stream input, Stream output)
        {
            if (ConvertToPngWorker != null)
            {
                ConvertToPngWorker(input, output);
                return;
            }
            using (var img = Image.FromStream(input))
                img.Save(output, ImageFormat.Png);
        }
    }
}
