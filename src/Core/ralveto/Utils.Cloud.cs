using Microsoft.Win32;

namespace ralveto
{
	public static partial class Utils
	{
		/// <summary>
		/// Proxy of the web requests; used only while IsOn. A port that did not parse stays 0.
		/// </summary>
		public class ProxySetting
		{
			public bool IsOn;
			public string host;
			public int port;
			public string UserName;
			public string Password;
		}

		/// <summary>
		/// The enterprise server this installation was set up for: values "Url" and "License" of
		/// HKCU (else HKLM) \Software\Daltalia LLC\Evvirel4\Server; null where not set.
		/// </summary>
		public static void GetServerConfigData(out string url, out string license)
		{
			url = license = null;
			foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
			{
				using (var key = root.OpenSubKey(@"Software\Daltalia LLC\Evvirel4\Server"))
				{
					if (key == null)
						continue;
					url = url ?? key.GetValue("Url") as string;
					license = license ?? key.GetValue("License") as string;
				}
			}
		}
	}
}
