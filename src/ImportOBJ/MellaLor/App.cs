/*
 * Starts the importer process: it fixes the UI and number culture to en-US, registers the host
 * identity, starts logging, hooks dispatcher exceptions and starts the service client. Once the
 * client connects, an Importer is built from the command-line arguments. If the client does not
 * connect, the app exits with -1. OnExit ends the service client.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Windows;
using System.Windows.Threading;
using ralveto;
using static ralveto.Utils;
using vim;

namespace MellaLor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application 
    {        
        public Importer importer;

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}",msg);
            Log.Flush();
            // Marking the exception handled keeps the dispatcher running. The report is queued on
            // MainThreadActions, and the full log is appended to the message only when that action
            // runs.
            e.Handled = true;
            MainThreadActions.Add(() =>
            {
                msg += Log.FullLog(0);
                string DeviceId = GlobalConfig.DeviceId;
                ExceptionSubmit.Send("ImportOBJ UnhandledException", msg, "editor", "1.0", DeviceId, false);
            }
            );
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Explicit shutdown keeps the process alive with no window open until DoExit or
            // another Shutdown call.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            vim.HostApp.@set(vim.HostApp.Runtime.PC, vim.HostApp.Id.ImportOBJ, false);
            LogHelper.InitializeLog("obj");
            Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            SLog.Write($"OBJ plugin revizion: {typeof(ralveto.Utils).Assembly.GetName().Version}");
            ServiceClient.Singleton.Init(new AppMaster());
            ServiceClient.Singleton.Begin(30, true);
            // Queued so that OnStartup returns before WaitConnect(30) blocks the UI thread;
            // importer stays null when the connection fails.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (ServiceClient.Singleton.WaitConnect(30))
                {
                    importer = new Importer(e.Args);
                }
                else
                {
                    DoExit(-1);
                }
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode)
        {
            Application.Current.Shutdown(exitCode);
        }
    }
}
