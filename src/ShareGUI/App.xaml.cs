using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorviLin;
using vim;

namespace BribeRo
{
    /// <summary>
    /// The ShareGUI process (AppType.ShareGUI). The service starts it with no arguments (or with an
    /// evvirel:// link); it joins the service as AppShareGUIMaster and does the jobs other apps ask
    /// of it (export flow, clash import, night exports, issue spreadsheets, uploader for the viewer,
    /// edit in editor). Each job calls HostStartup with its session name; OpAppExit ends the process
    /// with the job's code. Main runs the WPF application that shows the jobs' windows; the state
    /// of the process is here, apart from it, so that the jobs without windows run without WPF.
    /// </summary>
    public partial class App
    {
        public static App THIS;
        public static AppShareGUIMaster ShareGUI;
        public static readonly DateTime TimeStarted = DateTime.Now;

        // The windows (and the WPF application) are kept as objects: Mono loads the types of a
        // class's fields with the class, and it has no WPF to load them from.
        object markers, night, clashes, projects, wpf;

        /// <summary>The windows of the running job; each clears its own when it closes.</summary>
        public MarkersWindow markersWindow { get { return (MarkersWindow)markers; } set { markers = value; } }
        public NightWindow nightWindow { get { return (NightWindow)night; } set { night = value; } }
        public ClashesWindow clashesWindow { get { return (ClashesWindow)clashes; } set { clashes = value; } }
        public ProjectsWindow projectsWindow { get { return (ProjectsWindow)projects; } set { projects = value; } }
        public bool HasNightWindow { get { return night != null; } }

        /// <summary>Name of the job's session (its log file name); null until HostStartup.</summary>
        public string HostMode { get; private set; }

        /// <summary>TimeSpan counts in 100 ns ticks: 0.1 s, as the service's timer.</summary>
        public const int TICK_PERIOD = 1000000;
        DispatcherTimer timerTick;

        /// <summary>The WPF application of the process.</summary>
        public Application WpfApplication { get { return (Application)wpf; } private set { wpf = value; } }

        public App()
        {
            THIS = this;
        }

        void OnStartup(StartupEventArgs e)
        {
            WpfApplication.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            Init();
            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            timerTick.Tick += (sender, args) => Tick();
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();
            Connect(connected =>
            {
                if (!connected)
                    OpAppExit(-1);
                else if (e.Args.Length > 0)
                    MainThreadActions.Add(() => ShareGUI.ExecuteBrowserProtocol(e.Args[0]));
            });
        }

        void OnExit(ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
            if (NetworkClient.Client != null)
                NetworkClient.Client.OnApplicationQuit();
            amazon.lib.RevisionControl.Terminate();
            ralveto.Utils.LogHelper.CloseLog();
        }

        /// <summary>Sets up the caches, the cloud client and this app, as every client program does.</summary>
        public static void Init()
        {
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.BribeRo, false);
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            ralveto.Web.SecuretyProtocolUpdate();
            amazon.lib.Win.Configure();
            new NetworkClient();
            new ralveto.ProjectParams();
            ServiceClient.Singleton.Init(new AppShareGUIMaster(new AppConfig { type = AppType.ShareGUI, major_version = 1 }), ServiceClient.NewAppMirror);
        }

        /// <summary>
        /// Joins the service (started by it, so it is not started from here) and takes the
        /// service's sign-in state into this process (later changes come with its broadcasts).
        /// </summary>
        public static void Connect(Action<bool> connected)
        {
            ServiceClient.Singleton.Begin(ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(30), false, ok =>
            {
                if (ok)
                    ShareGUI.webShareOnlineRequestState(() => connected(true));
                else
                    connected(false);
            });
        }

        /// <summary>The main-thread pump: network client, queued main-thread actions and workers.</summary>
        public static void Tick()
        {
            try
            {
                amazon.lib.Notifier.NetworkBaseClient.Instance.Update();
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Starts the session of a job: its log (named by mode) once per process, the log files for
        /// whoever asked for them before, and, when online, the connection checks. withWindows: the
        /// job shows windows, so closing the last one ends the process.
        /// </summary>
        public void HostStartup(string mode, bool withWindows, bool online)
        {
            if (HostMode == null)
            {
                HostMode = mode;
                ralveto.Utils.LogHelper.InitializeLog(mode);
                ShareGUI.OnHostInited();
            }
            if (withWindows && wpf != null)
                closeWithLastWindow();
            if (online)
                amazon.lib.Web.CheckConnectStart(true);
        }

        void closeWithLastWindow()
        {
            WpfApplication.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        /// <summary>What ends the process when no WPF application runs it (ShareGUIHost ends its loop).</summary>
        public static Action<int> Exit;

        /// <summary>Ends the process with exitCode, from any thread.</summary>
        public static void OpAppExit(int exitCode)
        {
            SLog.Write("OpAppExit({0})", exitCode);
            if (THIS != null && THIS.wpf != null)
                shutdown(exitCode);
            else if (Exit != null)
                Exit(exitCode);
        }

        static void shutdown(int exitCode)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown(exitCode)));
        }

        /// <summary>Ends the process at the user's request (a dialog's Cancel).</summary>
        public static void OpPubExitGUI()
        {
            OpAppExit(-1);
        }

        public static void SetWindowIco(Window window)
        {
            var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShareGUI.ico");
            if (File.Exists(ico))
                window.Icon = BitmapFrame.Create(new Uri(ico));
        }

        public static BitmapImage BitmapImageFromFile(string path)
        {
            try
            {
                return BitmapImageFromByteArray(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                SLog.Write("BitmapImageFromFile({0}): {1}", path, e.Message);
                return null;
            }
        }

        public static BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception e)
            {
                SLog.Write("BitmapImageFromByteArray: {0}", e.Message);
                return null;
            }
        }

        [STAThread]
        public static int Main()
        {
            var app = new App();
            app.WpfApplication = new Application();
            app.WpfApplication.Startup += (sender, e) => app.OnStartup(e);
            app.WpfApplication.Exit += (sender, e) => app.OnExit(e);
            return app.WpfApplication.Run();
        }
    }
}
