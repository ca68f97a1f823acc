using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using DorviLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Service.Tests
{
    /// <summary>
    /// The service, started once in this process on a free port (as examples/ServiceHost runs it)
    /// and signed on to a local cloud server with one user, and this process's own app (a
    /// Viewer) connected to it.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>How long a test waits for an event: long, as the CI runs many test programs at once on two cores.</summary>
        public static readonly TimeSpan Wait = TimeSpan.FromMinutes(3);
        public const string Email = "ann@example.test";
        public const string Password = "secret-1";
        readonly Thread pump;
        volatile bool running = true;
        readonly string cloudDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "service-cloud-" + Guid.NewGuid().ToString("N"));
        readonly CloudServer.Server cloud;

        public ServiceFixture()
        {
            // Mono keeps the current user's registry in $HOME/.mono/registry, which every process of the
            // user shares (other runs of these tests too): the paths the tests set there are this run's own.
            var userStore = typeof(Microsoft.Win32.RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic);
            if (userStore != null)
                userStore.SetValue(null, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Program), "registry"));
            cloud = new CloudServer.Server(cloudDir);
            cloud.AddUser(Email, Password);
            cloud.Start();
            // The apps' setting, which this process and the apps it starts read.
            Environment.SetEnvironmentVariable("EVVIREL_CLOUD_URL", cloud.Url);

            // As the App starts: the service's identity, a working folder of its own.
            vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.DorviLin, false);
            ralveto.Utils.GlobalConfig.WorkingFolder = System.IO.Path.Combine(cloudDir, "work");
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.WorkingFolder;

            // A port below the system's ephemeral range, which other tests take their "free ports" from.
            var random = new Random();
            for (int attempt = 0; ; attempt++)
            {
                Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", random.Next(20000, 32000).ToString());
                if (ServiceServer.Singleton.Begin())
                    break;
                Assert.True(attempt < 20, "no free port for the service");
            }
            // The App's timer: the service's main-thread work runs under the server's lock.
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
            // The service asks the cloud whether it is there; apps sign in through it once it is.
            var reached = new ManualResetEvent(false);
            Action<bool?, bool?> onConnected = (before, now) => { if (now == true) reached.Set(); };
            amazon.lib.Web.OnIsConnectedChanged += onConnected;
            lock (ServiceServer.Singleton)
                ServiceServer.Singleton.appShare.OnlineStart();
            Assert.True(reached.WaitOne(Wait), "the service did not reach the cloud");
            amazon.lib.Web.OnIsConnectedChanged -= onConnected;
            Assert.True(TestApp.Connect(AppType.Viewer));
        }

        /// <summary>This assembly where the build put it (the test runner may run a copy).</summary>
        public static readonly string Program = new Uri(typeof(ServiceFixture).Assembly.CodeBase).LocalPath;

        public TestApp Me { get { return (TestApp)ServiceClient.Singleton.appMaster; } }

        /// <summary>Starts Program as another app of the given type and waits until it has joined.</summary>
        public Process StartApp(AppType type, out AppMirrorClient mirror)
        {
            // The app is the next of its type to join (a peer id may be the one of an app that is still leaving).
            var joined = new System.Collections.Concurrent.BlockingCollection<AppMirrorClient>();
            Action<AppClient> onJoin = app => { if (app is AppMirrorClient && app.config.type == type) joined.Add((AppMirrorClient)app); };
            lock (ServiceClient.Singleton)
                Me.ActionOnConnected += onJoin;
            var output = new System.Text.StringBuilder();
            var process = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + Program + "\" " + type) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            DataReceivedEventHandler log = (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += log;
            process.ErrorDataReceived += log;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            bool ok = joined.TryTake(out mirror, Wait);
            lock (ServiceClient.Singleton)
                Me.ActionOnConnected -= onJoin;
            if (!ok)
                lock (output)
                    throw new TimeoutException(type + " did not join" + (process.HasExited ? " (exit " + process.ExitCode + ")" : "") + " port " + Router.Port + " peers "
                        + string.Join(",", ServiceServer.Singleton.router.peers.Where(p => p != null).Select(p => p.ID + ":" + (p.app == null ? "-" : p.app.config.type.ToString())))
                        + ":\n" + output);
            return process;
        }

        /// <summary>Drops the service's link to the apps of that kind; the apps (Program) then end.</summary>
        public static void Drop<T>() where T : AppServer
        {
            foreach (var peer in ServiceServer.Singleton.router.peers.Where(p => p != null && p.app is T))
                peer.abort();
        }

        public static AppMirrorClient[] Apps(AppType type)
        {
            var apps = new System.Collections.Generic.List<AppMirrorClient>();
            ServiceClient.Singleton.EnumerateApps(app =>
            {
                if (app is AppMirrorClient && app.config.type == type)
                    apps.Add((AppMirrorClient)app);
                return true;
            });
            return apps.ToArray();
        }

        public static T WaitFor<T>(Func<T> get) where T : class
        {
            var until = DateTime.UtcNow + Wait;
            for (T value; DateTime.UtcNow < until; Thread.Sleep(20))
                if ((value = get()) != null)
                    return value;
            throw new TimeoutException();
        }

        public void Dispose()
        {
            running = false;
            ServiceClient.Singleton.End();
            ServiceServer.Singleton.End();
            cloud.Dispose();
            try { System.IO.Directory.Delete(cloudDir, true); } catch (System.IO.IOException) { }
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
