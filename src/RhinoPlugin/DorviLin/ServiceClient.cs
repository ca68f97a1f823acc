/*
 * Keeps one process-wide connection between the local master app and a router service, and keeps a
 * mirror object for each other app that joins that router. Init registers the master, picks the
 * mirror factory and hooks the router's message and disconnect events. Begin must come after Init,
 * because its callback builds the master's connect request from appMaster. From then on, router
 * messages drive the state: a master acknowledgement marks the client connected, peer connect and
 * disconnect notices add or drop mirrors, and any other message is handed to its recipient app.
 * The connection flags, the apps list and the peer map are shared across threads and guarded by
 * lock(this).
 */
using System;
using System.Collections.Generic;
using vib.Utils;

namespace DorviLin
{
    public class ServiceClient
    {
        public RouterClient router = new RouterClient();
        public AppMasterClient appMaster;
        /// <summary>
        /// Holds the master, added in Init and again after a router disconnect, plus one entry per
        /// connected mirror; appMap indexes only the mirrors, by peer id.
        /// </summary>
        List<AppClient> apps = new List<AppClient>();
        Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();
        //------------------------------------------        
        private bool connected = false;
        /// <summary>
        /// True from the start of a Begin connect attempt until the master's acknowledgement
        /// arrives, the service load fails, or End or a router disconnect resets it.
        /// </summary>
        private bool wait_connect = false;
        //------------------------------------------
        //special flags of connecting to service
        private bool error_connect = false;
        /// <summary>
        /// Both are set by the Begin callback; a failure updates them only when tryStartService was
        /// requested.
        /// </summary>
        private string error_message = null;
        //------------------------------------------
        //callback to create new (not base class, but special one) mirror
        Func<MsgConnect, AppMirrorClient> newAppMirror = null;
        //access to single service connect
        private static ServiceClient singleton = new ServiceClient();
        public static ServiceClient Singleton { get { return singleton; } }
        /// <summary>
        /// Runs func on each app in list order while holding the lock, and stops at the first false
        /// return, so func must not wait on another thread that needs this client's lock.
        /// </summary>
        public void EnumerateApps(Func<AppClient, bool> func)
        {
            lock (this)
            {
                foreach (var app in this.apps)
                    if (!func(app)) break;
            }
        }
        /// <summary>
        /// Reads true only after the master's acknowledgement has arrived and appMaster.appShare
        /// has been set; either one alone reads as false.
        /// </summary>
        public bool IsConnected 
        { 
            get 
            {
                lock (this)
                {
                    //looks redundant, but wait_connect is needed for perform connecting to service            
                    return this.connected && this.appMaster != null && this.appMaster.appShare != null;
                }
            } 
        }
        public bool IsErrorConnect { get { return this.error_connect; } }
        public String ErrorMessage { get { return this.error_message; } }        
        /// <summary>
        /// Polls every 10 ms for up to timeoutSec * 100 rounds, so 30 s gives 3000 rounds; a zero
        /// or negative timeout still does one check and one sleep.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            var timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int loop = 1;
            if (timeoutSec > 0)
                loop = timeoutSec * 100;///loop 10 ms
            for (int i = 0; i < loop; i++)
            {
                lock (this)
                {
                    // Stops early once no attempt is pending and the client is either not
                    // connected or fully connected with appShare ready, so a failed attempt does
                    // not use up the whole timeout.
                    if (!this.wait_connect && (!this.connected || (this.appMaster != null && this.appMaster.appShare != null)))
                        break;
                }
                System.Threading.Thread.Sleep(10);
            }
            return IsConnected;
        }
        /// <summary>
        /// Returns null when no mirror has this peer id.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient app = null;
            appMap.TryGetValue(peer_id, out app);
            return app;
        }
        /// <summary>
        /// Default mirror factory: config.type picks the mirror subclass, all the listed CAD and
        /// import types share AppCadMirrorClient, and unlisted types get the base class. A message
        /// without config gives null, which the connect handler skips.
        /// </summary>
        static public AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config != null)
            {                
                switch (msgConnect.config.type)
                {
                    case AppType.Share:	return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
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
                    case AppType.Bentley: return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                    default: return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                }
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// A null newAppMirror falls back to the static NewAppMirror factory.
        /// </summary>
        public void Init(AppMasterClient appMaster, Func<MsgConnect, AppMirrorClient> newAppMirror = null)
        {
            this.appMaster = appMaster;
            if (newAppMirror == null)
            {
                this.newAppMirror = NewAppMirror;
            }
            else
            {
                this.newAppMirror = newAppMirror;
            }
            this.router.OnInputMsg += router_OnInputMsg;
            this.router.OnDisconnect += router_OnDisconnect;
            this.apps.Add(appMaster);
        }
        /// <summary>
        /// If WaitConnect already succeeds, result(true) is reported at once. Otherwise the service
        /// is loaded asynchronously. On success, the master's connect request is written to the
        /// router, and result(true) waits for the master's ActionOnConnected. On failure,
        /// result(false) is reported from the callback.
        /// </summary>
        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            var timeoutSec = GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            if (this.WaitConnect(timeoutSec))
            {
                if (result != null)
                {
                    result(true);
                }
            }
            else
            {
                // Declared before it is assigned so the lambda can unsubscribe itself, which makes
                // result(true) fire only once, on the first master connection.
                Action<AppClient> connectOn = null;
                connectOn = (app) =>
                {
                    if (app.config.type == AppType.Master)
                    {
                        appMaster.ActionOnConnected -= connectOn;
                        result(true);
                    }
                };
                Action<bool, string> callback = (res, res_message) =>
                {
                    lock (this)
                    {
                        if (res)
                        {
                            SLog.Write("ServiceClient: Connecting...");
                            var msgConnect = new MsgConnect();
                            msgConnect.config = this.appMaster.config;
                            msgConnect.connect = true;
                            msgConnect.master = true;
                            // GetEnvironmentVariable returns null when EVVIREL_CLIENT is unset,
                            // and that null is sent as is.
                            msgConnect.environment = System.Environment.GetEnvironmentVariable("EVVIREL_CLIENT");
                            var msg = new Router.Msg();
                            // Subscribed before the request is written, so the handler is in place
                            // before the acknowledgement can come back.
                            if (result != null)
                                appMaster.ActionOnConnected += connectOn;
                            msg.buf = MsgConnect.SerializeToBytes(msgConnect);
                            msg.type = (int)Router.MsgType.MsgConnect;
                            this.router.write(msg);
                        }
                        else
                        {
                            this.wait_connect = false;
                            SLog.Write("ServiceClient: Not Connected");
                        }
                        // A failure while tryStartService is false leaves the earlier error state
                        // unchanged.
                        if (res || tryStartService)
                        {
                            this.error_connect = !res;
                            this.error_message = res_message;
                        }
                    }
                    // Failure is reported outside the lock; success is reported later through
                    // connectOn.
                    if (result != null)
                    {
                        if (!res)
                            result(res);
                    }
                };
                SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
                lock (this)
                {
                    // Marking the attempt as pending keeps WaitConnect callers waiting until the
                    // callback or the acknowledgement clears the flag.
                    this.wait_connect = true;
                    this.error_connect = false;
                }
                this.router.LoadServiceAndConnect(timeoutSec, tryStartService, callback);
            }
        }
        /// <summary>
        /// Flags are cleared under the lock, and the router is stopped only after the lock is
        /// released.
        /// </summary>
        public void End()
        {
            lock (this)
            {
                this.connected = false;
                this.wait_connect = false;
            }
            this.router.Stop();
        }        
        /// <summary>
        /// Copies and resets the app lists under the lock, leaving only the master, then sends
        /// notices outside it. Each old app hears about every old app, itself and the master
        /// included, so a master plus two mirrors makes nine OnDisconnected calls.
        /// </summary>
        void router_OnDisconnect()
        {
            List<AppClient> disconnectedApps;
            lock (this)
            {
                this.connected = false;
                this.wait_connect = false;
                disconnectedApps = new List<AppClient>(this.apps);
                this.apps.Clear();
                this.apps.Add(this.appMaster);
                this.appMap.Clear();
            }
            //lock is not needed here
            foreach (var app in disconnectedApps)
            {
                foreach (var a in disconnectedApps)
                {
                    app.OnDisconnected(a);
                }
            }
        }
        /// <summary>
        /// Every branch below runs while the lock is held, so the app callbacks called from here
        /// see an app list that no other thread is changing.
        /// </summary>
        void router_OnInputMsg(Router.Msg msg)
        {
            //check the app is connected
            lock (this)
            {
                if (msg.type == (int)Router.MsgType.MsgConnect)
                {
                    var msgConnect = MsgConnect.Deserialize(msg.buf);
                    // Only the first connect acknowledgement for the master takes effect; it
                    // stores the router-assigned id as the master's peer_id.
                    if (msgConnect.master)
                    {
                        if (!this.connected && msgConnect.connect)
                        {
                            SLog.Write("ServiceClient: Connected");
                            this.connected = true;
                            this.wait_connect = false;
                            this.appMaster.peer_id = msgConnect.router_id;
                            this.appMaster.OnConnected(this.appMaster);
                        }
                    }
                    else
                    {
                        // Peer connect and disconnect notices are ignored until the master is
                        // connected, and a repeated connect for a known router_id is dropped.
                        if (this.connected)
                        {
                            if (msgConnect.connect)
                            {
                                if (!this.appMap.ContainsKey(msgConnect.router_id))
                                {
                                    var app = newAppMirror(msgConnect);
                                    if (app != null)
                                    {
                                        this.apps.Add(app);
                                        this.appMap.Add(app.peer_id, app);
                                        this.appMaster.OnConnected(app);
                                        // An exception in OnStart is only logged, so message
                                        // handling goes on and the mirror stays registered.
                                        try
                                        {
                                            app.OnStart();
                                        }
                                        catch (Exception e)
                                        {
                                            SLog.Error("{0}", e.ToString());
                                        }
                                    };
                                }
                            }
                            else
                            {
                                AppMirrorClient app;
                                if (this.appMap.TryGetValue(msgConnect.router_id, out app))
                                {
                                    // The mirror leaves both collections before any notice goes
                                    // out, so it hears about itself once and the loop reaches only
                                    // the master and the remaining mirrors; OnEnd runs last, and
                                    // its exceptions are only logged.
                                    app.isConnected = false;
                                    this.apps.Remove(app);
                                    this.appMap.Remove(app.peer_id);
                                    app.OnDisconnected(app);
                                    foreach (var a in this.apps)
                                        a.OnDisconnected(app);
                                    try
                                    {
                                        app.OnEnd();
                                    }
                                    catch (Exception e)
                                    {
                                        SLog.Error("{0}", e.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else if (this.connected)
                {
                    AppCommon app_recepient;
                    AppMirrorClient app_sender;
                    // Other messages go by peer_id to the master or to a known mirror. They are
                    // dropped when the recipient is unknown or the sender is not a known mirror,
                    // and that includes messages whose source is the master itself.
                    if (msg.peer_id == this.appMaster.peer_id)
                    {
                        app_recepient = this.appMaster;
                    }
                    else
                    {
                        AppMirrorClient app;
                        if (this.appMap.TryGetValue((int)msg.peer_id, out app))
                            app_recepient = app;
                        else
                            return;
                    }
                    if (this.appMap.TryGetValue((int)msg.src_peer_id, out app_sender))
                    {
                        app_recepient.OnInputMsg(app_sender, msg);
                    }
                }
            }
        }
    }
}
