/*
 * WPF multi-value converter that loads the avatar image file named by the first bound value, but
 * only when the second bound value is an ImageBrush. The static helpers read the whole file into
 * memory and decode a BitmapImage from that memory stream.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Evvirel
{
    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Returns null on any failure, such as a missing file or bytes that do not decode as an
        /// image.
        /// </summary>
        public static BitmapImage BitmapImageFromFile(string path)
        {
            try
            {
                return BitmapImageFromByteArray(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }

        public static BitmapImage BitmapImageFromStream(Stream stream)
        {
            BitmapImage bitmapimage = new BitmapImage();
            bitmapimage.BeginInit();
            bitmapimage.StreamSource = stream;
            bitmapimage.EndInit();
            return bitmapimage;
        }

        public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            MemoryStream stream = new MemoryStream(bytes);
            stream.Seek(0, SeekOrigin.Begin);
            return BitmapImageFromStream(stream);
        }     

        /// <summary>
        /// Returns null when fewer than two values arrive or either value has the wrong type; the
        /// brush is only checked and is not used.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                return null;
            }

            string avatar = values[0] as string;
            ImageBrush btnAvatarImgBrush = values[1] as ImageBrush;
            if (avatar == null || btnAvatarImgBrush == null)
            {
                return null;
            }

            return (avatar == null ? null : BitmapImageFromFile(avatar));             
        }       

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
