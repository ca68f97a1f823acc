using System;

namespace DorviLin
{
    /// <summary>
    /// An app as the service sees it: the service's own app (peer 0) or its mirror of a connected
    /// app. Whatever it posts goes out from the service.
    /// </summary>
    public class AppServer : AppCommon
    {
        public readonly RouterServer.Peer peer;

        public override int PeerID { get { return peer.ID; } }
        public override bool IsConnected { get { return peer.connected; } }
        public override AppCommon AppMaster { get { var master = peer.router.peers[0]; return master == null ? null : master.app; } }

        public override void Post(Router.Msg msg)
        {
            msg.peer_id = peer.ID;
            msg.src_peer_id = 0;
            peer.router.send(msg);
        }

        /// <summary>An app left: calls still waiting on it end as Disconnected, and the tasks it started are cancelled.</summary>
        public virtual void OnDisconnected(AppServer app)
        {
            rpc.OnDisconnected(app);
        }

        public AppServer(RouterServer.Peer peer, AppConfig config) : base(config)
        {
            this.peer = peer;
            peer.app = this;
        }
    }
}
