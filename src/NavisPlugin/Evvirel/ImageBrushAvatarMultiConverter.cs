/*
 * Multi-binding converter that loads an image file, given as the first bound value, into a
 * BitmapImage. It returns null when fewer than two values arrive, the path is not a string, the
 * second value is not an ImageBrush, or the file cannot be read or decoded.
 */
using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using log = amazon.lib.Log;

namespace Evvirel
{
	public class ImageBrushAvatarMultiConverter : IMultiValueConverter
	{
		public static BitmapImage BitmapImageFromFile(string path)
		{
			try
			{
				byte[] bytes = File.ReadAllBytes(path);
				return BitmapImageFromByteArray(bytes);
			}
			catch
			{
				// Any read or decode failure yields null, so callers get null rather than an
				// exception.
				return null;
			}
		}

		public static BitmapImage BitmapImageFromStream(Stream stream)
		{
			BitmapImage bimg = new BitmapImage();
			bimg.BeginInit();
			bimg.StreamSource = stream;
			bimg.EndInit();
			return bimg;
		}

		public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
		{
			var stream = new MemoryStream(bytes);
			stream.Seek(0, SeekOrigin.Begin);
			return BitmapImageFromStream(stream);
		}

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values == null
                    || values.Length < 2)
				return null;

			var filePath = values[0] as string;
			// The brush is only type-checked and otherwise unused.
			var brushArg = values[1] as ImageBrush;
			if (filePath == null || brushArg == null)
				return null;

			return (filePath != null)
										? BitmapImageFromFile(filePath)
										: null;
		}
		public object[] ConvertBack(object value,  Type[]  targetType,  object parameter,  System.Globalization.CultureInfo  culture) { throw new NotSupportedException(); }
	}
}
