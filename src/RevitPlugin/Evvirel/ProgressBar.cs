/*
 * Relays export progress to a ralveto.ProgressAsyncInterface, limits how often updates are pushed,
 * and reports cancel requests. The constructor registers a cancel listener and starts the text
 * timer. While working, callers use Begin, PerformStep, SetInfo or Step and stop when a step
 * returns true. End sends the serialized result, clears the owner's reference, removes the
 * listener and calls ExitApp.
 */
using amazon.lib;
using System;
using System.Diagnostics;
using System.Threading;
using vim;
using vimexp;

namespace Evvirel
{
    public class ProgressBar
    {
        private IProgressBarHolder progressOwner;
        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
        {
            this.progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            listener = new Action(cancelListener);
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }
        /// <summary>
        /// Runs when the interface signals a cancel request and copies the current request state
        /// into isCanceled.
        /// </summary>
        private void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                DorviLin.SLog.Write("Cancelling...");
            }
        }

        public int m_elements_count = 0;
        public int m_current_element = 0;

        bool _isCanceled = false;
        public bool isCanceled
        {
            set
            {
                if (_isCanceled != value)
                {
                    _isCanceled = value;
                }
            }
            get
            {
                return _isCanceled;
            }
        }

        protected Action<byte[]> answer;
        protected ralveto.ProgressAsyncInterface progressa;
        protected Action listener;

        public int Value
        {
            get { return m_current_element; }
            set
            { m_current_element = value; }
        }
        public int Maximum
        {
            get { return m_elements_count; }
            set
            { m_elements_count = value; }
        }
        /// <summary>
        /// Advances one element and reports current / Maximum, so step 10 of 50 gives 0.2. With a
        /// Maximum of zero or less, progress stays at 0. Returns true when a cancel has been
        /// requested.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            m_current_element++;

            if (m_elements_count > 0)
            {
                return Step((float)m_current_element / m_elements_count, info);
            }
            else
            {
                return Step(0.0f, info);
            }
        }

        readonly Stopwatch textSW = new Stopwatch();


        long intervalMs = 200;
        /// <summary>
        /// Starting at -1 makes the first Step always push its value, because any progress from 0
        /// to 1 differs from -1 by at least 0.01.
        /// </summary>
        float prev_progress = -1.0f;

        public virtual float Current
        {
            get
            {
                return progressa.Get();
            }
        }
        public virtual void Begin(string initInfo)
        {
            progressa.set(0.0f, initInfo);
        }
        /// <summary>
        /// Negative progress keeps the interface's current value. The interface is updated only
        /// when progress moved by at least 0.01 or 200 ms passed since the timer last restarted.
        /// Smaller changes in between are dropped along with their text. The cancel state is read
        /// on every call, whether or not an update was pushed.
        /// </summary>
        public virtual bool Step(float progress, string progressInfo)
        {
            if (progress < 0.0f)
            {
                progress = Current;
            }

            bool updateIt = Math.Abs((prev_progress - progress)) >= 0.01;
            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                updateIt = true;
            }
            if (updateIt)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }

        public virtual void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());

            // A failed, uncancelled export with a CAD name queues a background report of the full
            // log, and a failure to send it is ignored.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                // Send bug report (asyncronously)
                System.Threading.ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        var log = Log.FullLog(0);
                        var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log, "", "", deviceId, false);
                    }
                    catch { /* do nothing. sending bug report was failed */ }
                }
                );
            }

            // The answer code is Ok on success, Cancel when a cancel was requested, and otherwise
            // the result's own code.
            answer(vim.ExportArgs.SerializeToBytes(
                new vim.ExportArgs()
                {
                    res = res.IsOk ? (int)ExportResult.Ok : (progressa.isCancelRequest() ? (int)ExportResult.Cancel : (int)res.res),
                    error_message = res.info,
                    user_message = res.user_info
                }
                ));

            // after this action progressOwner.exportProgress can be null 
            progressOwner.exportProgress = null;

            // Remove listener. 
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }

            // ExitApp runs last, after the answer is sent and the owner no longer holds this bar.
            progressOwner.ExitApp(res.IsOk);
        }

        public virtual string GetInfo()
        {
            string info;
            progressa.Get(out info);
            return info;
        }

        /// <summary>
        /// Reports the same fraction as PerformStep without advancing the count, and drops the
        /// cancel result.
        /// </summary>
        public void SetInfo(string info)
        {
            if (m_elements_count > 0)
            {
                Step((float)m_current_element / m_elements_count, info);
            }
            else
            {
                Step(0.0f, info);
            }
        }

    }
}
