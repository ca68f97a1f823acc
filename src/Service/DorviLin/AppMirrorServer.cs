/*
 * Handles requests that a connected app sends to the service. Each request asks the service's
 * appShare to launch a program (the editor, the service GUI or a CAD app) or to close one. The
 * reply goes through the answer callback only when the launch callback fires, not when the request
 * method returns. A reply is either a MsgArgInt peer id, which is -1 when the launch gave null, or
 * a result code and info text built by resInfoToMsgArg. The OnStart, OnEnd and OnReplicated hooks
 * do nothing here, so subclasses can override them.
 */
using System;
using LitJson;

using amazon.lib;


namespace DorviLin
{
    /// <summary>
    /// The service's mirror of a connected app. Whatever app asks, the service starts the programs
    /// it names for it: the editor, a ShareGUI for an edit task, a CAD program (and closes it again).
    /// </summary>
    public class AppMirrorServer : AppServer
    {
        public virtual void OnStart()
        {
        }

        public virtual void OnEnd()
        {
        }

        public virtual void OnReplicated(AppServer to)
        {
        }

        /// <summary>The app whose edit task this app was started for (rpcTaskEdit): it holds the project's DB lock while it waits.</summary>
        public AppCommon startedFor;

        /// <summary>
        /// Reads the project id from asString and replies with the editor's peer id, or -1 if
        /// LaunchEditor's callback received null.
        /// </summary>
        public void rpcRequestLaunchEditor(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var projectId = MsgArg.Deserialize(data).asString;

            ServiceServer.Singleton.appShare.LaunchEditor(projectId, (AppServer appEditor) =>
            {
                if (appEditor == null)
                {
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                    return;
                }
                answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appEditor.PeerID }));
            });


        }

        /// <summary>
        /// Packs a ResultInfo into one MsgArg: asInt holds the Result value cast to int, and
        /// asString holds the info text, which may be null. The third ResultInfo argument is not
        /// carried.
        /// </summary>
        protected byte[] resInfoToMsgArg(ResultInfo resInfo)
        {
            return MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)resInfo.res }, asString = resInfo.info });
        }

        /// <summary>
        /// Asks LaunchServiceGUI for the GUI app and passes this request on to it as an rpcTaskEdit
        /// task. If the RPC result is Ok, the GUI's reply goes back byte for byte. Any other result
        /// becomes an "rpc error" ResultInfo.
        /// </summary>
        public void rpcTaskEdit(AppCommon from, byte[] data, System.Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            ServiceServer.Singleton.appShare.LaunchServiceGUI((AppServer appGUI) =>
            {
                if (appGUI == null)
                {
                    answer(resInfoToMsgArg(new ResultInfo(Result.Error, "BribeRo not launch", null)));
                    return;
                }

                // The request data is decoded only once a GUI exists. asBool must be present here,
                // because its val is read without a null check.
                var arg = MsgArg.Deserialize(data);
                var note = arg.asBool.val;
                if (appGUI is AppMirrorServer)
                    ((AppMirrorServer)appGUI).startedFor = from;
                var bins = arg.asBinary;

                // The forwarded MsgArg puts the caller's peer id in asInt and passes the strings
                // and binary through as received. progress is handed on, so the caller sees the
                // task's progress reports.
                appGUI.rpc.task("rpcTaskEdit", MsgArg.SerializeToBytes(new MsgArg
                {
                    asInt= new MsgArgInt { val = from.PeerID },
                    asBool = new MsgArgBool { val = note },
                    asStrings = arg.asStrings,
                    asBinary = bins
                }), (RPC.Result res, byte[] _data) =>
                {
                    if (res == RPC.Result.Ok)
                        answer(_data);
                    else
                        answer(resInfoToMsgArg(new ResultInfo(Result.Error, "rpc error", null)));
                }, progress);

            });
        }

        public void rpcRequestLaunchCad(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var arg = MsgArg.Deserialize(data);

            // asStrings must hold at least two entries: [0] is the CAD id and [1] is the import
            // file path. A third entry, if present, is the project path. Without asBool, focus
            // defaults to false.
            var cad_id = arg.asStrings.list[0];
            var importFilePath = arg.asStrings.list[1];
            bool cadFocus = false;
            if (arg.asBool != null)
                cadFocus = arg.asBool.val;
            string projectPath = null;
            if (arg.asStrings.list.Count > 2)
                projectPath = arg.asStrings.list[2];

            ServiceServer.Singleton.appShare.LaunchCad(cad_id, importFilePath, projectPath, cadFocus, (AppServer appCad) =>
            {
                if (appCad == null)
                {
                    answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
                    return;
                }

                answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = appCad.PeerID }));
            });
        }

        /// <summary>asInt: the peer id of a CAD app this service started with its process kept (rpcRequestLaunchCad's asBool).</summary>
        public void rpcActionCloseCad(AppCommon from, byte[] data)
        {
            // Looks up the router peer by the id in asInt. The app process is closed only when
            // both the peer and its app exist, and this action sends no reply.
            var peer = ServiceServer.Singleton.router.peers[MsgArg.Deserialize(data).asInt.val];
            if (peer != null && peer.app != null)
                ServiceServer.Singleton.appShare.CloseAppProcess(peer.app);
        }

        public AppMirrorServer(RouterServer.Peer peer, AppConfig config) : base(peer, config)
        {
        }
    }
}
