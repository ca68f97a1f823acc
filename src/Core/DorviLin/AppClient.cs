using System;
using amazon.lib;
using LitJson;
using vim;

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
            {
                appShare = (AppShareMirrorClient)app;
                webShareOnlineDelegates();
            }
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

        /// <summary>
        /// Hands this process's sign-in, two-factor step, sign-out and ticket check (RevisionControl's,
        /// once the process mirrors the service's online state) to the service, which does them for
        /// every app and tells them all.
        /// </summary>
        void webShareOnlineDelegates()
        {
            RevisionControl.sharedOnlineLoginDelegate = (userName, password, region, rememberMy, answer) =>
                webShareOnlineRequest("rpcRequestOnlineLogin", new MsgOnline { email = userName, pwd = new string(password), region = regionToJson(region), remember_me = rememberMy },
                    (res, msg) => answer(regionFromJson(msg.region) ?? region, res));
            RevisionControl.sharedOnlineLogin2faDelegate = (userName, password, region, rememberMy, answer) =>
                webShareOnlineRequest("rpcRequestOnlineLogin2fa", new MsgOnline { email = userName, pwd = new string(password), region = regionToJson(region), remember_me = rememberMy },
                    (res, msg) => answer(regionFromJson(msg.region) ?? region, msg.key, msg.method, res));
            RevisionControl.sharedOnline2faDelegate = (userName, region, rememberMy, key, code, method, answer) =>
                webShareOnlineRequest("rpcRequestOnline2fa", new MsgOnline { email = userName, region = regionToJson(region), remember_me = rememberMy, key = key, code = code, method = method },
                    (res, msg) => answer(res));
            RevisionControl.sharedOnlineLogoutDelegate = answer => webShareOnlineRequest("rpcRequestOnlineLogout", new MsgOnline(), (res, msg) => answer(res));
            Web.sharedOnlineForceCheckTicketDelegate = () =>
            {
                var share = appShare;
                if (share != null)
                    share.rpc.action("rpcActionOnlineForceCheckTicket", null, share);
            };
        }

        static string regionToJson(ServerNode region)
        {
            return region == null ? null : JsonMapper.ToJson(region);
        }

        static ServerNode regionFromJson(string region)
        {
            return string.IsNullOrEmpty(region) ? null : JsonMapper.ToObject<ServerNode>(region);
        }

        /// <summary>
        /// Asks the service's app for a sign-in step; on the main thread, takes the online state it
        /// answers into this process, then answers its result and message.
        /// </summary>
        void webShareOnlineRequest(string method, MsgOnline request, Action<ResultInfo, MsgOnline> answer)
        {
            var share = appShare;
            if (share == null)
            {
                MainThreadActions.Add(() => answer(new ResultInfo(RPC.Result.Disconnected), new MsgOnline()));
                return;
            }
            share.rpc.request(method, MsgOnline.SerializeToBytes(request), (res, data) =>
            {
                bool answered = res == RPC.Result.Ok && data != null;
                var msg = answered ? MsgOnline.Deserialize(data) : new MsgOnline();
                MainThreadActions.Add(() =>
                {
                    if (answered)
                        webShareOnlineApply(msg);
                    answer(answered ? new ResultInfo((Result)msg.res, msg.res_info) : new ResultInfo(res), msg);
                });
            });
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
