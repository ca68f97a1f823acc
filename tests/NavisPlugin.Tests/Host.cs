using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NavisPlugin.Tests
{
    /// <summary>
    /// Navisworks as the plug-in meets it: its main thread (a dispatcher thread that presses the
    /// ribbon's buttons), and the local service the plug-in joins, played by a small router: the
    /// service's own app and its mirror of Navisworks, which records what the plug-in asks.
    /// </summary>
    public class Host : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        readonly Dispatcher main;
        readonly RouterServer router;
        public static Host Current;
        public NavisMirror Mirror;
        public readonly List<string> Requests = new List<string>();
        public readonly string WorkingFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "navis-tests-" + System.IO.Path.GetRandomFileName());
        /// <summary>The export the ShareGUI's side starts when asked (rpcRequestExport), and the plug-in's answer.</summary>
        public vim.ExportArgs NextExport;
        public vim.ExportArgs ExportAnswer;
        public readonly AutoResetEvent Exported = new AutoResetEvent(false);
        public readonly AutoResetEvent Heard = new AutoResetEvent(false);

        public Host()
        {
            Current = this;
            System.IO.Directory.CreateDirectory(WorkingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
            probe.Stop();

            router = new RouterServer(this) { NewApp = (peer, connect) => connect.config.type == AppType.Navisworks ? Mirror = new NavisMirror(peer, connect.config) : new AppServer(peer, connect.config) };
            new AppServer(new ServicePeer(router) { connected = true }, new AppConfig { type = AppType.Share });
            Assert.True(router.Start());

            var ready = new ManualResetEvent(false);
            Dispatcher d = null;
            var thread = new Thread(() =>
            {
                d = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = "Navisworks" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            main = d;
            // The plug-in starts on Navisworks' thread when its ribbon is first used.
            Run(() => Evvirel.NavisToEvvirel.Instance);
            var until = DateTime.UtcNow + Wait;
            while (!ServiceClient.Singleton.IsConnected && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(ServiceClient.Singleton.IsConnected);
        }

        /// <summary>Runs on Navisworks' main thread.</summary>
        public void Run(Action action)
        {
            Exception error = null;
            var done = new ManualResetEvent(false);
            main.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }));
            Assert.True(done.WaitOne(Wait), "Navisworks' thread did not finish");
            if (error != null)
                throw new Exception("on Navisworks' thread", error);
        }

        public T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>The service asks Navisworks (as it passes the ShareGUI's request on) and waits for the answer.</summary>
        public byte[] Ask(string method, byte[] data)
        {
            var done = new ManualResetEvent(false);
            byte[] answer = null;
            Mirror.rpc.request(method, data, (res, bytes) => { answer = bytes; done.Set(); });
            Assert.True(done.WaitOne(Wait), method + " not answered");
            return answer;
        }

        /// <summary>Presses a ribbon button once the command before it has its answer (the plug-in runs one at a time).</summary>
        public int Press(string commandId)
        {
            var until = DateTime.UtcNow + Wait;
            while (Evvirel.NavisToEvvirel.Instance.appMaster.isCmdBusy && DateTime.UtcNow < until)
                Thread.Sleep(20);
            return Run(() => Autodesk.Navisworks.Api.Plugins.PluginHost.Press(new Evvirel.EvvirelRibbonHandler(), commandId));
        }

        /// <summary>A local project with a revision ready for a CAD document's scene (as the ShareGUI prepares one).</summary>
        public vim.ExportArgs PrepareExport(string project, string fileName, vim.ExportParams exportParams)
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(project)))
            {
                Assert.NotNull(prj.initProjectV4(project));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ralveto.db.ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Models", fileName });
                return new vim.ExportArgs { project_folder_name = project, project_revision_id = prj.currentProjectRev.id, document_cad_id = cad.id, export_params = exportParams };
            }
        }

        /// <summary>Presses the export button; the service's side starts the export asked for and the plug-in answers it.</summary>
        public vim.ExportArgs ExportByButton(vim.ExportArgs args)
        {
            NextExport = args;
            ExportAnswer = null;
            Assert.Equal(0, Press("ID_Tab_1_Panel_1_Button_1"));
            Assert.True(Exported.WaitOne(Wait), "no export answer");
            NextExport = null;
            return ExportAnswer;
        }

        public void WaitHeard(string method)
        {
            var until = DateTime.UtcNow + Wait;
            for (;;)
            {
                lock (Requests)
                    if (Requests.Remove(method))
                        return;
                Assert.True(DateTime.UtcNow < until, method + " not heard");
                Heard.WaitOne(100);
            }
        }

        public void Dispose()
        {
            ServiceClient.Singleton.End();
            router.Stop();
            main.InvokeShutdown();
        }
    }

    /// <summary>The service's mirror of the Navisworks app: records the requests the ShareGUI would get.</summary>
    public class NavisMirror : AppServer
    {
        public NavisMirror(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }

        static void Heard(string method, Action<byte[]> answer)
        {
            lock (Host.Current.Requests)
                Host.Current.Requests.Add(method);
            Host.Current.Heard.Set();
            answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
        }

        /// <summary>The ShareGUI's export: the options the test set are exported by the plug-in (rpcExport).</summary>
        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var args = Host.Current.NextExport;
            if (args == null)
            {
                Heard("rpcRequestExport", answer);
                return;
            }
            rpc.task("rpcExport", vim.ExportArgs.SerializeToBytes(args), (res, result) =>
            {
                Host.Current.ExportAnswer = result == null ? null : vim.ExportArgs.Deserialize(result);
                Host.Current.Exported.Set();
                answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
            }, new RPC.ProgressAsync(null, false));
        }
        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer) { Heard("rpcRequestProjectLink", answer); }
        public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer) { Heard("rpcRequestExportClashes", answer); }
        /// <summary>No viewer runs here.</summary>
        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer) { Heard("rpcRequestLinkViewer", answer); }
    }

    /// <summary>The service's own app (peer 0): what apps address to it is handed to it.</summary>
    class ServicePeer : RouterServer.Peer
    {
        public ServicePeer(RouterServer router) : base(router, 0, 0) { }

        public override bool _write(Router.Msg msg)
        {
            var from = router.peers[msg.src_peer_id];
            if (app != null && msg.peer_id == ID && from != null && from.app != null)
                app.OnInputMsg(from.app, msg);
            return true;
        }
    }

    [CollectionDefinition("navis")]
    public class NavisCollection : ICollectionFixture<Host>
    {
    }
}
