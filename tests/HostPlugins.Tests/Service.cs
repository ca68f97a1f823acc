using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using ralveto.db;
using vim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HostPlugins.Tests
{
    /// <summary>
    /// A CAD host as a plug-in meets it: the host's main thread (a dispatcher thread) and the local
    /// service the plug-in joins, whose side is played by a small router: the service's own app and
    /// its mirror of the CAD app, which answers as the ShareGUI would (an export request starts the
    /// export the test asked for). One host at a time: the plug-ins share the process' service client.
    /// </summary>
    public abstract class Service : IDisposable
    {
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        public readonly string WorkingFolder = Path.Combine(Path.GetTempPath(), "hostplugins-" + Path.GetRandomFileName());
        readonly Dispatcher main;
        readonly RouterServer router;
        public static Service Current;
        public CadMirror Mirror;

        public readonly List<string> Heard = new List<string>();
        public readonly AutoResetEvent HeardSome = new AutoResetEvent(false);
        public ExportArgs NextExport;
        public ExportArgs ExportAnswer;
        public readonly AutoResetEvent Exported = new AutoResetEvent(false);

        protected Service(params AppType[] cads)
        {
            Current = this;
            Directory.CreateDirectory(WorkingFolder);
            ralveto.Utils.GlobalConfig.WorkingFolder = WorkingFolder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
            probe.Stop();

            router = new RouterServer(this) { NewApp = (peer, connect) => Array.IndexOf(cads, connect.config.type) >= 0 ? Mirror = new CadMirror(peer, connect.config) : new AppServer(peer, connect.config) };
            new ServiceApp(new ServicePeer(router) { connected = true });
            Assert.True(router.Start());

            var ready = new ManualResetEvent(false);
            Dispatcher d = null;
            var thread = new Thread(() =>
            {
                d = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true, Name = cads[0].ToString() };
            thread.Start();
            ready.WaitOne();
            main = d;
        }

        /// <summary>Waits until the plug-in joined the service.</summary>
        protected void WaitJoined()
        {
            var until = DateTime.UtcNow + Wait;
            while ((!ServiceClient.Singleton.IsConnected || Mirror == null) && DateTime.UtcNow < until)
                Thread.Sleep(20);
            Assert.True(ServiceClient.Singleton.IsConnected);
        }

        /// <summary>Runs on the host's main thread (as the host runs commands and plug-in work).</summary>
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
            Assert.True(done.WaitOne(Wait), "the host's thread did not finish");
            if (error != null)
                throw new Exception("on the host's thread", error);
        }

        public T Run<T>(Func<T> func)
        {
            T result = default(T);
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>A local project with a revision ready for a CAD document's scene (as the ShareGUI prepares one).</summary>
        public ExportArgs PrepareExport(string project, string fileName, ExportParams exportParams)
        {
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath(project)))
            {
                Assert.NotNull(prj.initProjectV4(project));
                prj.Prj4_selectViewerRevision();
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var cad = prj.Prj4_AddCad(new List<string> { "Models", fileName });
                return new ExportArgs { project_folder_name = project, project_revision_id = prj.currentProjectRev.id, document_cad_id = cad.id, export_params = exportParams };
            }
        }

        /// <summary>Starts what asks the service for an export, and waits for the export the service then started to answer.</summary>
        public ExportArgs ExportBy(Action request, ExportArgs args)
        {
            NextExport = args;
            ExportAnswer = null;
            request();
            Assert.True(Exported.WaitOne(Wait), "no export answer");
            return ExportAnswer;
        }

        /// <summary>The service asks the CAD app (as it passes the ShareGUI's request on) and waits for the answer.</summary>
        public byte[] Ask(string method, byte[] data)
        {
            var done = new ManualResetEvent(false);
            byte[] answer = null;
            Mirror.rpc.request(method, data, (res, bytes) => { answer = bytes; done.Set(); });
            Assert.True(done.WaitOne(Wait), method + " not answered");
            return answer;
        }

        /// <summary>The export the ShareGUI asks of the CAD app (rpcExport), waited for.</summary>
        public ExportArgs Export(ExportArgs args) => Export(ExportArgs.SerializeToBytes(args));

        public ExportArgs Export(byte[] args)
        {
            var done = new ManualResetEvent(false);
            ExportArgs answer = null;
            Mirror.rpc.task("rpcExport", args, (res, bytes) => { answer = bytes == null ? null : ExportArgs.Deserialize(bytes); done.Set(); }, new RPC.ProgressAsync(null, false));
            Assert.True(done.WaitOne(Wait), "rpcExport not answered");
            return answer;
        }

        /// <summary>Waits until the service heard the request named.</summary>
        public void WaitHeard(string method)
        {
            var until = DateTime.UtcNow + Wait;
            for (;;)
            {
                lock (Heard)
                    if (Heard.Remove(method))
                        return;
                Assert.True(DateTime.UtcNow < until, method + " not heard");
                HeardSome.WaitOne(100);
            }
        }

        protected abstract void Unload();

        public void Dispose()
        {
            Run(Unload);
            router.Stop();
            main.InvokeShutdown();
        }

        /// <summary>The scene definition from the trailer of a .vimexp (header offset in the last 8 bytes).</summary>
        public static vimexp.SceneDef ReadSceneDef(string path)
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                br.BaseStream.Seek(-8, SeekOrigin.End);
                br.BaseStream.Position = br.ReadInt64();
                Assert.Equal("VXP2", new string(br.ReadChars(4)));
                br.ReadInt32();
                int versions = br.ReadInt32();
                br.BaseStream.Position += versions * 4;
                return vimexp.SceneDef.Deserialize(br.ReadBytes(br.ReadInt32()));
            }
        }
    }

    /// <summary>The service's mirror of the CAD app, answering what the service and ShareGUI answer.</summary>
    public class CadMirror : AppServer
    {
        public CadMirror(RouterServer.Peer peer, AppConfig config) : base(peer, config) { }

        /// <summary>What the CAD app last told the other apps (its open document, an importer's file loaded).</summary>
        public vim.SMarkerApi Posted;

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            if ((msg.type & 63) == 0)
                Posted = vim.SMarkerApi.Deserialize(msg.buf);
        }

        static void Hear(string method)
        {
            var s = Service.Current;
            lock (s.Heard)
                s.Heard.Add(method);
            s.HeardSome.Set();
        }

        /// <summary>The ShareGUI's export: the options the test set are exported by the plug-in (rpcExport).</summary>
        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Hear("rpcRequestExport");
            var args = Service.Current.NextExport;
            if (args == null)
            {
                answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
                return;
            }
            rpc.task("rpcExport", ExportArgs.SerializeToBytes(args), (res, result) =>
            {
                Service.Current.ExportAnswer = result == null ? null : ExportArgs.Deserialize(result);
                Service.Current.Exported.Set();
                answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
            }, new RPC.ProgressAsync(null, false));
        }

        /// <summary>No viewer runs here.</summary>
        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Hear("rpcRequestLinkViewer");
            answer(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = -1 } }));
        }

        /// <summary>The service's own app makes the previews here.</summary>
        public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = 0 }));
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

        /// <summary>The thumbnails are made one after another on a thread of their own, as the generator renders them.</summary>
        System.Threading.Tasks.Task queue = System.Threading.Tasks.Task.FromResult(0);

        public void rpcMakePreview(AppCommon from, byte[] data)
        {
            var paths = MsgArg.Deserialize(data).asStrings.list;
            lock (this)
                queue = queue.ContinueWith(_ =>
                {
                    Thread.Sleep(300);
                    if (File.Exists(paths[0]))
                        using (var thumb = new System.Drawing.Bitmap(248, 175))
                            thumb.Save(paths[1], System.Drawing.Imaging.ImageFormat.Png);
                });
        }

        /// <summary>Answers once the thumbnails asked before are made.</summary>
        public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            lock (this)
                queue.ContinueWith(_ => answer(null));
        }
    }
}
