// Stand-in for WPF's System.Windows.Application (PresentationFramework), which Mono lacks: Run raises
// OnStartup with the command line and runs the dispatcher of its thread until Shutdown, which
// raises OnExit and ends the loop with the exit code.
using System.Reflection;
using System.Windows.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class StartupEventArgs : EventArgs
    {
        public string[] Args { get; internal set; }
    }

    public class ExitEventArgs : EventArgs
    {
        public int ApplicationExitCode { get; set; }
    }

    /// <summary>When WPF ends a program by itself; here only Shutdown ends Run (no windows), as OnExplicitShutdown.</summary>
    public enum ShutdownMode
    {
        OnLastWindowClose, OnMainWindowClose, OnExplicitShutdown
    }

    public class Application : DispatcherObject
    {
        public static Application Current { get; private set; }

        public ShutdownMode ShutdownMode { get; set; }

        int exitCode;
        bool shuttingDown;

        public Application()
        {
            // Makes the thread's dispatcher, which Dispatcher (DispatcherObject) finds.
            Dispatcher.CurrentDispatcher.GetType();
            Current = this;
        }

        public int Run()
        {
            string[] line = Environment.GetCommandLineArgs();
            string[] args = new string[Math.Max(0, line.Length - 1)];
            Array.Copy(line, 1, args, 0, args.Length);
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => OnStartup(new StartupEventArgs { Args = args })));
            Dispatcher.Run();
            return exitCode;
        }

        public void Shutdown()
        {
            Shutdown(0);
        }

        /// <summary>Ends Run (from any thread) after OnExit on the dispatcher's thread.</summary>
        public void Shutdown(int exitCode)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (shuttingDown)
                    return;
                shuttingDown = true;
                var e = new ExitEventArgs { ApplicationExitCode = exitCode };
                OnExit(e);
                this.exitCode = e.ApplicationExitCode;
                // The process ends with it, as with WPF (a void Main discards Run's value).
                Environment.ExitCode = e.ApplicationExitCode;
                Dispatcher.InvokeShutdown();
            }));
        }

        protected virtual void OnStartup(StartupEventArgs e)
        {
        }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }
    }
}
