/*
 * Wraps an IAsyncProcess and forwards every member to it unchanged. The only addition is a
 * finalizer callback that runs on Dispose, and only if the inner process has completed. The inner
 * process is then disposed.
 */
using amazon.lib;
using System;

namespace threading
{
    public sealed class AsyncProcessWithFinisher : IAsyncProcess
    {
        readonly IAsyncProcess process;
        readonly Action<IAsyncProcess> finilizer;

        public AsyncProcessWithFinisher(IAsyncProcess process, Action<IAsyncProcess> finalizer)
        {
            this.process = process;
            this.finilizer = finalizer;
        }

        public void Activate()
        {
            process.Activate();
        }

        public float Progress
        {
            get { return process.Progress; }
        }

        public string Information
        {
            get { return process.Information; }
        }


        public ResultInfo Result
        {
            get { return process.Result; }
        }


        public bool IsCompleted
        {
            get { return process.IsCompleted; }
        }
        public object ResultObject
        {
            get { return process.ResultObject; }
        }

        public void Dispose()
        {
            // A process disposed before it completes skips the finalizer but is still disposed. A
            // null finalizer is skipped.
            if (process.IsCompleted)
                if (finilizer != null)
                    finilizer(process);
            process.Dispose();
        }

        public override string ToString()
        {
            // Appends the inner process's text in parentheses, so log lines name both the wrapper
            // and the wrapped work.
            var str = base.ToString();
            str = string.Format("{0} ({1})", str, process);
            return str;
        }
    }
}
