using System;

namespace DorviLin
{
    /// <summary>
    /// The service's mirror of a CAD plug-in or importer. The plug-in's export, link, clash and
    /// preview requests go to the ShareGUI, started when needed, which learns from asInt which app asks.
    /// </summary>
    public class AppCadMirrorServer : AppMirrorServer
    {
        void toShareGui(string method, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI(appGUI =>
            {
                if (appGUI == null)
                {
                    answer(null);
                    return;
                }
                var arg = MsgArg.Deserialize(data);
                arg.asInt = new MsgArgInt { val = PeerID };
                appGUI.rpc.request(method, arg.SerializeToBytes(), (res, answerData) => answer(answerData));
            });
        }

        public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            toShareGui("rpcRequestExport", data, answer);
        }

        public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            toShareGui("rpcRequestProjectLink", data, answer);
        }

        public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            toShareGui("rpcRequestExportClashes", data, answer);
        }

        public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            toShareGui("rpcRequestLinkViewer", data, answer);
        }

        /// <summary>The ShareGUI makes the plug-in's sheet previews: its peer id, or -1.</summary>
        public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI(appGUI =>
                answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appGUI == null ? -1 : appGUI.PeerID })));
        }

        /// <summary>The document open in the CAD program, as it last announced it.</summary>
        public string documentActive;

        public override void OnInputMsg(AppCommon from, Router.Msg msg)
        {
            base.OnInputMsg(from, msg);
            var active = AppCadMirrorClient.DocumentActive(documentActive, msg);
            if (active != documentActive)
                modelActive = active == null ? null : vim.SMarkerApi.Deserialize(msg.buf).model_name;
            documentActive = active;
        }

        /// <summary>The model name announced with documentActive.</summary>
        public string modelActive;

        /// <summary>An app that joins later (a ShareGUI started for this CAD's request) hears of its open document.</summary>
        public override void OnReplicated(AppServer to)
        {
            base.OnReplicated(to);
            if (!string.IsNullOrEmpty(documentActive))
                Post(vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.CD_ACTIVE_FILE, file_name = documentActive, model_name = modelActive }), 0, to);
        }

        public AppCadMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }

    /// <summary>The service's mirror of the ShareGUI, which also runs the import scheduler.</summary>
    public class AppShareGUIMirrorServer : AppMirrorServer
    {
        public AppShareGUIMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
    /// <summary>
    /// The service's mirror of the export-automation app (WelraRio, a CAD-type app): the service
    /// also starts the CAD program that exports for it and closes it again.
    /// </summary>
    public class AppWelraRioMirrorServer : AppCadMirrorServer
    {
        /// <summary>
        /// asStrings: the program, its argument and the variable that carries the argument to it;
        /// asBool: keep the process so that rpcActionCloseCad can close it. Answers the CAD app's
        /// peer id once it has joined, or -1.
        /// </summary>
        public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var arg = MsgArg.Deserialize(data);
            var list = arg.asStrings.list;
            ServiceServer.Singleton.appShare.LaunchCad(list[0], list.Count > 1 ? list[1] : null, list.Count > 2 ? list[2] : null, arg.asBool != null && arg.asBool.val,
                appCad => answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appCad == null ? -1 : appCad.PeerID })));
        }

        /// <summary>asInt: the peer id of a CAD app this service started.</summary>
        public void rpcActionCloseCad(AppCommon from, byte[] data)
        {
            var peer = ServiceServer.Singleton.router.peers[MsgArg.Deserialize(data).asInt.val];
            if (peer != null && peer.app != null)
                ServiceServer.Singleton.appShare.CloseAppProcess(peer.app);
        }

        public AppWelraRioMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
