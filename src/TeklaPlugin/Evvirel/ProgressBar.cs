/*
 * Tracks the progress of an export and reports it through a ProgressAsyncInterface, throttling
 * updates and polling for cancellation on each step. The constructor registers a cancel listener,
 * and PerformStep, SetInfo and Step push progress. End reports the result to the requester,
 * unregisters the listener and asks the owner to exit.
 */
namespace Evvirel
{
    using amazon.lib;
    using DorviLin;
    using System;
    using ralveto;
    using vim;

    /// <summary>
    /// Progress bar that reports export progress through an async progress interface
    /// and answers the requester when the export ends.
    /// </summary>
    public class ProgressBar
    {
        public Int32 m_elements_count;
        public Int32 m_current_element;

        protected Action<byte[]> answer;
        protected ProgressAsyncInterface progressa;
        protected Action listener;
        private IProgressBarHolder progressOwner;

        private bool _isCanceled;

        /// <summary>
        /// Set both by the cancel listener and by the poll in each Step.
        /// </summary>
        public bool isCanceled
        {
            get
            {
                return this._isCanceled;
            }
            set
            {
                if (this._isCanceled != value)
                {
                    this._isCanceled = value;
                }
            }
        }

        /// <summary>
        /// Registered with progressa in the constructor; it copies the cancel request into
        /// isCanceled and logs it.
        /// </summary>
        private void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                SLog.Write("Cancelling...");
            }
        }

        public Int32 Value
        {
            get
            {
                return m_current_element;
            }
            set
            {
                m_current_element = value;
            }
        }

        public Int32 Maximum
        {
            get
            {
                return m_elements_count;
            }
            set
            {
                m_elements_count = value;
            }
        }

        /// <summary>
        /// Performs the step. if a nonzero value is returned
        /// it means an user has canceled an operation,
        /// and all children must terminate.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            // Counts one element, then reports the ratio: element 3 of Maximum 10 sends 0.3, and
            // with Maximum 0 it sends 0. The return value is the cancel flag from Step.
            ++m_current_element;
            if (m_elements_count > 0)
            {
                return Step((float)(m_current_element) / m_elements_count, info);
            }
            return Step(0, info);
        }

        System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Updates are forced at least every 200 ms, measured by textSW; prev_progress starts at -1
        /// so the first step with progress 0 or more is always sent.
        /// </summary>
        long intervalMs = 200;
        float prev_progress = -1;
        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            this.progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;

            listener = cancelListener;
            // The listener is removed only in End.
            progressa.AddCancelRequestListener(listener);

            textSW.Restart();
        }

        public virtual float Current
        {
            get { return progressa.Get(); }
        }

        public virtual void Begin(string initInfo)
        {
            progressa.set(0.0f, initInfo);
        }

        public virtual bool Step(float progress, string progressInfo)
        {
            if (progress < 0)
            {
                // A negative progress keeps the interface's current value, so callers can change
                // only the text.
                progress = Current;
            }
            // Example: a previous value of 0.300 and a new value of 0.305 differ by less than
            // 0.01, so nothing is sent unless 200 ms have passed since the last timer reset.
            bool changed = Math.Abs(prev_progress - progress) >= 0.01;
            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                changed = true;
            }
            if (changed)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            // Cancellation is polled on every call, even when no update is sent.
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }

        public virtual void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());
          
            // A bug report is queued on a pool thread only when a CAD name is given, the result
            // failed and no cancel was requested; any error while sending is swallowed.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                System.Threading.ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        string log = amazon.lib.Log.FullLog(0);
                        string userEmail = ralveto.Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log, "", "", userEmail, false);
                    }
                    catch { }
                }
                );
            }

            int errId;
            // OK maps to 0, a cancel request to 4, and any other outcome to the numeric res code.
            if (res.IsOk)
            {
                errId = 0;
            }
            else if (progressa.isCancelRequest())
            {
                errId = 4;
            }
            else
            {
                errId = (int)res.res;
            }

            answer(ExportArgs.SerializeToBytes(new ExportArgs {
                res = errId,
                error_message = res.info,
                user_message = res.user_info
            }));
            // After answering, the owner's exportProgress is cleared and the listener removed
            // before ExitApp runs with the OK flag.
            progressOwner.exportProgress = null;

            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }
            progressOwner.ExitApp(res.IsOk);
        }

        public virtual string GetInfo()
        {
            string info;
            progressa.Get(out info);
            return info;
        }

        /// <summary>
        /// Same ratio as PerformStep, but the counter is not advanced.
        /// </summary>
        public void SetInfo(string info)
        {
            if (m_elements_count > 0)
            {
                Step((float)(m_current_element) / m_elements_count, info);
            }
            else
            {
                Step(0, info);
            }
        }
    }
}
