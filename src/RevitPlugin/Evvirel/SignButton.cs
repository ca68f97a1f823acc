/*
 * Button that exposes the user's image, name and online-state image as dependency properties for
 * its template to bind to; its look comes from a default style keyed to this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvirel
{
    public class SignButton : Button
    {
        /// <summary>
        /// File names that updateProperties assigns to OnlineImage.
        /// </summary>
        static string onlineImage = "avatar_online.png";
        static string offlineImage = "avatar_offline.png";

        public static readonly DependencyProperty UserImageProperty =
              DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));

        public static readonly DependencyProperty UserNameProperty =
              DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));

        public static readonly DependencyProperty OnlineImageProperty =
             DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

        /// <summary>
        /// Overriding the default style key makes WPF look up a style defined for SignButton rather
        /// than for Button.
        /// </summary>
        static SignButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        /// <summary>
        /// Sets the avatar and picks the online or offline file name; UserName is left unchanged.
        /// </summary>
        public void updateProperties(bool isOnline, string avatarUrl)
        {
            UserImage = avatarUrl;
            OnlineImage = isOnline ? onlineImage : offlineImage;
        }

        /// <summary>
        /// The wrappers only call GetValue and SetValue, so no extra logic runs when bindings
        /// change these properties.
        /// </summary>
        public string UserImage
        {
            get { return (string)GetValue(UserImageProperty); }
            set { SetValue(UserImageProperty, value); }
        }

        public string UserName
        {
            get { return (string)GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        public string OnlineImage
        {
            get { return (string)GetValue(OnlineImageProperty); }
            set { SetValue(OnlineImageProperty, value); }
        }
    }
}
