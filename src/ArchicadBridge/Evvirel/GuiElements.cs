/*
 * WPF helpers for a user button. PercentageConverter scales a bound number by a percent given as
 * the converter parameter. ImageBrushAvatarMultiConverter turns a file path plus a default brush
 * into a BitmapImage. SignButton is a Button with three string dependency properties (user image,
 * user name, online image) for its style to bind to, and updateProperties sets the two image
 * values in one call.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.IO;

namespace Evvirel {
    /// <summary>
    /// Usable straight from XAML as a markup extension; every use of the extension gets the same
    /// cached instance.
    /// </summary>
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Created on first use by ProvideValue and then shared by all bindings that use the
        /// extension.
        /// </summary>
        private static PercentageConverter _instance;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter must be an integer string: value 200 with parameter "50" gives 200 *
            // 50 * 0.01 = 100. A null or non-numeric parameter makes int.Parse throw.
            return System.Convert.ToDouble(value) * int.Parse(parameter as String) * 0.01;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; binding back from the target throws.
            throw new NotImplementedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _instance ?? (_instance = new PercentageConverter());
        }
    }

    public class ImageBrushAvatarMultiConverter : IMultiValueConverter
    {
        /// <summary>
        /// Any failure (missing file, bad path, undecodable image) is swallowed and yields null, so
        /// callers never see an exception from here.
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

        /// <summary>
        /// The stream is set as the source between BeginInit and EndInit, and the image is read
        /// from the stream's current position.
        /// </summary>
        public static BitmapImage BitmapImageFromStream(Stream stream)
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = stream;
            img.EndInit();

            return img;
        }

        public static BitmapImage BitmapImageFromByteArray(Byte[] bytes)
        {
            MemoryStream stream = new MemoryStream(bytes);
            // Rewinds to the start before decoding, because BitmapImageFromStream reads from
            // wherever the stream stands.
            stream.Seek(0, SeekOrigin.Begin);

            return BitmapImageFromStream(stream);
        }

        #region IMultiValueConverter Members

        /// <summary>
        /// Expects values[0] to be a path string and values[1] an ImageBrush. The brush is only
        /// checked for its type and is never part of the result.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            { // Wrong array size
                return null;
            }

            string avatarUrl = values[0] as string;
            ImageBrush defaultImage = values[1] as ImageBrush;

            if (avatarUrl == null || defaultImage == null)
            { // wrong argument type
                return null;
            }

            if (avatarUrl != null)
            {   // load as file
                // The string is read as a local file path, and a path that cannot be loaded gives
                // null through BitmapImageFromFile.
                return BitmapImageFromFile(avatarUrl);
            }

            return null;
        }

        #endregion

        #region IMultiValueConverter Members

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way; binding back throws.
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// Button whose look comes from a style keyed on its own type, with three string properties for
    /// that style to bind to.
    /// </summary>
    public class SignButton : Button
    {
        public static readonly DependencyProperty UserImageProperty;
        public static readonly DependencyProperty UserNameProperty;
        public static readonly DependencyProperty OnlineImageProperty;

        /// <summary>
        /// File names only; updateProperties copies one of the two into OnlineImage depending on
        /// the online flag.
        /// </summary>
        static string onlineImage = "avatar_online.png";
        static string offlineImage = "avatar_offline.png";

        static SignButton()
        {
            UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
            UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
            OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

            // Makes WPF look up a default style keyed by SignButton instead of Button's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        /// <summary>
        /// Example: updateProperties(true, "a.png") sets UserImage to "a.png" and OnlineImage to
        /// "avatar_online.png", and leaves UserName unchanged.
        /// </summary>
        public void updateProperties(bool isOnline, string avatarUrl)
        {
            UserImage = avatarUrl;
            OnlineImage = isOnline ? onlineImage : offlineImage;
        }

        /* ------------------- User image property  ------------------- */
        public string UserImage
        {
            // CLR wrapper over the dependency property, so code, bindings and styles all read and
            // write the same value.
            get { return (string)GetValue(UserImageProperty); }
            set { SetValue(UserImageProperty, value); }
        }

        /* ------------------- UserName property  ------------------- */
        public string UserName
        {
            get { return (string)GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        /* ------------------- Online image property  ------------------- */
        public string OnlineImage
        {
            get { return (string)GetValue(OnlineImageProperty); }
            set { SetValue(OnlineImageProperty, value); }
        }
    }
}
