/*
 * WPF button carrying three string dependency properties, for a user avatar path, a user name and
 * an online-status image, which its style can bind to. The static constructor points the default
 * style key at SignButton and registers the properties. updateProperties sets the avatar and picks
 * one of two fixed image names from the online flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvirel	
{
	public class SignButton : Button
	{
		private static string onlineImage = "avatar_online.png";
		private static string offlineImage = "avatar_offline.png";
		public static readonly DependencyProperty UserImageProperty;
		public static readonly DependencyProperty UserNameProperty;
		public static readonly DependencyProperty OnlineImageProperty;

		static SignButton()
		{
			// Without this override the button would take the plain Button style rather than one
			// keyed to SignButton.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SignButton), new FrameworkPropertyMetadata(typeof(SignButton)));

			UserImageProperty = DependencyProperty.Register("UserImage", typeof(string), typeof(SignButton));
			UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SignButton));
			OnlineImageProperty = DependencyProperty.Register("OnlineImage", typeof(string), typeof(SignButton));
		}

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
