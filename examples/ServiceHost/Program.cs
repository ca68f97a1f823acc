/*
 * Starts the service singleton, sets culture, working folders and logging, then loops every 100 ms
 * until Ctrl+C or the service's Exit callback sets the stop event. Each pass locks the service
 * singleton and updates the notifier client. Any exception from that update is logged, so a
 * failing update does not end the loop. After the loop, the shutdown calls run and the code handed
 * to Exit is returned, or 0.
 */
using System;
using System.Globalization;
using System.Threading;
using DorviLin;
using vim;

namespace ServiceHost
{
    /// <summary>
    /// Does what DorviLin.App does at start-up, on its timer and at exit, without WPF: starts the
    /// real ServiceServer and runs it until Ctrl+C. Exit code -1 when another service holds the port.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            if (!ServiceServer.Singleton.Begin())
                return -1;
            var stop = new ManualResetEvent(false);
            int exitCode = 0;
            // The code is stored before the event is set, so the return at the end gives this
            // value once the loop wakes.
            ServiceServer.Singleton.Exit = code => { exitCode = code; stop.Set(); };
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.DorviLin, false);
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            // The marker, misc-file and download caches all use the working folder read on the
            // line above.
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            ralveto.Utils.LogHelper.InitializeLog("service");
            ralveto.Web.SecuretyProtocolUpdate();
            new NetworkClient();
            new ProjectParams();
            ServiceServer.Singleton.appShare.OnlineStart();
            MainThreadActions.Add(() => ServiceServer.Singleton.appShare.launchImportSheduler(false));
            SLog.Write("ServiceHost: listening on 127.0.0.1:{0}", Router.Port);

            // Setting e.Cancel keeps the process alive, so the shutdown steps below still run.
            // Ctrl+C leaves exitCode at 0.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            // The App's 0.1 s timer.
            while (!stop.WaitOne(100))
            {
                // Any other code that locks the same singleton cannot run at the same time as this
                // update.
                lock (ServiceServer.Singleton)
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
            }

            ServiceServer.Singleton.End();
            NetworkClient.Client.OnApplicationQuit();
            amazon.lib.RevisionControl.Terminate();
            ralveto.Utils.LogHelper.CloseLog();
            return exitCode;
        }
    }
}
