/*
 * A button that exposes a user's avatar image, name and online-state image as dependency
 * properties, so its template can bind to them. The static constructor registers the three
 * properties and points the default style key at this type. updateProperties then sets the avatar
 * and picks the online or offline image name.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvirel
{
    public class SignButton : Button
    {
        public static readonly DependencyProperty UserImageProperty;
        public static readonly DependencyProperty UserNameProperty;
        public static readonly DependencyProperty OnlineImageProperty;
        static string onlineImage = "avatar_online.png";
        static string offlineImage = "avatar_offline.png";
        static SignButton()
        {
            UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
            UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
            OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));
            // Makes WPF look up a default style keyed by SignButton instead of Button's, so the
            // control's look comes from its own theme style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(SignButton),
                new FrameworkPropertyMetadata(typeof(SignButton)));
        }

        public void updateProperties(bool isOnline, string avatarUrl)
        {
            UserImage = avatarUrl;
            // Only a file name is stored, either avatar_online.png or avatar_offline.png; turning
            // it into an image is left to whatever binds OnlineImage.
            OnlineImage = (isOnline) ? onlineImage : offlineImage;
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
