/*
 * Runs queued IAsyncProcess instances one at a time in FIFO order; the queue head is the current
 * process. Assigning CurrentProcess enqueues a process and activates it at once if the queue was
 * empty. Update must be called repeatedly. When the head reports completion, Update logs the
 * result, disposes the process, dequeues it, activates the next one and raises
 * OnCurrentProcessWasChanged. Reset logs and drops every queued process; it does not call Dispose
 * or raise the event.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace threading
{
    public sealed class AsyncProcessesController
    {
		/// <summary>
		/// Static buffer shared by every controller instance. Only Reset writes to it.
		/// </summary>
		private static StringBuilder stringBuffer = new StringBuilder();

        public AsyncProcessesController(bool doesLogProccesses = true)
        {
            this.doesLogProccesses = doesLogProccesses;
        }

        #region internal fields
        Queue<IAsyncProcess> processes = new Queue<IAsyncProcess>();
        readonly bool doesLogProccesses;
        #endregion

        #region events
        public event Action OnCurrentProcessWasChanged;
        #endregion

        #region public properties
        public IAsyncProcess CurrentProcess
        {
            get
            {
                if (processes.Count <= 0)
                    return null;
                return processes.Peek();
            }
            set
            {
                // A null value is ignored, and an instance already in the queue is not added
                // again.
                if (value == null)
                    return;

                if (!processes.Contains(value))
                {
                    processes.Enqueue(value);
                    // A count of 1 means the new process is the only one, so it starts now and the
                    // change event fires. Otherwise it waits, and the enqueue is logged whatever
                    // doesLogProccesses says.
                    if (processes.Count == 1)
                        ActivateNext(true);
                    else
                        Debug.LogFormat("+++++++++++++++ process was enqueue, number in queue: {0}:\n{1}", processes.Count, value);
                }
            }
        }
        #endregion

        #region internal mehtods
        /// <summary>
        /// Activates the head. Update passes false and raises the event itself, so the event fires
        /// once per change even when the queue empties: after the last process finishes, this
        /// returns early, the event still fires, and CurrentProcess is null.
        /// </summary>
        void ActivateNext(bool fireEvent = false)
        {
            if (processes.Count == 0)
                return;

            var proc = CurrentProcess;
            proc.Activate();

            if (doesLogProccesses)
                Debug.LogFormat("+++++++++++++++ process was activated\n{0}", proc);
            if (fireEvent && OnCurrentProcessWasChanged != null)
                OnCurrentProcessWasChanged();

        }
        #endregion

        #region public
        public void Reset()
        {
            if (processes.Count == 0)
                return;

            stringBuffer.Clear();
            stringBuffer.Append("____________ terminated processed:");
            foreach(var p in processes)
                stringBuffer.AppendFormat(" - {0}",p);

            Debug.LogWarningFormat(stringBuffer.ToString());
            processes.Clear();
        }
        #endregion
        public void Update()
        {
            if (processes.Count == 0)
                return;

            var process = CurrentProcess;
            // An unfinished head blocks everything queued behind it.
            var completed = process.IsCompleted;
            if (!completed)
                return;

            var str = string.Format("____________________ process was finished\n{0} => result: '{1}', info: '{2}', object: '{3}'", process, process.Result, process.Information, process.ResultObject);
            // Successful results are logged only when logging is enabled. Failures are always
            // logged as errors.
            if (process.Result.IsOk)
            {
                if (doesLogProccesses)
                    Debug.Log(str);
            }
            else
                Debug.LogError(str);
            // Dispose runs while the process is still the head, before it is dequeued and its
            // successor is activated.
            process.Dispose();
            processes.Dequeue();
            ActivateNext(false);

            if (OnCurrentProcessWasChanged != null)
                OnCurrentProcessWasChanged();
        }
    }
}
