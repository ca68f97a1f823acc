using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ralveto
{
	public static partial class Utils
	{
		/// <summary>
		/// Sets the enterprise server of this installation for the user: values "Url" and "SSOUrl" of
		/// HKCU\Software\Daltalia LLC\Evvirel4\Server (a null value removes it). GetServerConfigData reads the URL.
		/// </summary>
		public static void SetServerConfigData(string url, string ssoUrl)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Daltalia LLC\Evvirel4\Server"))
			{
				if (url != null) key.SetValue("Url", url); else key.DeleteValue("Url", false);
				if (ssoUrl != null) key.SetValue("SSOUrl", ssoUrl); else key.DeleteValue("SSOUrl", false);
			}
		}

		/// <summary>
		/// Size in bytes of the project's local data (its own folder beside its file, or of its cache for a cloud
		/// project; 0 when there is none), counted in the background and answered on the main thread.
		/// </summary>
		public static void RequestProjectCacheSize(ProjectReference reference, Action<ProjectReference, long> callback)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(_ =>
			{
				long size = 0;
				try
				{
					string dir = reference == null ? null : !string.IsNullOrEmpty(reference.FilePath) ? Path.Combine(Path.GetDirectoryName(reference.FilePath), reference.FolderName) : ProjectReference.MakeProjectDir(reference.BucketName);
					if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
						size = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
				}
				catch (Exception e)
				{
					amazon.lib.Log.Write("RequestProjectCacheSize : {0}", e.Message);
				}
				if (callback != null)
					vim.MainThreadActions.Add(() => callback(reference, size));
			});
		}

		public static partial class LogHelper
		{
			/// <summary>
			/// Keeps the log folder under maxBytes, at most once a day: the oldest log files (and, with
			/// delete_folders, the oldest sub-folders) go first; this session's log stays. The time of the
			/// last cleanup is read and written through the given functions (an empty text: never).
			/// </summary>
			public static void Cleanup(long maxBytes, Func<string> getLastCleanup, Action<string> setLastCleanup, bool delete_folders = false, string folder = null)
			{
				DateTime last;
				string stamp = getLastCleanup != null ? getLastCleanup() : null;
				if (!string.IsNullOrEmpty(stamp) && DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)
					&& DateTime.UtcNow - last < TimeSpan.FromDays(1))
					return;
				folder = folder ?? (LogFilePath != null ? Path.GetDirectoryName(LogFilePath) : Path.Combine(GlobalConfig.WorkingFolder, "Logs"));
				if (!Directory.Exists(folder))
					return;
				var entries = new List<FileSystemInfo>();
				var dir = new DirectoryInfo(folder);
				entries.AddRange(dir.GetFiles());
				if (delete_folders)
					entries.AddRange(dir.GetDirectories());
				Func<FileSystemInfo, long> size = e => e is FileInfo ? ((FileInfo)e).Length : ((DirectoryInfo)e).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
				long total = entries.Sum(size);
				foreach (var e in entries.OrderBy(e => e.LastWriteTimeUtc))
				{
					if (total <= maxBytes)
						break;
					if (LogFilePath != null && string.Equals(e.FullName, Path.GetFullPath(LogFilePath), StringComparison.OrdinalIgnoreCase))
						continue;
					long s = size(e);
					try
					{
						if (e is DirectoryInfo) ((DirectoryInfo)e).Delete(true); else e.Delete();
						total -= s;
					}
					catch (Exception ex)
					{
						amazon.lib.Log.Write("log cleanup {0} : {1}", e.FullName, ex.Message);
					}
				}
				if (setLastCleanup != null)
					setLastCleanup(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
			}
		}
	}
}
