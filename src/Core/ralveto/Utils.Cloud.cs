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
			public bool BypassOnLocal;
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
			/// <summary>
			/// This installation's id for usage statistics, kept in HKCU\Software\Daltalia
			/// LLC\Evvirel4 "DeviceId" (made on first use); si describes this machine.
			/// </summary>
			public static string GetDeviceId(ref SystemInfo si)
			{
				using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Daltalia LLC\Evvirel4"))
				{
					var id = key.GetValue("DeviceId") as string;
					if (string.IsNullOrEmpty(id))
					{
						id = CreateDeviceId(ref si);
						key.SetValue("DeviceId", id);
					}
					if (si == null)
						si = SystemInfo.Current();
					return id;
				}
			}

			/// <summary>This installation's id for usage statistics (see GetDeviceId).</summary>
			public static string DeviceId
			{
				get
				{
					SystemInfo si = null;
					return GetDeviceId(ref si);
				}
			}

			public static int GetMaxUploadTasks() { return intSetting("EVVIREL_MAX_UPLOAD_TASKS", 4); }
			public static int GetNumUploadAttemps() { return intSetting("EVVIREL_NUM_UPLOAD_ATTEMPS", 3); }
		}

		public delegate bool ReadUserCapsDelegate(ref vim.UserInfo.Capabilities caps);

		/// <summary>Restores the capabilities of the signed-in user that the app kept (false: none kept).</summary>
		public static ReadUserCapsDelegate ReadUserCapsFunc = (ref vim.UserInfo.Capabilities caps) => false;
		/// <summary>Keeps the capabilities the account reported, for ReadUserCapsFunc of a later start.</summary>
		public static System.Action<vim.UserInfo.Capabilities> WriteUserCapsFunc = caps => { };

		/// <summary>Inflates DEFLATE (zlib) content of input into output; buffer may be null.</summary>
		public static void Decompress2Stream(System.IO.Stream input, byte[] buffer, System.IO.Stream output)
		{
			using (var inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(input) { IsStreamOwner = false })
				ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(inflater, output, buffer ?? new byte[64 * 1024]);
		}

		/// <summary>The MIME type of a file extension (".jpg"), "application/octet-stream" when unknown.</summary>
		public static string MimeTypeFromExtension(string extension)
		{
			switch ((extension ?? "").ToLowerInvariant())
			{
				case ".jpg": case ".jpeg": return "image/jpeg";
				case ".png": return "image/png";
				case ".gif": return "image/gif";
				case ".bmp": return "image/bmp";
				case ".json": return "application/json";
				case ".txt": return "text/plain";
				default: return "application/octet-stream";
			}
		}

		/// <summary>Separates a property's group from its name in a property key ("group::name").</summary>
		public const string GROUP_DELIMETER = "::";

		/// <summary>Bytes of the files in folder (matching pattern, "" for all), with subfolders when recursive; 0 for no folder.</summary>
		public static long DirectorySize(string folder, string pattern, bool recursive)
		{
			if (!System.IO.Directory.Exists(folder))
				return 0;
			long size = 0;
			foreach (var file in System.IO.Directory.GetFiles(folder, string.IsNullOrEmpty(pattern) ? "*" : pattern,
				recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly))
				size += new System.IO.FileInfo(file).Length;
			return size;
		}

		/// <summary>The machine a device id stands for.</summary>
		public class SystemInfo
		{
			public string machineName;
			public string osVersion;
			public int processorCount;
			/// <summary>Physical memory in MB (GetHardwareInfo fills it).</summary>
			public long system_memory;
			// what the viewer reports of the device (016 Statistics.CollectSystemInfo)
			public string uniqId;
			public string device_model;
			public string os;
			public string processor;
			public string system_language;
			public string video_memory;
			public string video_name;
			public string video_opengl;
			public string video_resolution;
			public string word_length;

			public static SystemInfo Current()
			{
				return new SystemInfo { machineName = System.Environment.MachineName, osVersion = System.Environment.OSVersion.ToString(), processorCount = System.Environment.ProcessorCount };
			}
		}

		/// <summary>A new device id (and si for this machine).</summary>
		public static string CreateDeviceId(ref SystemInfo si)
		{
			si = SystemInfo.Current();
			return System.Guid.NewGuid().ToString("N");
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
