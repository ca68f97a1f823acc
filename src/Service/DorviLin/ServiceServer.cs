using System;
using System.Collections.Generic;

namespace DorviLin
{
    /// <summary>
    /// The local service: the router every app connects to, the service's own app (appShare, peer 0)
    /// and the service's mirror of each connected app, made by the app's type. Router events and
    /// messages run under lock(ServiceServer.Singleton).
    /// </summary>
    public class ServiceServer
    {
        static readonly ServiceServer singleton = new ServiceServer();
        public static ServiceServer Singleton { get { return singleton; } }

        public RouterServer router;
        public AppShareMasterServer appShare;
        /// <summary>Ends the service's process with the exit code: the App's shutdown, unless the host runs the service without WPF.</summary>
        public Action<int> Exit = exitCode => ((App)System.Windows.Application.Current).OnServerExit(exitCode);

        /// <summary>Starts listening; false when another service holds the port.</summary>
        public bool Begin()
        {
            lock (this)
            {
                router = new RouterServer(this) { NewApp = newApp, OnConnected = onConnected, OnDisconnected = onDisconnected };
                var peer = new AppShareMasterPeer(router, 0, 0);
                appShare = new AppShareMasterServer(peer);
                peer.start();
                return router.Start();
            }
        }

        public void End()
        {
            lock (this)
            {
                if (router != null)
                    router.Stop();
            }
        }

        /// <summary>The service's mirror of an app: of the kind the apps' own mirrors of it are (ServiceClient.NewAppMirror).</summary>
        static AppServer newApp(RouterServer.Peer peer, MsgConnect msgConnect)
        {
            var config = msgConnect.config;
            var mirror = ServiceClient.NewAppMirror(msgConnect);
            if (mirror == null)
                return null;
            if (mirror is AppViewerMirrorClient)
                return new AppViewerMirrorServer(peer, config);
            if (mirror is AppCadMirrorClient)
                return new AppCadMirrorServer(peer, config);
            if (config.type == AppType.ShareGUI)
                return new AppShareGUIMirrorServer(peer, config);
            return new AppMirrorServer(peer, config);
        }

        IEnumerable<AppServer> apps()
        {
            foreach (var peer in router.peers)
                if (peer != null && peer.app != null)
                    yield return peer.app;
        }

        /// <summary>
        /// A new app gets the service's state (online state, lock holders) and each mirror's state
        /// (a viewer's window and project); a launch waiting for it is told.
        /// </summary>
        void onConnected(AppServer app, MsgConnect msgConnect)
        {
            SLog.Write("ServiceServer: {0} connected as {1}:{2}", msgConnect.environment, app.PeerID, app.config.type);
            var mirror = app as AppMirrorServer;
            if (mirror != null)
                mirror.OnStart();
            appShare.OnReplicated(app);
            foreach (var other in apps())
                if (other != app && other is AppMirrorServer)
                    ((AppMirrorServer)other).OnReplicated(app);
            appShare.OnConnected(app, msgConnect.environment);
        }

        /// <summary>Every app hears of it: calls waiting on the app fail, locks and tasks it held end.</summary>
        void onDisconnected(AppServer app)
        {
            SLog.Write("ServiceServer: {0}:{1} disconnected", app.PeerID, app.config.type);
            app.OnDisconnected(app);
            foreach (var other in apps())
                other.OnDisconnected(app);
            var mirror = app as AppMirrorServer;
            if (mirror != null)
                mirror.OnEnd();
        }
    }
}
