/*
 * Loads a bitmap from a file path for a WPF multi-binding, returning null instead of throwing when
 * the inputs are unusable or the file can't be read. Convert checks its two bound values, then
 * hands the path to BitmapImageFromFile, which reads all the bytes, wraps them in a MemoryStream
 * and lets BitmapImageFromStream decode them inside a BeginInit/EndInit pair.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Data;
using System.Windows;

namespace Evvirel
{
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        public static BitmapImage BitmapImageFromFile(string path)
        {
            try
            {
                return BitmapImageFromByteArray(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                // Any exception from reading or decoding, such as a missing or locked file, yields
                // null, so the binding shows no image.
                return null;
            }
        }

        public static BitmapImage BitmapImageFromStream(Stream stream)
        {
            var bmi = new BitmapImage();
            // StreamSource may only be assigned between BeginInit and EndInit.
            bmi.BeginInit();
            bmi.StreamSource = stream;
            bmi.EndInit();


            return bmi;
        }

        public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            var stream = new MemoryStream(bytes);

            stream.Seek(0, SeekOrigin.Begin);

            return BitmapImageFromStream(stream);
        }

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Needs at least two values, a string path first and an ImageBrush second; if either
            // is missing or of another type, the result is null.
            if (values == null || values.Length < 2) return null;
            var path = values[0] as string;
            var imageBrush = values[1] as ImageBrush;
            if (path == null || imageBrush == null) return null;

            if (path != null)
                return BitmapImageFromFile(path);

            return null;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
