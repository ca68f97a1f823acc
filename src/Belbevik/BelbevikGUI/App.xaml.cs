/*
 * Starts the WPF application in one of two modes, chosen by a "-server" argument anywhere on the
 * command line. Both modes call Belbevik.Program.ServerStart first and ServerStartRead later. In
 * server mode the read waits until the service client connects and the shared online state is
 * updated. A failure at any step ends the application through OnServerExit with exit code -1, and
 * OnExit tears down the marker app, the server and the service client.
 */
using System;
using System.Linq;

using System.Windows;

namespace BelbevikGUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [System.Diagnostics.Conditional("DEBUG")]
        private void dbgRoutine()
        {
        }
        private void serviceClientConnected()
        {
            // Until the shared online state has been updated, the method queues itself again on
            // the main-thread action list, so the read is retried later instead of blocking.
            if (amazon.lib.Web.SharedOnlineStateUpdated)
            {
                if (!Belbevik.Program.ServerStartRead())
                {
                    OnServerExit(-1);
                    return;
                }
            }
            else
            {
                vim.MainThreadActions.Add(() =>
                {
                    serviceClientConnected();
                });
            }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            bool isServer = Array.IndexOf(e.Args, "-server") >= 0;
            // workflow in case of errors sets OnServerExit from within ServerStart
            if (!Belbevik.Program.ServerStart(e.Args, !isServer))
            {
                OnServerExit(-1);
                return;
            }
            if (isServer)
            {
                // The base constructor stores the new object as MarkersApp.Instance, which the
                // next line depends on.
                new EvvirelMarkersApp(); // MarkersApp.Instance = new ...;
                MarkersApp.Instance.OnStartup(false);
                Belbevik.Program.registerMarkerApiListeners((int)MarkersApp.TargetAppEnum.EvvirelEditor);

                DorviLin.ServiceClient.Singleton.Init(
                    new DorviLin.EditorMaster(),
                    (connMsg) => { return DorviLin.EditorMaster.newAppMirror(connMsg); }
                );

                DorviLin.ServiceClient.Singleton.Begin(30, true, (connected) =>
                {
                    // The connection result is passed to the main-thread action list before either
                    // branch runs, so both the read and the shutdown happen there.
                    vim.MainThreadActions.Add(() =>
                    {
                        if (connected)
                        {
                            serviceClientConnected();
                        }
                        else
                        {
                            OnServerExit(-1); // without any more completions
                        }
                    });
                }); // 30 Hz
            }
            else
            {
                // PLACE WHERE YOU PUT INITIALIZAITON AFTER PROGRAM STARTED
                this.Dispatcher.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Normal,
                                new Action(() =>
                                {
                                    if (!Belbevik.Program.ServerStartRead()) OnServerExit(-1);
                                }));
            }
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // Instance is created only in server mode, so it stays null after a client-mode start.
            if (null != MarkersApp.Instance)
            {
                MarkersApp.Instance.OnShutdown();
            }
            Belbevik.Program.ServerStop();
            DorviLin.ServiceClient.Singleton.End();
        }
        public void OnServerExit(int exitCode)
        {
            // Shutdown raises the Exit event, so OnExit runs the teardown.
            Shutdown(exitCode);
        }
    }
}
