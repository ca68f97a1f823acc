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

		public static partial class GlobalConfig
		{
			/// <summary>Which cloud service the storage settings are for (setting EVVIREL_MODE; Prod when unset).</summary>
			public enum Mode { Devel, Stage, Prod }

			static int intSetting(string name, int def)
			{
				int v;
				return int.TryParse(System.Environment.GetEnvironmentVariable(name), out v) && v > 0 ? v : def;
			}

			public static Mode GetSettingsMode()
			{
				Mode mode;
				return System.Enum.TryParse(System.Environment.GetEnvironmentVariable("EVVIREL_MODE"), true, out mode) ? mode : Mode.Prod;
			}

			/// <summary>Tries of a storage request (setting EVVIREL_NUM_ATTEMPS).</summary>
			public static int GetNumAttemps(int def) { return intSetting("EVVIREL_NUM_ATTEMPS", def); }
			/// <summary>Parallel connections to the storage (setting EVVIREL_CONNECTION_LIMIT).</summary>
			public static int GetConnectionLimit() { return intSetting("EVVIREL_CONNECTION_LIMIT", 10); }
			public static int GetMaxUploadTasks() { return intSetting("EVVIREL_MAX_UPLOAD_TASKS", 4); }
			public static int GetNumUploadAttemps() { return intSetting("EVVIREL_NUM_UPLOAD_ATTEMPS", 3); }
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
