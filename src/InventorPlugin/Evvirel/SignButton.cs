/*
 * A WPF button that shows a user's avatar, name and an online or offline badge. Each is exposed as
 * a string dependency property so a template can bind to it, and updateProperties switches the
 * avatar and badge together.
 */
using System.Windows;

namespace Evvirel
{
    public class SignButton : System.Windows.Controls.Button
    {
        static string onlineImage = "avatar_online.png";
        static string offlineImage = "avatar_offline.png";
        public static readonly DependencyProperty UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
        public static readonly DependencyProperty OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));

        static SignButton()
        {
            // Points the default style key at SignButton so that its own themed style is looked up
            // instead of the Button style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        /// <summary>
        /// Sets only the avatar and the badge; e.g. isOnline false picks avatar_offline.png.
        /// UserName is left unchanged.
        /// </summary>
        public void updateProperties(bool isOnline, string avatarUrl)
        {
            UserImage = avatarUrl;
            OnlineImage = isOnline ? onlineImage : offlineImage;
        }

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
