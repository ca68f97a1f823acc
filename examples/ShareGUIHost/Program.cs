using System;
using System.Globalization;
using System.Threading;
using System.Windows.Threading;
using BribeRo;

namespace ShareGUIHost
{
    /// <summary>
    /// Does what BribeRo.App does at start-up and on its timer, without WPF: joins the service
    /// (started by it, which sets EVVIREL_CLIENT) as the ShareGUI and serves the jobs that show no
    /// window, such as the issue spreadsheet. Ends when a job ends the process (its code), when
    /// the service is gone or on Ctrl+C; exit code -1 when it could not join.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            ralveto.Utils.LogHelper.InitializeLog("gui_host");
            new App();
            // WPF's Application (the stand-in beside this program, as Mono has none): the jobs post
            // their work to its dispatcher (Application.Current.Dispatcher), run by the timer below.
            new System.Windows.Application();
            var dispatcher = Dispatcher.CurrentDispatcher;
            App.Init();
            bool? connected = null;
            App.Connect(ok => connected = ok);
            var stop = new ManualResetEvent(false);
            int exitCode = 0;
            // A job's end (OpAppExit) ends the process, as the App's Shutdown does.
            App.Exit = code => { exitCode = code; stop.Set(); };
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // The App's 0.1 s timer.
            while (!stop.WaitOne(100) && connected != false && (connected == null || App.ShareGUI.appShare != null))
            {
                App.Tick();
                var frame = new DispatcherFrame();
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
            DorviLin.ServiceClient.Singleton.End();
            ralveto.Utils.LogHelper.CloseLog();
            return connected == true ? exitCode : -1;
        }
    }
}
