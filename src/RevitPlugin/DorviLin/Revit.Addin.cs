using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.ComponentModel;
using System.Diagnostics;
using DorviLin;
using System.Collections.Generic;
using System.Windows;

namespace DorviLin
{
#if false // shared client copy: Core builds DorviLin.ServiceClient (001's)
    /// <summary>
    /// Tracks the connection to the local service router and the peer applications it announces.
    /// Shared state is guarded by lock(this), and callbacks into apps run while that lock is held.
    /// </summary>
    public class ServiceClient
    {
        public RouterClient router = new RouterClient();
        public AppMasterClient appMaster;

        /// <summary>
        /// apps holds the master plus every mirror. appMap holds only the mirrors, keyed by router
        /// peer id, so the master is never found through GetApp.
        /// </summary>
        List<AppClient> apps = new List<AppClient>();
        Dictionary<int, AppMirrorClient> appMap = new Dictionary<int, AppMirrorClient>();

        bool connected = false;
        bool wait_connect = false;

        bool error_connect = false;
        string error_message = null;

        Func<MsgConnect, AppMirrorClient> newAppMirror;

        /// <summary>
        /// One instance per process, created when the type is first used. Init must run before
        /// Begin, because Begin and the message handler both dereference appMaster.
        /// </summary>
        static ServiceClient singleton = new ServiceClient();
        public static ServiceClient Singleton { get { return singleton; } }

        /// <summary>
        /// The callback runs under the client lock, so it must not block on another thread that
        /// needs this lock. Returning false stops the walk early.
        /// </summary>
        public void EnumerateApps(Func<AppClient, bool> func)
        {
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

        public bool IsConnected
        {
            get
            {
                lock (this)
                {
                    return connected && appMaster != null && appMaster.appShare != null;
                }
            }
        }
        /// <summary>
        /// Read without the lock. It is set from the connect callback, so a caller may briefly see
        /// a stale value.
        /// </summary>
        public bool IsErrorConnect
        {
            get
            {
                return error_connect;
            }
        }
        public string ErrorMessage
        {
            get
            {
                return error_message;
            }
        }

        /// <summary>
        /// Polls every 10 ms. For example, 30 s gives 3000 checks. A timeout of zero or less makes
        /// a single check with no real wait. The loop leaves early once no connect is pending and
        /// either we are not connected or the share app is present. The result always comes from a
        /// fresh IsConnected read.
        /// </summary>
        public bool WaitConnect(int defaultTimeoutSec = 30)
        {
            // The configured value overrides the default passed in.
            int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);
            int iCheckCount;
            if (timeoutSec > 0)
            {
                iCheckCount = timeoutSec * 100;
            }
            else
            {
                iCheckCount = 1;
            }
            for (int i = 0; i < iCheckCount; i++)
            {
                lock (this)
                {
                    if (!wait_connect)
                    {
                        // The && binds tighter than ||. The loop stops when no connection exists
                        // at all, or when connected and appShare is set. While connected without a
                        // share app yet, it keeps polling.
                        if (!connected || appMaster != null && appMaster.appShare != null)
                        {
                            break;
                        }
                    }
                }

                System.Threading.Thread.Sleep(10);
            }
            return IsConnected;
        }

        /// <summary>
        /// Reads appMap without taking the lock, unlike the rest of this class.
        /// </summary>
        public AppMirrorClient GetApp(int peer_id)
        {
            AppMirrorClient app = null;
            appMap.TryGetValue(peer_id, out app);

            return app;
        }

        /// <summary>
        /// Chooses a mirror type from the peer's declared app type. CAD exporters share one mirror
        /// class, and unknown types get the base mirror. Returns null when the message carries no
        /// config, and the caller then ignores the peer.
        /// </summary>
        public static AppMirrorClient NewAppMirror(MsgConnect msgConnect)
        {
            if (msgConnect.config != null)
            {
                switch (msgConnect.config.type)
                {
                    case AppType.Share:
                        return new AppShareMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Console:
                        return new AppConsoleMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Viewer:
                        return new AppViewerMirrorClient(msgConnect.router_id, msgConnect.config);
                    case AppType.Editor:
                        return new AppEditorMirrorClient(msgConnect.router_id, msgConnect.config);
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
                    default:
                        return new AppMirrorClient(msgConnect.router_id, msgConnect.config);
                }
            }
            return null;
        }

        /// <summary>
        /// Subscribes to router events on each call, so calling Init twice would deliver every
        /// message twice. The master is added to apps but not to appMap.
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
            router.OnInputMsg += router_OnInputMsg;

            router.OnDisconnect += router_OnDisconnect;

            apps.Add(appMaster);
        }

        /// <summary>
        /// If already connected, result is invoked at once with true. Otherwise result is invoked
        /// later: false if the router could not connect, or true only once a Share app has
        /// connected.
        /// </summary>
        public void Begin(int defaultTimeoutSec, bool tryStartService = true, Action<bool> result = null)
        {
            int timeoutSec = ralveto.Utils.GlobalConfig.GetTimeoutLoadingService(defaultTimeoutSec);

            if (WaitConnect(timeoutSec))
            {
                if (result != null)
                {
                    result.Invoke(true);
                }
                return;
            }

            // Declared before assignment so the handler can unsubscribe itself after the first
            // Share connection and report success only once.
            Action<AppClient> connectOn = null;
            connectOn = delegate (AppClient app)
            {
                if (app.config.type == AppType.Share)
                {
                    appMaster.ActionOnConnected -= connectOn;
                    // No null check here. It is safe only because this handler is subscribed only
                    // when result is non-null (see below).
                    result.Invoke(true);
                }
            };

            // Runs when the router finishes loading the service. On success it sends the master
            // connect message (type 63, matched in router_OnInputMsg). wait_connect stays true
            // until the router echoes the master connect back.
            Action<bool, string> connectOn1 = delegate (bool res, string res_message)
            {
                lock (this)
                {
                    if (res)
                    {
                        SLog.Write("ServiceClient: Connecting...");
                        MsgConnect msg = new MsgConnect();
                        msg.config = appMaster.config;
                        msg.connect = true;
                        msg.master = true;
                        msg.environment = Environment.GetEnvironmentVariable("EVVIREL_CLIENT", System.EnvironmentVariableTarget.Process);

                        Router.Msg m = new Router.Msg();
                        m.buf = MsgConnect.SerializeToBytes(msg);
                        m.type = 63;

                        if (result != null)
                            appMaster.ActionOnConnected += connectOn;
                        router.write(m);
                    }
                    else
                    {
                        wait_connect = false;
                        SLog.Write("ServiceClient: Not Connected");
                    }

                    // With tryStartService off, a failed attempt leaves the previous error state
                    // untouched. Begin has already cleared error_connect, so it reads as "no
                    // error".
                    if (res || tryStartService)
                    {
                        error_connect = !res;

                        error_message = res_message;
                    }
                }

                // Result is invoked outside the lock so the caller's code cannot deadlock against
                // router callbacks.
                if (result != null && !res)
                {
                    result.Invoke(res);
                }
            };

            SLog.Write("ServiceClient: Start Connecting..., tryStartService = {0}", tryStartService);
            lock (this)
            {
                // Set before starting the router so that WaitConnect, if polled concurrently,
                // keeps waiting instead of seeing "not connected" and returning.
                wait_connect = true;
                error_connect = false;
            }

            router.LoadServiceAndConnect(timeoutSec, tryStartService, connectOn1);
        }

        /// <summary>
        /// Clears the flags but keeps apps and appMap. Those are emptied only by
        /// router_OnDisconnect.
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

        /// <summary>
        /// The list is copied and cleared under the lock, and notifications are sent outside it.
        /// Every app, the master included, is told about every app, itself included. For example, 3
        /// apps give 9 calls.
        /// </summary>
        private void router_OnDisconnect()
        {
            List<AppClient> appsTmp;

            lock (this)
            {
                connected = false;
                wait_connect = false;
                appsTmp = new List<AppClient>(apps);
                this.apps.Clear();
                this.apps.Add(appMaster);
                this.appMap.Clear();
            }
            foreach (AppClient app1 in appsTmp)
            {
                foreach (AppClient app2 in appsTmp)
                {
                    app1.OnDisconnected(app2);
                }
            }
        }

        /// <summary>
        /// Type 63 carries connect and disconnect notices. Every other type is a payload routed to
        /// the peer given by peer_id. Everything runs under the lock, so handlers must not call
        /// back into this client from another thread.
        /// </summary>
        private void router_OnInputMsg(Router.Msg msg)
        {
            lock (this)
            {
                if (msg.type == 63)
                {
                    MsgConnect msgConnect = MsgConnect.Deserialize(msg.buf);
                    if (msgConnect.master)
                    {
                        // Only the first master connect counts, and repeats are ignored. The
                        // router id it carries becomes our own peer id.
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
                        // Peer notices that arrive before our own master connect are dropped, not
                        // queued.
                        if (connected)
                        {
                            if (msgConnect.connect)
                            {
                                // A duplicate connect for a known peer id is ignored.
                                if (!appMap.ContainsKey(msgConnect.router_id))
                                {
                                    var app = newAppMirror(msgConnect);
                                    if (app != null)
                                    {
                                        apps.Add(app);
                                        appMap.Add(app.peer_id, app);
                                        appMaster.OnConnected(app);
                                        // A failing OnStart is logged only. The peer stays
                                        // registered.
                                        try
                                        {
                                            app.OnStart();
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
                                AppMirrorClient app = null;
                                if (appMap.TryGetValue(msgConnect.router_id, out app))
                                {
                                    // The peer is removed before the notifications go out, so the
                                    // handlers no longer see it in apps. The departing app is
                                    // notified about itself first, and then every remaining app,
                                    // including the master, is notified.
                                    app.isConnected = false;
                                    apps.Remove(app);
                                    appMap.Remove(app.peer_id);
                                    app.OnDisconnected(app);
                                    foreach (var appR in apps)
                                    {
                                        appR.OnDisconnected(app);
                                    }
                                    try
                                    {
                                        app.OnEnd();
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
                        AppCommon dest;
                        AppMirrorClient src;

                        if (msg.peer_id == appMaster.peer_id)
                        {
                            dest = appMaster;
                        }
                        else
                        {
                            AppMirrorClient app;
                            // Messages for an unknown peer are dropped.
                            if (!appMap.TryGetValue((int)msg.peer_id, out app))
                            {
                                return;
                            }
                            dest = app;
                        }

                        // Delivered only when the sender is a known mirror. Messages whose source
                        // is the master itself are not delivered.
                        if (appMap.TryGetValue((int)msg.src_peer_id, out src))
                        {
                            dest.OnInputMsg(src, msg);
                        }
                    }
                }
            }
        }
    }

#endif
    class AppRevitMaster : AppCadMasterClient
    {
        public string UserEMail { get; private set; }
        /// <summary>
        /// Remembers the e-mail from the Share app's online events. A handler is added on each
        /// connect of a Share mirror and is never removed.
        /// </summary>
        void webShareOnlineOnConnected(AppClient app)
        {
            if (app is AppShareMirrorClient)
            {
                (app as AppShareMirrorClient).eventOnOnline += delegate (MsgOnline msgOnline)
                    {
                        UserEMail = msgOnline.email;
                    };
            }
        }
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            webShareOnlineOnConnected(app);
        }

        public AppRevitMaster(string cad_custom_id) : base(new AppConfig(cad_custom_id)
        {
            type = AppType.Revit,
            major_version = 1,
            minor_version = 0
        })
        {
        }
    }
}
