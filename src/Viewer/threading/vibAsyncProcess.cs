/*
 * IAsyncProcess whose completion is set from outside. It starts as NOT_COMPLETED, reads progress
 * and information text from a ProgressAsync, and reports completed only after Finish stores a
 * result. Activate and Dispose do nothing, and ResultObject is always null.
 */
using amazon.lib;
using System;
using ralveto;

namespace threading
{
    public sealed class vibAsyncProcess : IAsyncProcess
    {
        public vibAsyncProcess()
        {
            Result = new ResultInfo(amazon.lib.Result.NOT_COMPLETED);
            IsCompleted = false;
            Process = new ralveto.ProgressAsync(null, true);
        }

        public void Activate()
        {

        }

        public float Progress
        {
            get { return Process.Get(); }
        }


        public string Information
        {
            get
            {
                string info;
                Process.Get(out info);
                return info;
            }
        }

        public ProgressAsyncInterface Process { get; private set; }

        public ResultInfo Result { get; private set; }

        public object ResultObject
        {
            get
            {
                return null;
            }
        }


        public bool IsCompleted { get; private set; }

        /// <summary>
        /// Finish is the only way to complete this process. Until it is called,
        /// AsyncProcessesController.Update keeps it at the head of its queue.
        /// </summary>
        public void Finish(ResultInfo result)
        {
            Result = result;
            IsCompleted = true;
        }

        public void Dispose()
        {
        }
    }
}
