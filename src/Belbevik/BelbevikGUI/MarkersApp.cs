/*
 * Hosts the marker runtime inside a WPF process. The protected constructor records the target
 * application in a static property and makes the new object the static Instance, so the most
 * recently constructed subclass wins. OnStartup registers an unhandled-exception handler on the
 * current dispatcher and points the marker, misc-file and web download caches at the configured
 * working folder. It also starts a dispatcher timer that pumps NetworkBaseClient. OnShutdown
 * removes the handler again.
 */
using amazon.lib;
using amazon.lib.Notifier;
using System;
using System.Windows.Threading;
using vim;
using MarkerAPI = vim.MarkerAPI;
using MiscFilesAPI = vim.MiscFilesAPI;
using ralveto;
using Web = amazon.lib.Web;

namespace BelbevikGUI
{
    public class MarkersApp
    {
        public enum TargetAppEnum
        {
            EvvirelMarkers = 0,
            EvvirelEditor = 1,
            Revit = 2,
            Autocad = 3,
            Navisworks = 4
        }
        public static TargetAppEnum TargetApp { get; private set; }
        static MarkersApp instance;
        public static MarkersApp Instance { get { return instance; } }

        DispatcherTimer timerTick;
        /// <summary>
        /// The value is in TimeSpan ticks of 100 ns, so 1,000,000 ticks gives a 100 ms timer
        /// interval.
        /// </summary>
        public const int TICK_PERIOD = 1000000;
        private bool isStarted;

        public void Timer_Tick(object sender, EventArgs e)
        {
            // Exceptions from Update are logged and swallowed so the timer keeps firing.
            try
            {
                if (null != NetworkBaseClient.Instance)
                {
                    NetworkBaseClient.Instance.Update();
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string msg = e.Exception.ToString();

            // The log is flushed before the handled decision, so the entry is written even if the
            // exception then ends the process.
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();

            // For the Evvirel targets every exception is handled; for others only when "marker"
            // or "amazon.lib" appears after the first character of the text.
            if (   TargetApp == TargetAppEnum.EvvirelEditor
                || TargetApp == TargetAppEnum.EvvirelMarkers
                || msg.IndexOf("marker", StringComparison.InvariantCultureIgnoreCase) > 0
                || msg.IndexOf("amazon.lib", StringComparison.InvariantCultureIgnoreCase) > 0 )
            {
                // Marking the exception handled keeps WPF from terminating. The report is then
                // built and sent later from the main-thread action list, with the full log
                // appended to the message.
                e.Handled = true;

                MainThreadActions.Add(() =>
                {
                    msg += Log.FullLog(0 /* form beginning */);
                    ralveto.Utils.SystemInfo systemInfo = null;
                    string hardware_id = ralveto.Utils.GlobalConfig.GetDeviceId(ref systemInfo);
                    ExceptionSubmit.Send(
                        "EvvirelMarkers " + TargetApp + " UnhandledException",
                        msg,
                        "editor",
                        RevisionControl.BuildNumber,
                        hardware_id,
                        false
                    );
                });
            }
        }

        public void OnStartup(bool isConnectionEnable = false)
        {
            // The handler is tied to the dispatcher of the calling thread, so OnShutdown must run
            // on that same thread to detach it.
            Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;

            // The working folder is read once and shared by the marker cache, the misc-file cache
            // and the web download cache.
            RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);

            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);

            this.timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            this.timerTick.Tick += new EventHandler(this.Timer_Tick);
            this.timerTick.Interval = new TimeSpan(TICK_PERIOD);
            this.timerTick.Start();

            Web.CheckConnectStart(true);

            isStarted = true;
        }
        public void OnShutdown()
        {
            // Without a prior OnStartup there is no handler to remove.
            if (!isStarted) return;
            Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
        }

        protected MarkersApp(TargetAppEnum targetApp)
        {
            TargetApp = targetApp;
            instance = this;
        }
    }
}
