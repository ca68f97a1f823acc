/*
 * Turns a file path into a WPF bitmap for a multi-binding. Convert expects the path and an
 * ImageBrush, and returns null unless both are present. It then reads the whole file into memory
 * and builds a BitmapImage from that in-memory stream. The static helpers chain file to byte array
 * to stream, and only the file step catches errors. Converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace Evvirel
{
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Any exception from reading or decoding the file gives null instead of propagating, so a
        /// missing or unreadable avatar just leaves the binding empty.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromFile(string path)
        {
            try
            {
                return BitmapImageFromByteArray(System.IO.File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }
        public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromStream(System.IO.Stream stream)
        {
            System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            bitmap.EndInit();

            return bitmap;
        }

        public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            return BitmapImageFromStream(stream);
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 2) { return null; }
            string path = values[0] as string;
            System.Windows.Media.ImageBrush ib = values[1] as System.Windows.Media.ImageBrush;
            if (path == null || ib == null) { return null; }
            if (path != null)
            {
                return BitmapImageFromFile(path);
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
