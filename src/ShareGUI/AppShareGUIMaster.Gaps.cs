using System;
using amazon.lib;
using DorviLin;
using ralveto;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        /// <summary>Progress of a clash export in percent: the file transfer is its last tenth.</summary>
        static class State
        {
            public const int FileTransferring = 100;
        }

        /// <summary>What a retry prompt's OK answers (retry: MsgArg asBool true); Exit clears it.</summary>
        byte[] RetryAnswer = MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = true } });

        void DBG(string message)
        {
            SLog.Write(message);
        }

        /// <summary>The viewer that has the project open when viewerMirror is asked for, else none.</summary>
        void findViewerMirror(ProjectReference projectReference, bool viewerMirror, Action<AppViewerMirrorClient> answer)
        {
            if (!viewerMirror)
            {
                answer(null);
                return;
            }
            requestFindViewer(projectReference, answer);
        }

        /// <summary>Asks the service's app whether the project database is locked already for this app (its answer: a bool).</summary>
        void rpcRequestCheckDBState(Action<RPC.Result, byte[]> answer)
        {
            appShare.rpc.request("rpcRequestCheckDBState", null, answer);
        }

        /// <summary>Asks the service to start an editor; its answer is the editor's peer id (MsgArgInt, negative for none).</summary>
        void rpcRequestLaunchEditor(Action<RPC.Result, byte[]> answer)
        {
            rpc.request(appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = "-from_viewer" }), answer);
        }
    }

    public static class RpcAnswers
    {
        /// <summary>
        /// Reads a launch answer (MsgArgInt: the peer id, negative for none) as a result, the peer
        /// id and no user data.
        /// </summary>
        public static void result(this RPC rpc, RPC.Result res, byte[] data, Action<ResultInfo, int, string> answer)
        {
            if (res != RPC.Result.Ok || data == null)
            {
                answer(new ResultInfo(res), -1, null);
                return;
            }
            int peer = MsgArgInt.Deserialize(data).val;
            answer(peer < 0 ? new ResultInfo(Result.NotFound, "not launched") : ResultInfo.Ok, peer, null);
        }
    }
}

namespace amazon.lib.Text
{
    public static class Uncompress
    {
        /// <summary>A bool answer: its first byte, non-zero for true; false when empty.</summary>
        public static bool ByteArrayToBool(byte[] data)
        {
            return data != null && data.Length > 0 && data[0] != 0;
        }
    }
}
