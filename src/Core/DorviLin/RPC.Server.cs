using System;
using ralveto;

namespace DorviLin
{
    public partial class RPC
    {
        /// <summary>What a task that the service runs itself answers (requestServer).</summary>
        public class ServerAnswer
        {
            public MsgArg args;
        }

        /// <summary>A progress report of such a task.</summary>
        public class ServerProgress
        {
            public float progress;
            public string message;
        }

        /// <summary>Gives up a lock taken with requestLock (its task ends, the next in line gets it).</summary>
        public void unLock(ProgressAsyncInterface lockProgress)
        {
            lockProgress.CancelRequest();
        }

        /// <summary>
        /// Runs the task method of this RPC's app (the service's app for appShare.rpc) with args,
        /// when the service is there within timeoutSec: its reports go to onProgress, cancelling
        /// progress cancels it, and answer gets the task's progress, its MsgArg and the result.
        /// </summary>
        public void requestServer(string method, MsgArg args, Action<ProgressAsyncInterface, ServerAnswer, Result> answer, ProgressAsyncInterface progress, Action<ServerProgress> onProgress, int timeoutSec)
        {
            var taskProgress = new ProgressAsync(p =>
            {
                string message;
                float value = p.Get(out message);
                if (onProgress != null)
                    onProgress(new ServerProgress { progress = value, message = message });
            }, isMainThreadUpdate: false);
            if (progress != null)
                progress.AddCancelRequestListener(taskProgress.CancelRequest);
            if (!ServiceClient.Singleton.WaitConnect(timeoutSec))
            {
                answer(taskProgress, null, Result.Disconnected);
                return;
            }
            task(method, MsgArg.SerializeToBytes(args), (res, data) =>
                answer(taskProgress, data == null ? null : new ServerAnswer { args = MsgArg.Deserialize(data) }, res), taskProgress);
        }
    }
}
