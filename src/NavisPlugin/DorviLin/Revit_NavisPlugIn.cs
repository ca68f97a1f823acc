using System;
using System.Collections.Generic;
using System.Linq;

using ralveto;
using vim;
using DorviLin;

namespace DorviLin
{
#if false // rival copy: Core builds ServiceClient (001 ServiceClient.cs)
    /// <summary>
    /// Process-wide connection to the local collaboration service through a router. Keeps the list
    /// of known applications (the master first, then mirrors of remote peers) and a map from peer
    /// id to mirror. Every field read by more than one thread is guarded by lock(this).
    /// </summary>
    public class ServiceClient
    {
        public RouterClient router = new RouterClient();
        private List<AppClient> apps = new List<AppClient>();
        private Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        public AppMasterClient appMaster;
        private bool connected;
        private bool wait_connect;
        private bool error_connect;
        private string error_message;
        Func<MsgConnect, AppMirrorClient> newAppMirror;

        private static ServiceClient singleton = new ServiceClient();

        public static ServiceClient Singleton { get { return singleton; } }

        /// <summary>
        /// Runs func on each app while holding the lock and stops at the first false. func must not
        /// block or call back into members that wait on another thread holding this lock.
        /// </summary>
        public void EnumerateApps(Func<AppClient, bool> func)
        {
            lock (this)
            {
                foreach (AppClient app in apps)
                {
                    if (!func(app))
                        break;
                }
            }
        }

        /// <summary>
        /// Connected counts only once the master also has an appShare. A live router link with no
        /// share application attached still reads as not connected.
        /// </summary>
        public bool IsConnected { get { lock (this) { return connected && appMaster != null && appMaster.appShare != null; } } }
        public bool IsErrorConnect { get { return error_connect; } }
        public string ErrorMessage { get { return error_message; } }

        /// <summary>
        /// Polls every 10 ms. A configured timeout of 0 or less gives exactly one check. For
        /// example, 30 s gives 3000 checks, about 30 s of waiting.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int timeoutCount = 1;
            if (timeoutSec > 0)
                timeoutCount = timeoutSec * 100;
            for (int i = 0; i < timeoutCount; i++)
            {
                lock (this)
                {
                    if (!wait_connect)
                    {
                        // Stops early when no connect is pending and either the link is down
                        // (waiting longer cannot help) or the share application is already known.
                        if (!connected || appMaster != null && appMaster.appShare != null)
                            break;
                    }
                }
                System.Threading.Thread.Sleep(10);
            }

            return IsConnected;
        }

        /// <summary>
        /// Reads appMap without the lock, so a call during a connect or disconnect message can race
        /// with the writes in router_OnInputMsg.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient app = null;
            appMap.TryGetValue(peer_id, out app);
            return app;
        }

        /// <summary>
        /// Returns null when the peer sent no config; the caller then ignores that peer. CAD-type
        /// peers share one mirror class, and unlisted types get the plain mirror.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config != null)
            {
                switch (msgConnect.config.type)
                {
                    case AppType.Share: return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Console: return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Viewer: return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Editor: return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);


                    case AppType.Revit:
                    case AppType.Autocad:
                    case AppType.Navisworks:
                    case AppType.NavisworksClashes:
                    case AppType.Archicad:
                    case AppType.Sketchup:
                    case AppType.ImportFBX:
                    case AppType.ImportIFC:
                    case AppType.Rhino:
                    case AppType.WelraRio:
                    case AppType.Tekla:
                    case AppType.ImportOBJ:
                    case AppType.Inventor:
                    case AppType.VectorWorks:
                    case AppType.Bentley:
                        return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                    default: return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                }
            }
            return null;
        }

        /// <summary>
        /// Must run once, before Begin. Calling it again subscribes the router handlers a second
        /// time and adds the master to apps twice.
        /// </summary>
        public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;
            if (newAppMirror == null)
                this.newAppMirror = ServiceClient.NewAppMirror;
            else
                this.newAppMirror = newAppMirror;

            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;
            apps.Add(appMaster);
        }

        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            // Already connected: reports success at once and does not reconnect.
            if (WaitConnect(timeoutSec))
            {
                if (result != null)
                    result(true);
                return;
            }



            Action<AppClient> connectOn = null;
            // Self-removing handler so result fires only once, and only when the share application
            // connects, not on any other peer. It calls result without a null check. That is fine
            // only because it is subscribed solely when result is non-null.
            connectOn = (app) =>
            {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    result(true);
                }
            };




            // Callback from LoadServiceAndConnect. On success it only sends the connect request.
            // The state flips to connected later, when the master connect echo arrives in
            // router_OnInputMsg.
            Action<bool, string> connect_master = (res, res_message) =>
            {
                lock (this)
                {
                    if (res)
                    {
                        SLog.Write("ServiceClient: Connecting...");

                        var msg = new MsgConnect() { config = appMaster.config, connect = true, master = true, environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT", EnvironmentVariableTarget.Process), };
                        var msg_io = new Router.Msg() { buf = MsgConnect.SerializeToBytes(msg), type = (int)Router.Msg.Type.Internal };

                        if (result != null)
                            appMaster.ActionOnConnected += connectOn;
                        router.write(msg_io);
                    }
                    else
                    {
                        wait_connect = false;
                        SLog.Write("ServiceClient: Not Connected");
                    }

                    // A failure while tryStartService is false leaves the previous error state
                    // alone. That failure is an expected "service not running" result.
                    if (res || tryStartService)
                    {
                        error_connect = !res;
                        error_message = res_message;
                    }
                }

                // Success is reported to the caller only after the share application appears, not
                // when the router link opens (subscribed above, before the connect message).
                if (result != null && !res)
                    result(res);
            };

            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
            lock (this)
            {
                // Set before starting the router so WaitConnect keeps polling until connect_master
                // or the echo clears it.
                wait_connect = true;
                error_connect = false;
            }

            router.LoadServiceAndConnect(timeoutSec, tryStartService, connect_master);
        }



        public void End()
        {
            lock (this)
            {
                connected = false;
                wait_connect = false;
            }
            router.Stop();
        }

        /// <summary>
        /// Each remaining app is told about every app's disconnect, including its own. The snapshot
        /// is taken under the lock and the callbacks run outside it, so a handler that re-enters
        /// this class cannot deadlock.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> a;
            lock (this)
            {
                connected = false;
                wait_connect = false;

                a = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            
            foreach (var i in a)
            {
                foreach (var j in a)
                {
                    i.OnDisconnected(j);
                }
            }
        }

        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (this)
            {
                if (msg.type == (int)Router.Msg.Type.Internal)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);
                    // The master flag marks the echo of this process's own connect request. It
                    // carries the router id assigned to the master.
                    if (msgConnect.master)
                    {
                        if (!connected && msgConnect.connect)
                        {
                            SLog.Write("ServiceClient: Connected");

                            connected = true;
                            wait_connect = false;
                            appMaster.peer_id = msgConnect.router_id;
                            appMaster.OnConnected(appMaster);
                        }
                    }
                    else
                    {
                        if (connected)
                        {
                            if (msgConnect.connect)
                            {
                                // Duplicate connect notices for a known peer id are ignored.
                                if (!appMap.ContainsKey(msgConnect.router_id))
                                {
                                    var _app = newAppMirror(msgConnect);
                                    if (_app != null)
                                    {
                                        apps.Add(_app);
                                        appMap.Add(_app.peer_id, _app);
                                        appMaster.OnConnected(_app);

                                        // A failure in one mirror's start-up is only logged. It
                                        // must not abort processing of the router message.
                                        try
                                        {
                                            _app.OnStart();
                                        }
                                        catch (Exception err)
                                        {
                                            SLog.Error("{0}", err.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                AppMirrorClient _app;
                                if (appMap.TryGetValue(msgConnect.router_id, out _app))
                                {
                                    // The mirror is marked disconnected and removed before
                                    // handlers run, so handlers no longer find it in apps or
                                    // appMap.
                                    _app.isConnected = false;
                                    apps.Remove(_app);
                                    appMap.Remove(_app.peer_id);
                                    _app.OnDisconnected(_app);

                                    foreach (AppClient app in apps)
                                    {
                                        app.OnDisconnected(_app);
                                    }

                                    try
                                    {
                                        _app.OnEnd();
                                    }
                                    catch (Exception err)
                                    {
                                        SLog.Error("{0}", err.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Data messages before connection are dropped. A message addressed to an
                    // unknown peer, or sent from a peer without a mirror, is also dropped
                    // silently. Messages from the master to itself never reach a handler.
                    if (connected)
                    {
                        AppCommon target;
                        if (msg.peer_id == appMaster.peer_id)
                        {
                            target = appMaster;
                        }
                        else
                        {
                            AppMirrorClient _a;
                            if (!appMap.TryGetValue((int)msg.peer_id, out _a))
                                return;
                            target = _a;
                        }

                        AppMirrorClient _anotherApp;
                        if (appMap.TryGetValue((int)msg.src_peer_id, out _anotherApp))
                        {
                            target.OnInputMsg(_anotherApp, msg);
                        }
                    }
                }
            }
        }
    }
#endif




    public class AppNavisMaster : AppCadMasterClient
    {
        /// <summary>
        /// Streams markers to the requester in rpcAnswerClashes requests of 512 markers each. It
        /// sends the next chunk only after the previous one is acknowledged OK. The final reply
        /// through answer carries no markers, only clash_tests. For example, 1300 markers give
        /// chunks of 512, 512 and 276, then the final reply. A failed chunk request stops the
        /// chain, and answer is never called, so the RPC-active flag is not cleared.
        /// </summary>
        void doAnswerClashes(AppCommon from, Action<byte[]> answer, SMarkerApi res)
        {
            int count = res.markers.Count;
            int cur = 0;

            Action post = null;
            post = () =>
            {
                var a = new SMarkerApi() { code = res.code, result = (int)SMarkerApi.Result.Ok };
                if (cur < count)
                {
                    a.markers = new List<SMarker>();
                    for (int j = 0; j < 512 && cur < count; j++)
                    {
                        a.markers.Add(res.markers[cur++]);
                    }
                    from.rpc.request("rpcAnswerClashes", SMarkerApi.SerializeToBytes(a), (rpcRes, data) =>
                    {
                        if (rpcRes != RPC.Result.Ok)
                            return;
                        post();
                    });
                }
                else
                {
                    a.clash_tests = res.clash_tests;
                    answer(SMarkerApi.SerializeToBytes(a));
                }
            };

            post();
        }



        public void rpcRequestClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Only one clash request runs at a time. A concurrent call is answered with null at
            // once.
            if (!setRpcActive())
            {
                answer(null);
                return;
            }
            // Every completed path must go through doAnswer so the RPC-active flag is released.
            Action<byte[]> doAnswer = (b) =>
            {
                clearRpcActive();
                answer(b);
            };


            // The clash operations run on the markers app's dispatcher thread.
            Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)(() =>
                {
                    if (Evvirel.MarkersApp.Instance is null) return;

                    var recv = SMarkerApi.Deserialize(data);
                    switch (recv.code)
                    {
                        case SMarkerApi.Code.ClashesGetShort:
                        case SMarkerApi.Code.GetHtmlClashesPreview: // the ShareGUI's name of the same request
                            Evvirel.MarkersApp.Instance.OpClashesGet(
                                Evvirel.NavisToEvvirel.ClashesGetPass.Short,
                                null, false, false, 1,
                                (res) => {
                                    // Results of 512 markers or fewer go in a single reply.
                                    if (res.result == (int)SMarkerApi.Result.Ok && res.markers.Count > 512)
                                    {
                                        doAnswerClashes(from, doAnswer, res);
                                    }
                                    else
                                    {
                                        doAnswer(SMarkerApi.SerializeToBytes(res));
                                    }
                                });
                            break;

                        case SMarkerApi.Code.ClashesGetFull:
                        case SMarkerApi.Code.GetHtmlClashes:
                            Evvirel.MarkersApp.Instance.OpClashesGet(
                                Evvirel.NavisToEvvirel.ClashesGetPass.Full,
                                recv.markers, recv.clash_import_xml, recv.clash_box_height_as_level, recv.clash_box_scale,
                                (res) => {
                                    if (res.result == (int)SMarkerApi.Result.Ok && res.markers.Count > 512)
                                    {
                                        doAnswerClashes(from, doAnswer, res);
                                    }
                                    else
                                    {
                                        doAnswer(SMarkerApi.SerializeToBytes(res));
                                    }
                                });
                            break;

                        case SMarkerApi.Code.ClashesGetUpd:
                        case SMarkerApi.Code.FinalizeImportExport:
                            Evvirel.MarkersApp.Instance.OpClashesUpdate(
                                recv.markers,
                                recv.clash_tests,
                                (res) => {
                                    // An update result may carry null markers, so null is checked
                                    // here, unlike the other two cases.
                                    if (res.result == (int)SMarkerApi.Result.Ok && res.markers != null && res.markers.Count > 512)
                                    {
                                        doAnswerClashes(from, doAnswer, res);
                                    }
                                    else
                                    {
                                        doAnswer(SMarkerApi.SerializeToBytes(res));
                                    }
                                });
                            break;

                        // The ShareGUI's clash export holds (result 1) and then releases (its
                        // result) the clash results; the state is answered back.
                        case SMarkerApi.Code.RPC_LOCKSTATE:
                            doAnswer(SMarkerApi.SerializeToBytes(new SMarkerApi { code = recv.code, result = recv.result }));
                            break;

                        // Unknown codes never answer, so the RPC-active flag stays set.
                        default:
                            break;
                    }
                }
            ));
        }

        /// <summary>
        /// A part of the ShareGUI's clash export (SMarkerOperations): the status and assignee of the
        /// issues the operations carry, and the comments they add, written back into the clash
        /// results they came from.
        /// </summary>
        public void rpcActionClashesParts(AppCommon from, byte[] data)
        {
            var markers = new List<SMarker>();
            foreach (var op in SMarkerOperations.Deserialize(data).operations ?? new List<SMarkerOperation>())
            {
                var m = op.in_marker;
                if (m == null)
                    continue;
                // A comment operation names its issue only; an issue of a clash bears the clash
                // result's GUID (ClashesGetShort), and its status stays as it is (-1).
                if (m.clash == null)
                    m.clash = new SMarker.Clash { guid = m.GUID.ToString(), navisworks_status = (int)Marker.Clash.NavisworksClashStatus.mult };
                // The write-back adds the comments it is given: the text ones of this operation
                // (the others record a change of the issue, which the status and assignee carry).
                m.comments = op.in_comments == null ? null : op.in_comments.Where(c => c.type == SMarker.Comment.CommentType.Text).ToList();
                markers.Add(m);
            }
            Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                (Action)(() =>
                {
                    if (Evvirel.MarkersApp.Instance is null) return;
                    // One operation after another, in their order.
                    foreach (var m in markers)
                        Evvirel.MarkersApp.Instance.OpClashesUpdate(new List<SMarker> { m }, null, res => { });
                    SLog.Write("rpcActionClashesParts: {0} operations", markers.Count);
                }));
        }

        public AppNavisMaster(AppType app_type, string cad_custom_id) :
            base(new AppConfig(cad_custom_id) { type = app_type, major_version = 1, minor_version = 0 })
        {
        }
    }
}
