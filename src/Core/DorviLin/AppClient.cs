using System;

namespace DorviLin
{
    /// <summary>An app as a client process of the service sees it; it talks through ServiceClient.Singleton.</summary>
    public class AppClient : AppCommon
    {
        public int peer_id;
        public bool isConnected;

        public override int PeerID { get { return peer_id; } }
        public override bool IsConnected { get { return isConnected; } }
        public override AppCommon AppMaster { get { return ServiceClient.Singleton.appMaster; } }

        public override void Post(Router.Msg msg)
        {
            msg.peer_id = (byte)peer_id;
            ServiceClient.Singleton.router.write(msg);
        }

        /// <summary>An app joined; this one itself when its connect was echoed.</summary>
        public virtual void OnConnected(AppClient app)
        {
            if (app == this)
                isConnected = true;
        }

        /// <summary>An app left: calls still waiting on it end as Disconnected.</summary>
        public virtual void OnDisconnected(AppClient app)
        {
            if (app == this)
                isConnected = false;
            rpc.OnDisconnected(app);
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnEnd()
        {
        }

        public AppClient(AppConfig config) : base(config)
        {
        }
    }

    /// <summary>The app of this process. appShare is the service's app while connected.</summary>
    public class AppMasterClient : AppClient
    {
        /// <summary>Registry value that holds a program's path (…\Evvirel4\CADs\ID, Viewer, Editor).</summary>
        protected const string regValueLocation = "Location";

        public AppShareMirrorClient appShare;
        /// <summary>Called for every app that joins, this one included.</summary>
        public Action<AppClient> ActionOnConnected;

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (app is AppShareMirrorClient)
                appShare = (AppShareMirrorClient)app;
            if (ActionOnConnected != null)
                ActionOnConnected(app);
        }

        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            if (app == appShare)
                appShare = null;
        }

        /// <summary>
        /// Asks the service for its online (sign-in) state and takes it into this process; done runs
        /// afterwards, also when the service is not there or does not answer.
        /// </summary>
        public void webShareOnlineRequestState(Action done)
        {
            var share = appShare;
            if (share == null)
            {
                done();
                return;
            }
            share.rpc.request("rpcRequestOnlineState", null, (res, data) =>
            {
                if (res == RPC.Result.Ok && data != null)
                    webShareOnlineApply(MsgOnline.Deserialize(data));
                done();
            });
        }

        /// <summary>Keeps this process's online state in step with the service's broadcasts.</summary>
        protected void webShareOnlineOnConnected(AppClient app)
        {
            if (app is AppShareMirrorClient)
                ((AppShareMirrorClient)app).eventOnOnline += webShareOnlineApply;
        }

        void webShareOnlineApply(MsgOnline msg)
        {
            amazon.lib.Web.ShareOnlineSetMsg(msg);
        }

        public AppMasterClient(AppConfig config) : base(config)
        {
        }
    }

    /// <summary>Another app, as this process sees it.</summary>
    public class AppMirrorClient : AppClient
    {
        public AppMirrorClient(int peer_id, AppConfig config) : base(config)
        {
            this.peer_id = peer_id;
            this.isConnected = true;
        }
    }
}
