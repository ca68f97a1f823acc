using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DorviLin;
using ralveto.db;
using vim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutocadPlugin.Tests
{
    /// <summary>
    /// AutoCAD as the plug-in meets it: its main thread (a dispatcher thread that runs the commands),
    /// the add-in loaded with NETLOAD, and the local service the add-in joins, whose side here is
    /// played by a small router: the service's own app and its mirror of AutoCAD, which answers as the
    /// ShareGUI would (an export request starts the export the test asked for).
    /// </summary>
    public class Host : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        public readonly string WorkingFolder = Path.Combine(Path.GetTempPath(), "acad-tests-" + Path.GetRandomFileName());
        readonly Dispatcher main;
        readonly RouterServer router;
        public static Host Current;
        /// <summary>The service's mirror of the AutoCAD app: what the service (or an app through it) asks AutoCAD goes through it.</summary>
        public AutocadMirror Mirror;

        /// <summary>What the service's side heard from AutoCAD (method names), and the exports it ran.</summary>
        public readonly List<string> Requests = new List<string>();
        public readonly List<MsgArg> RequestArgs = new List<MsgArg>();
        public ExportArgs NextExport;
        public ExportArgs ExportAnswer;
        public readonly AutoResetEvent Heard = new AutoResetEvent(false);
        public readonly AutoResetEvent Exported = new AutoResetEvent(false);

        public Host()
        {
            Current = this;
            Directory.CreateDirectory(WorkingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
            probe.Stop();

            router = new RouterServer(this) { NewApp = (peer, connect) => connect.config.type == AppType.Autocad ? Mirror = new AutocadMirror(peer, connect.config) : new AppServer(peer, connect.config) };
            new ServiceApp(new ServicePeer(router) { connected = true });
            Assert.True(router.Start());

            var ready = new ManualResetEvent(false);
            Dispatcher d = null;
            var thread = new Thread(() =>
            {
                d = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = "AutoCAD" };
            thread.Start();
            ready.WaitOne();
            main = d;
            Run(() =>
            {
                Application.DocumentManager.Add(null);
                Application.DocumentManager.MdiActiveDocument.Editor.Command("NETLOAD", typeof(Evvirel.AutocadToEvvirel).Assembly.Location);
            });
            var until = DateTime.UtcNow + Wait;
            while (!ServiceClient.Singleton.IsConnected && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(ServiceClient.Singleton.IsConnected);
        }

        /// <summary>Runs on AutoCAD's main thread (as the host runs commands and its own work).</summary>
        public void Run(Action action)
        {
            // Waited for by hand: Mono's cross-thread Dispatcher.Invoke does not return.
            Exception error = null;
            var done = new ManualResetEvent(false);
            main.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            }));
            Assert.True(done.WaitOne(Wait), "AutoCAD's thread did not finish");
            if (error != null)
                throw new Exception("on AutoCAD's thread", error);
        }

        public T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>Types a command on AutoCAD's command line.</summary>
        public void Command(string name)
        {
            Run(() => Application.DocumentManager.MdiActiveDocument.Editor.Command(name));
        }

        /// <summary>A local project with a revision ready for a CAD document's scene (as the ShareGUI prepares one).</summary>
        public ExportArgs PrepareExport(string project, string dwgName, ExportParams exportParams)
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(project)))
            {
                Assert.NotNull(prj.initProjectV4(project));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Models", dwgName });
                return new ExportArgs { project_folder_name = project, project_revision_id = prj.currentProjectRev.id, document_cad_id = cad.id, export_params = exportParams };
            }
        }

        /// <summary>Runs the AutoCAD command that asks the service for an export, and waits for the export the service then started to answer.</summary>
        public ExportArgs ExportBy(string command, ExportArgs args)
        {
            NextExport = args;
            ExportAnswer = null;
            Command(command);
            Assert.True(Exported.WaitOne(Wait), "no export answer");
            return ExportAnswer;
        }

        /// <summary>The service asks AutoCAD (as it passes a viewer's or the ShareGUI's request on) and waits for the answer.</summary>
        public byte[] Ask(string method, byte[] data)
        {
            var done = new ManualResetEvent(false);
            byte[] answer = null;
            Mirror.rpc.request(method, data, (res, bytes) => { answer = bytes; done.Set(); });
            Assert.True(done.WaitOne(Wait), method + " not answered");
            return answer;
        }

        /// <summary>Waits until the service heard the request named.</summary>
        public MsgArg WaitHeard(string method)
        {
            var until = DateTime.UtcNow + Wait;
            for (;;)
            {
                lock (Requests)
                {
                    int i = Requests.LastIndexOf(method);
                    if (i >= 0) { Requests.RemoveAt(i); var arg = RequestArgs[i]; RequestArgs.RemoveAt(i); return arg; }
                }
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

    /// <summary>The service's mirror of the AutoCAD app, answering what the service and ShareGUI answer.</summary>
    public class AutocadMirror : AppServer
    {
        public AutocadMirror(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }

        static void Heard(string method, byte[] data)
        {
            var host = Host.Current;
            lock (host.Requests)
            {
                host.Requests.Add(method);
                host.RequestArgs.Add(data == null ? null : MsgArg.Deserialize(data));
            }
            host.Heard.Set();
        }

        /// <summary>The ShareGUI's export: the options the test set are exported by the plug-in (rpcExport); answers no viewer.</summary>
        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Heard("rpcRequestExport", data);
            var args = Host.Current.NextExport;
            if (args == null)
            {
                answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
                return;
            }
            rpc.task("rpcExport", ExportArgs.SerializeToBytes(args), (res, result) =>
            {
                Host.Current.ExportAnswer = result == null ? null : ExportArgs.Deserialize(result);
                Host.Current.Exported.Set();
                answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
            }, new RPC.ProgressAsync(null, false));
        }

        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Heard("rpcRequestProjectLink", data);
            answer(null);
        }

        /// <summary>The service's own app makes the previews here.</summary>
        public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = 0 }));
        }

        /// <summary>No viewer runs here.</summary>
        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Heard("rpcRequestLinkViewer", data);
            answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
        }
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

    /// <summary>The service's app; it also plays the ShareGUI's preview generator (a sheet's thumbnail from its PDF).</summary>
    public class ServiceApp : AppServer
    {
        public ServiceApp(RouterServer.Peer peer) : base(peer, new AppConfig { type = AppType.Share }) { }

        public void rpcMakePreview(AppCommon from, byte[] data)
        {
            var paths = MsgArg.Deserialize(data).asStrings.list;
            if (File.Exists(paths[0]))
                using (var thumb = new System.Drawing.Bitmap(248, 175))
                    thumb.Save(paths[1], System.Drawing.Imaging.ImageFormat.Png);
        }

        public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(null);
        }
    }

    [CollectionDefinition("autocad")]
    public class AutocadCollection : ICollectionFixture<Host>
    {
    }
}
