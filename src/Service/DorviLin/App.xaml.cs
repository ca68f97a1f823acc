/*
 * Starts a background service as a WPF application with no required window. Startup takes a write
 * lock on a file in the working folder, retrying it, and in info mode lets the user pick another
 * folder when the lock fails. It then starts the service server, sets up the registry-backed
 * capability callbacks, points every cache at the working folder, creates the network client and
 * starts a timer that updates it. The lock attempt fills errorMessage, so the error dialogs only
 * show useful text after it has run. OnExit shuts the pieces down again.
 */
using System;
using System.Windows;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Windows.Threading;
using vim;
using amazon.lib;
using amazon.lib.Notifier;
using System.Linq;
using ralveto;
using Utils = ralveto.Utils;
using System.Windows.Forms;
using System.Globalization;

namespace DorviLin
{
	public partial class App : System.Windows.Application
	{
		private DispatcherTimer timerTick;
		/// <summary>
		/// TimeSpan counts in 100 ns ticks, so 1,000,000 ticks is 100 ms and the timer fires about
		/// ten times a second.
		/// </summary>
		public const int TICK_PERIOD = 1000000;
		public void Timer_Tick(object sender, EventArgs e)
		{
			// Locking the server singleton keeps network updates from running alongside any other
			// code that locks the same object.
			lock (ServiceServer.Singleton)
			{
				try
				{
					NetworkBaseClient.Instance.Update();
				}
				catch (Exception ex)
				{
					// The exception is logged and swallowed, so one failed update does not stop
					// later ticks.
					SLog.Write("{0}", ex.ToString());
				}
			}
		}
		private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			var str = e.Exception.ToString();
			Log.Write("Dispatcher_UnhandledException: {0}", str);
			Log.Flush();
			// Setting Handled keeps the application running after the exception; the report is
			// queued with the full log and sent later by MainThreadActions.
			e.Handled = true;
			MainThreadActions.Add(() =>
			{
				str += Log.FullLog();
				var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
				ExceptionSubmit.Send(
					"DorviLin UnhandledException",
					str,
					"editor",
					amazon.lib.RevisionControl.BuildNumber,
					deviceId,
					false);
			});
		}

		/// <summary>
		/// Holds the message from the last failed lock attempt and is cleared on success; both
		/// startup error dialogs add it to their text.
		/// </summary>
		internal static string errorMessage;


		private static void initUserCapsReadWriteCallbacks()
		{
			string ViewerRegKey = "Software\\Daltalia\\Evvirel";
			string IssuesKey = "cloud.issues_h3295540016";
			string screenSharingKey = "cloud.screenSharing_h4156002526";

			// If the key is missing, caps is left unchanged; a missing value reads as 0, which
			// gives false. The callback returns true in every case.
			ralveto.Utils.ReadUserCapsFunc = (ref UserInfo.Capabilities caps) =>
			{
				using (var regKeyViz = Registry.CurrentUser.OpenSubKey(ViewerRegKey))
				{
					if (regKeyViz != null)
					{
						//NOTE: Value n/a by default to allow to use values saved by viewer if service is started from the scratch
						caps.Issues = ((int)regKeyViz.GetValue(IssuesKey, 0)) != 0;
						caps.ScreenSharing = ((int)regKeyViz.GetValue(screenSharingKey, 0)) != 0;
					}
				}
				return true;
			};

			// OpenSubKey never creates the key, so nothing is written when it does not exist.
			ralveto.Utils.WriteUserCapsFunc = (caps) =>
			{
				using (var regKeyViz = Registry.CurrentUser.OpenSubKey(ViewerRegKey, true))
				{
					if (regKeyViz != null)
					{
						regKeyViz.SetValue(IssuesKey, caps.Issues ? 1 : 0);
						regKeyViz.SetValue(screenSharingKey, caps.ScreenSharing ? 1 : 0);
					}
				}
			};
		}
		/// <summary>
		/// Stays open for the life of the process. FileShare.Read lets others read the file, but a
		/// second open for writing fails, so a second instance cannot lock the same folder.
		/// </summary>
		private System.IO.FileStream lockStream;
		private bool lockWorkingFolder()
		{
			int tryCount = 3;
			// Makes three attempts with a 10 ms pause between them: tryCount goes 3→2, 2→1, 1→0,
			// and there is no pause after the last failure.
			while (tryCount-- > 0)
			{
				try
				{
					var fname = System.IO.Path.Combine(Utils.WindowsWorkingFolder(), ".lock");
					lockStream = new System.IO.FileStream(fname, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
					errorMessage = null;
					return true;
				}
				catch (Exception e)
				{
					errorMessage = e.Message;
					if (tryCount > 0)
					{
						System.Threading.Thread.Sleep(10);
					}
				}
			}
			return false;
		}
		private bool showErrorMessageYesNo(string msg)
		{
			// If building the text throws, for example while looking up the working folder, the
			// partial message plus the exception text is shown.
			try
			{
				msg += "\n";
				msg += errorMessage;
				msg += "\n\n";
				msg += "Current working folder: '";
				msg += Utils.WindowsWorkingFolder();
				msg += "'";
				msg += "\n\n";
				msg += "Working folder is used to store the local cache of the models. You can define the new location for the working folder to resolve the problem. All local projects and unsynced changes will not be available in Evvirel after that, but you can copy the contents from the old working folder manually.";
				msg += "\n\n";
				msg += "Do you wish to change the working folder location now?";
			}
			catch (System.Exception ex)
			{
				msg += " : " + ex.Message;
			}
			return System.Windows.MessageBox.Show("Startup error : " + msg, "DorviLin", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
		}
		private void showErrorMessage(string msg)
		{
			try
			{
				msg += "\n";
				msg += errorMessage;
				msg += "\n\n";
				msg += "Current working folder: '";
				msg += Utils.WindowsWorkingFolder();
				msg += "'";
			}
			catch (System.Exception ex)
			{
				msg += " : " + ex.Message;
			}
			System.Windows.MessageBox.Show("Startup error : " + msg, "DorviLin");
		}
		protected override void OnStartup(StartupEventArgs e)
		{
			// Info mode is on when any argument is exactly "info".
			var isInfoMode = e != null && e.Args != null && e.Args.Length > 0 && e.Args.Contains("info");
			// Only info mode with a Yes answer loops back to retry; every other failure exits with
			// -1.
			for (;;)
			{
				if (lockWorkingFolder())
				{
					break;
				}
				else if (isInfoMode && showErrorMessageYesNo("Working folder is locked."))
				{
					System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
					dlg.Description = "Specify the new working folder location. This must not be a network location.";

					var result = dlg.ShowDialog();
					if (result != System.Windows.Forms.DialogResult.OK)
					{
						OnServerExit(-1);
						return;
					}
					// The loop then tries to lock the newly chosen folder.
					Utils.SetWindowsWorkingFolder(dlg.SelectedPath);
					continue;
				}
				OnServerExit(-1);
				return;
			}

			if (!ServiceServer.Singleton.Begin())
			{
				showErrorMessage("Unexpected error.");
				OnServerExit(-1);
				return;
			}

			// With explicit shutdown, closing windows does not end the service; only OnServerExit
			// does.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;

			System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
			System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

			HostApp.set(HostApp.Runtime.PC, HostApp.Id.DorviLin, false);
			initUserCapsReadWriteCallbacks();

			System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;
			// The same path is used as the root for revision control, the marker and misc-file
			// caches and the web download cache.
			amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
			vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
			vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);

			amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);
			
			ralveto.Utils.LogHelper.InitializeLog("service");

			ralveto.Web.SecuretyProtocolUpdate();

			// Init Network client
			new NetworkClient();
			// The two constructed objects are not kept in any variable here.
			new ralveto.ProjectParams();

			timerTick = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Normal);
			timerTick.Tick += new EventHandler(Timer_Tick);
			timerTick.Interval = new TimeSpan(TICK_PERIOD);
			timerTick.Start();

			ServiceServer.Singleton.appShare.OnlineStart();
			// The import scheduler is queued to run later on the main thread, after online start.
			MainThreadActions.Add(() =>
			{
				ServiceServer.Singleton.appShare.launchImportSheduler(false);
			});
		}

		protected override void OnExit(ExitEventArgs e)
		{
			ServiceServer.Singleton.End();
			if (NetworkClient.Client != null)
			{
				NetworkClient.Client.OnApplicationQuit();
			}
			amazon.lib.RevisionControl.Terminate();
			ralveto.Utils.LogHelper.CloseLog();
			System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
		}

		public void OnServerExit(int exitCode)
		{
			// Shutdown passes exitCode on as the process exit code; startup failures use -1.
			Shutdown(exitCode);
		}
	}
}
