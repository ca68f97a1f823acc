using System;
using System.Threading;
using DorviLin;
using Xunit;

namespace Apps.Tests
{
    /// <summary>
    /// The local service (021) in this process, on a free port below the ephemeral range, with the
    /// App's timer (main-thread work under the server's lock), as examples/ServiceHost runs it.
    /// </summary>
    class LocalService : IDisposable
    {
        readonly Thread pump;
        volatile bool running = true;

        public LocalService()
        {
            var random = new Random();
            for (int attempt = 0; ; attempt++)
            {
                Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", random.Next(32000, 32700).ToString());
                if (ServiceServer.Singleton.Begin())
                    break;
                Assert.True(attempt < 20, "no free port for the service");
            }
            pump = new Thread(() =>
            {
                while (running)
                {
                    lock (ServiceServer.Singleton)
                        vim.WorkersQueue.update();
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            pump.Start();
        }

        public void Dispose()
        {
            running = false;
            pump.Join();
            ServiceServer.Singleton.End();
        }
    }
}
