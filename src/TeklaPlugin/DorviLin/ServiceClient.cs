/*
 * Keeps one process-wide connection to the local service through a RouterClient and tracks the
 * apps it sees: the master app plus a mirror client for each peer that announces itself. Init must
 * run first to wire the router events and seed the app list with the master. Begin then loads the
 * service and sends a master connect message. router_OnInputMsg sets the connected state, adds or
 * removes mirrors and routes other messages to their target app. The flags and collections are
 * guarded by locking the instance, and a router disconnect resets the list back to just the
 * master.
 */
namespace DorviLin
{
    using amazon.lib;
    using Evvirel;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Dorvilin client.
    /// </summary>
    public class ServiceClient
    {
        /// <summary>
        /// connected becomes true when the router confirms the master connect and false on End or
        /// disconnect; wait_connect is true from Begin until that confirmation or a failed load.
        /// </summary>
        private bool connected = false;
        private bool wait_connect = false;
        /// <summary>
        /// error_connect and error_message hold the outcome of the last attempt; Begin decides when
        /// they are updated.
        /// </summary>
        private bool error_connect = false;
        private string error_message = "";

        /// <summary>
        /// Assigned once by the static constructor and nowhere else, so Singleton is never null.
        /// </summary>
        private static ServiceClient singleton;

        /// <summary>
        /// Gets the singleton.
        /// </summary>
        /// <value>The singleton.</value>
        public static ServiceClient Singleton
        {
            get { return ServiceClient.singleton; }
        }

        public void EnumerateApps(Func<AppClient, bool> func)
        {
            // The lock is held while func runs for each app, so func runs under the same lock as
            // the router handlers; returning false stops the loop early.
            lock (this)
            {
                foreach (var app in apps)
                {
                    if (!func(app))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this
        /// <see cref="T:DorviLin.ServiceClient"/> is connected.
        /// </summary>
        /// <value><c>true</c> if is connected; otherwise, <c>false</c>.</value>
        public bool IsConnected
        {
            get
            {
                lock (this)
                {
                    // Being connected is not enough on its own: the master must also have its
                    // appShare set.
                    return connected && appMaster != null && appMaster.appShare != null;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="T:DorviLin.ServiceClient"/> is error connect.
        /// </summary>
        /// <value><c>true</c> if is error connect; otherwise, <c>false</c>.</value>
        public bool IsErrorConnect
        {
            get { return error_connect; }
        }

        public string ErrorMessage
        {
            get { return error_message; }
        }

        /// <summary>
        /// Waits the connect.
        /// </summary>
        /// <returns><c>true</c>, if connect was waited, <c>false</c> otherwise.</returns>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            // Each try sleeps 10 ms, so a 30 second timeout gives 3000 tries, about 30 seconds in
            // all; a timeout of zero or less gives a single check.
            int timeout = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            int tryCount = 1;
            if (timeout > 0)
            {
                tryCount = timeout * 100;
            }
            for (int tryIndex = 0; tryIndex < tryCount; tryIndex++)
            {
                lock (this)
                {
                    // Waiting stops once no connect is pending and either the connection is down
                    // or the master's appShare has arrived; while connected without appShare it
                    // keeps polling.
                    if (!wait_connect)
                    {
                        if (!connected ||
                            appMaster != null && appMaster.appShare != null)
                        {
                            break;
                        }
                    }
                }
                Thread.Sleep(10);
            }
            // The answer comes from IsConnected, not from why the loop ended, so a timeout simply
            // yields false.
            return IsConnected;
        }

        public RouterClient router = new RouterClient();

        /// <summary>
        /// apps holds the master followed by each mirror in arrival order; appMap indexes the
        /// mirrors by peer id for routing messages.
        /// </summary>
        List<AppClient> apps = new List<AppClient>();
        Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        /// <summary>
        /// Gets the app.
        /// </summary>
        /// <returns>The app.</returns>
        /// <param name="peer_id">Peer identifier.</param>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient app;
            appMap.TryGetValue(peer_id, out app);
            return app;
        }

        public AppMasterClient appMaster;

        /// <summary>
        /// Factory called for each new peer; Init sets it to NewAppMirror unless a custom one is
        /// given.
        /// </summary>
        private Func<MsgConnect, AppMirrorClient> newAppMirror;

        /// <summary>
        /// News the app mirror.
        /// </summary>
        /// <returns>The app mirror.</returns>
        /// <param name="msgConnect">Message connect.</param>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            // A connect message without a config yields null, and the input handler then ignores
            // that peer.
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
                    // All listed CAD and import types share the CAD mirror; any unlisted type
                    // falls back to the plain mirror.
                    case AppType.Bentley: return new AppCadMirrorClient(msgConnect.router_id, msgConnect.config);
                    default: return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                }
            }
            return null;
        }

        /// <summary>
        /// Init  must call before Begin.
        /// </summary>
        /// <param name="appMaster">App master.</param>
        /// <param name="newAppMirror">New app mirror.</param>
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
            router.OnInputMsg += router_OnInputMsg;
            router.OnDisconnect += router_OnDisconnect;

            // Seeds the app list with the master so EnumerateApps and disconnect notices include
            // it.
            apps.Add(appMaster);
        }

        /// <summary>
        /// Begin connecting to the service.
        /// </summary>
        /// <param name="defaultTimeoutSec">Default timeout in seconds.</param>
        /// <param name="tryStartService">Whether to try starting the service.</param>
        /// <param name="result">Result.</param>
        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            // WaitConnect also covers a connection still pending from an earlier Begin; if it ends
            // connected, result gets true and no new attempt starts.
            if (WaitConnect(timeoutSec))
            {
                if (result != null)
                {
                    result(true);
                }
                return;
            }

            Action<AppClient> connectOn = null;
            // On success, result(true) is held back until the master reports a Share app
            // connecting; the handler removes itself so it fires only once.
            connectOn = delegate (AppClient app)
            {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    result(true);
                }
            };

            // Callback handed to LoadServiceAndConnect: true leads to writing the master connect
            // message, false clears the pending state.
            Action<bool, string> currentResult = delegate (bool res, string res_message)
            {
                lock (this)
                {
                    if (res)
                    {
                        SLog.Write("ServiceClient: Connecting...");

                        // The EVVIREL_CLIENT process variable is passed along, and is null when
                        // unset.
                        var msgConnect = new MsgConnect()
                        {
                            config = appMaster.config,
                            connect = true,
                            master = true,
                            environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT", EnvironmentVariableTarget.Process)
                        };

                        var msg = new Router.Msg
                        {
                            buf = MsgConnect.SerializeToBytes(msgConnect),
                            type = MessageType.mtConnect
                        };

                        router.write(msg);
                    }
                    else
                    {
                        wait_connect = false;
                        SLog.Write("ServiceClient: Not Connected");
                    }
                    // A failed load with tryStartService false leaves error_connect false, as it
                    // was reset at the start of Begin, so only failures with a service start
                    // allowed count as errors.
                    if (res || tryStartService)
                    {
                        error_connect = !res;
                        error_message = res_message;
                    }
                }
                if (result != null)
                {
                    if (res)
                    {
                        // Success is not reported here; connectOn reports it later. A failure is
                        // reported straight away as false.
                        appMaster.ActionOnConnected += connectOn;
                    }
                    else
                    {
                        result(res);
                    }
                }
            };
            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
            lock (this)
            {
                // Set before loading starts so WaitConnect callers keep waiting for the outcome.
                wait_connect = true;
                error_connect = false;
            }

            router.LoadServiceAndConnect(timeoutSec, tryStartService, currentResult);
        }

        /// <summary>
        /// End this instance.
        /// </summary>
        public void End()
        {
            lock (this)
            {
                connected = false;
                wait_connect = false;
            }
            router.Stop();
        }

        void router_OnDisconnect()
        {
            List<AppClient> disconnectedApps;
            lock (this)
            {
                connected = false;
                wait_connect = false;
                // The app list is copied and reset to the master under the lock, and the notifications run
                // outside it, so handlers can use the client without deadlocking. Every app is
                // told about every other app, including itself.
                disconnectedApps = new List<AppClient>(apps);
                apps.Clear();
                apps.Add(appMaster);
                appMap.Clear();
            }
            foreach (var app in disconnectedApps)
            {
                foreach (var dapp in disconnectedApps)
                {
                    app.OnDisconnected(dapp);
                }
            }
        }

        void router_OnInputMsg(Router.Msg msg)
        {
            // The whole handler runs under the instance lock, so the app callbacks it triggers run
            // while the lock is held.
            lock (this)
            {
                if (msg.type == MessageType.mtConnect)
                {
                    MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);

                    // A master connect is the service confirming this client: it is accepted only
                    // once, takes the router id as the master's peer id and notifies the master.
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
                        // Peer announcements are ignored until the master itself is connected.
                        if (connected)
                        {
                            if (msgConnect.connect)
                            {
                                // A repeated connect for a known router id is ignored, so
                                // duplicates create no second mirror.
                                if (!appMap.ContainsKey(msgConnect.router_id))
                                {
                                    var mapp = newAppMirror(msgConnect);
                                    if (mapp != null)
                                    {
                                        apps.Add(mapp);
                                        appMap.Add(mapp.peer_id, mapp);

                                        appMaster.OnConnected(mapp);

                                        // Start errors are logged and do not undo the
                                        // registration.
                                        try
                                        {
                                            mapp.OnStart();
                                        }
                                        catch (Exception ex)
                                        {
                                            SLog.Error("{0}", ex.ToString());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                AppMirrorClient mapp;
                                if (appMap.TryGetValue(msgConnect.router_id, out mapp))
                                {
                                    // The mirror is removed first, then told of its own
                                    // disconnect, then each remaining app is told, and finally
                                    // OnEnd runs with any error logged.
                                    mapp.isConnected = false;
                                    apps.Remove(mapp);
                                    appMap.Remove(mapp.peer_id);

                                    mapp.OnDisconnected(mapp);
                                    foreach (var app in apps)
                                    {
                                        app.OnDisconnected(mapp);
                                    }
                                    try
                                    {
                                        mapp.OnEnd();
                                    }
                                    catch (Exception ex)
                                    {
                                        SLog.Error("{0}", ex.ToString());
                                    }
                                }
                            }

                        }
                    }

                }
                else
                {
                    if (connected)
                    {
                        AppCommon app;
                        // Other messages go to the app named by peer_id, either the master or a
                        // known mirror; messages for an unknown target are dropped.
                        if (msg.peer_id == appMaster.peer_id)
                        {
                            app = appMaster;
                        }
                        else
                        {
                            AppMirrorClient mapp;
                            if (!appMap.TryGetValue((int)msg.peer_id, out mapp))
                            {
                                return;
                            }
                            app = mapp;
                        }

                        AppMirrorClient msgapp;
                        // The sender must be a known mirror; if the source id is not in appMap,
                        // the message is not delivered.
                        if (appMap.TryGetValue((int)msg.src_peer_id, out msgapp))
                        {
                            app.OnInputMsg(msgapp, msg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the singleton once, before the type is first used.
        /// </summary>
        static ServiceClient()
        {
            singleton = new ServiceClient();
        }
    }
}
