using System;
using System.Threading;
using System.Windows.Threading;
using amazon.lib;

namespace Bridges.Tests
{
    /// <summary>The CAD program's main thread: a dispatcher loop on which the add-on calls the bridge and the bridge calls back.</summary>
    public sealed class HostThread : IDisposable
    {
        readonly Thread thread;
        public readonly Dispatcher Dispatcher;

        public HostThread()
        {
            // The run's own temporary folder (bridges.runsettings) may not exist yet.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath());
            Dispatcher d = null;
            using (var ready = new ManualResetEventSlim())
            {
                thread = new Thread(() =>
                {
                    d = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                }) { IsBackground = true };
                thread.Start();
                ready.Wait();
            }
            Dispatcher = d;
        }

        /// <summary>Runs a call of the add-on on the host's thread.</summary>
        public void Run(Action call)
        {
            Dispatcher.InvokeAndWait(DispatcherPriority.Normal, call);
        }

        public void Dispose()
        {
            // The host closes: its loop ends (Mono's InvokeShutdown from another thread does not return).
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Dispatcher.ExitAllFrames));
            thread.Join();
        }
    }

    public static class Service
    {
        /// <summary>
        /// Waits until the CAD app's command to the service (export dialog, new issue, activate) has
        /// ended: with no service it ends once its connection attempt fails, on the client's thread.
        /// </summary>
        public static void WaitCommandEnded()
        {
            var master = (DorviLin.AppCadMasterClient)DorviLin.ServiceClient.Singleton.appMaster;
            if (!SpinWait.SpinUntil(() => !master.isCmdBusy, TimeSpan.FromSeconds(90)))
                throw new TimeoutException("the command to the service did not end");
        }
    }

    /// <summary>An answer that arrives from another thread; the test waits for it.</summary>
    public sealed class Answer<T>
    {
        readonly ManualResetEventSlim arrived = new ManualResetEventSlim();
        T value;

        public void Set(T v)
        {
            value = v;
            arrived.Set();
        }

        public T Wait(int seconds = 120)
        {
            if (!arrived.Wait(TimeSpan.FromSeconds(seconds)))
                throw new TimeoutException("no answer");
            return value;
        }
    }
}
