using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DorviLin
{
    /// <summary>
    /// The service's router: listens on 127.0.0.1 at Router.Port, gives each connection a peer id,
    /// answers the connect handshake, tells every app about the others and routes messages between
    /// them. Peer 0 is the service's own app, in process. Every event and routed message is handled
    /// under the host's lock (sync).
    /// </summary>
    public class RouterServer
    {
        public class Peer
        {
            public readonly RouterServer router;
            public readonly int pipe_id;
            public readonly byte ID;
            public bool connected;
            public AppServer app;

            /// <summary>Hands a message to the connection; false when it is gone.</summary>
            public virtual bool _write(Router.Msg msg) { return false; }
            public virtual void start() { }
            public virtual void abort() { }

            public Peer(RouterServer THIS, int pipe_id, byte ID)
            {
                this.router = THIS;
                this.pipe_id = pipe_id;
                this.ID = ID;
                THIS.peers[ID] = this;
            }
        }

        /// <summary>A remote app, connected over TCP.</summary>
        class SocketPeer : Peer
        {
            readonly TcpClient tcp;
            readonly NetworkStream stream;

            public override bool _write(Router.Msg msg)
            {
                return Router.Write(stream, msg);
            }

            public override void start()
            {
                connected = true;
                new Thread(() =>
                {
                    for (Router.Msg msg; (msg = Router.Read(stream)) != null;)
                        router.route(this, msg);
                    router.drop(this);
                }) { IsBackground = true, Name = "DorviLin.RouterServer.Peer" + ID }.Start();
            }

            public override void abort()
            {
                connected = false;
                tcp.Close();
            }

            public SocketPeer(RouterServer THIS, int pipe_id, byte ID, TcpClient tcp) : base(THIS, pipe_id, ID)
            {
                this.tcp = tcp;
                this.stream = tcp.GetStream();
            }
        }

        public readonly Peer[] peers = new Peer[Router.Broadcast];
        /// <summary>While false, new connections are closed at once.</summary>
        public bool enable_connect = true;

        /// <summary>Makes the app of a connecting peer; null refuses it.</summary>
        public Func<Peer, MsgConnect, AppServer> NewApp;
        /// <summary>After the handshake of an app: its MsgConnect gives the environment it was launched with.</summary>
        public Action<AppServer, MsgConnect> OnConnected;
        /// <summary>After an app has gone and the others were told.</summary>
        public Action<AppServer> OnDisconnected;

        readonly object sync;
        TcpListener listener;
        int pipeCounter;

        public RouterServer(object sync)
        {
            this.sync = sync;
        }

        /// <summary>Starts listening; false when the port is taken (another service runs).</summary>
        public bool Start()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, Router.Port);
                listener.Start();
            }
            catch (SocketException e)
            {
                SLog.Error("RouterServer: {0}", e.Message);
                return false;
            }
            new Thread(acceptLoop) { IsBackground = true, Name = "DorviLin.RouterServer" }.Start();
            return true;
        }

        public void Stop()
        {
            if (listener != null)
                listener.Stop();
            listener = null;
            foreach (var peer in peers)
                if (peer is SocketPeer)
                    peer.abort();
        }

        void acceptLoop()
        {
            var l = listener;
            for (;;)
            {
                TcpClient tcp;
                try
                {
                    tcp = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                tcp.NoDelay = true;
                Peer peer = null;
                lock (sync)
                {
                    if (enable_connect)
                    {
                        int id = Array.FindIndex(peers, 1, p => p == null);
                        if (id > 0)
                            peer = new SocketPeer(this, ++pipeCounter, (byte)id, tcp);
                    }
                }
                if (peer == null)
                    tcp.Close();
                else
                    peer.start();
            }
        }

        static Router.Msg connectMsg(byte router_id, AppConfig config, bool connect, bool master)
        {
            var msgConnect = new MsgConnect { router_id = router_id, config = config, connect = connect, master = master };
            return new Router.Msg { type = Router.ConnectType, peer_id = router_id, src_peer_id = router_id, dest_peer_id = Router.Broadcast, buf = MsgConnect.SerializeToBytes(msgConnect) };
        }

        void handshake(Peer peer, MsgConnect msgConnect)
        {
            if (peer.app != null || !msgConnect.connect)
                return;
            var app = NewApp(peer, msgConnect);
            if (app == null)
            {
                peer.abort();
                return;
            }
            peer._write(connectMsg(peer.ID, app.config, true, true));
            foreach (var other in peers)
            {
                if (other == null || other == peer || other.app == null)
                    continue;
                peer._write(connectMsg(other.ID, other.app.config, true, false));
                other._write(connectMsg(peer.ID, app.config, true, false));
            }
            if (OnConnected != null)
                OnConnected(app, msgConnect);
        }

        void route(Peer from, Router.Msg msg)
        {
            lock (sync)
            {
                try
                {
                    msg.src_peer_id = from.ID;
                    if ((msg.type & 63) == Router.ConnectType)
                    {
                        handshake(from, MsgConnect.Deserialize(msg.buf));
                        return;
                    }
                    if (from.app == null)
                        return;
                    // The service keeps a mirror of each app: it gets the app's broadcasts, the
                    // messages the app addresses to the service under its own id, and those flagged for it.
                    bool toService = msg.dest_peer_id == 0 && msg.peer_id == from.ID;
                    if (!toService)
                        send(msg);
                    if (toService || msg.dest_peer_id == Router.Broadcast || (msg.type & Router.ServerMirrorFlag) != 0)
                        from.app.OnInputMsg(from.app, msg);
                }
                catch (Exception e)
                {
                    SLog.Write("{0}", e.ToString());
                }
            }
        }

        /// <summary>Delivers to dest_peer_id, or to every peer but the sender for a broadcast.</summary>
        public void send(Router.Msg msg)
        {
            if (msg.dest_peer_id != Router.Broadcast)
            {
                var peer = peers[msg.dest_peer_id];
                if (peer != null)
                    peer._write(msg);
                return;
            }
            foreach (var peer in peers)
                if (peer != null && peer.ID != msg.src_peer_id && peer.app != null)
                    peer._write(msg);
        }

        void drop(Peer peer)
        {
            lock (sync)
            {
                peer.abort();
                peers[peer.ID] = null;
                var app = peer.app;
                if (app == null)
                    return;
                send(connectMsg(peer.ID, app.config, false, false));
                if (OnDisconnected != null)
                    OnDisconnected(app);
            }
        }
    }
}
