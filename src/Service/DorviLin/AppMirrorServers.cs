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

        /// <summary>
        /// The ShareGUI makes the plug-in's sheet previews, started as this CAD app's preview
        /// generator (rpcPreviewInit, which ends it with the CAD): its peer id, or -1.
        /// </summary>
        public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI(appGUI =>
            {
                if (appGUI == null)
                {
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                    return;
                }
                appGUI.rpc.request("rpcPreviewInit", MsgArgInt.SerializeToBytes(new MsgArgInt { val = PeerID }), (res, answerData) =>
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = res == RPC.Result.Ok ? appGUI.PeerID : -1 })));
            });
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
}
