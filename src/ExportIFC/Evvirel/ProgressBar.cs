/*
 * Reports the progress of an export to an asynchronous progress interface, limits how often it is
 * updated, and tracks whether cancellation was requested. The constructor registers a cancel
 * listener and starts the refresh timer. Begin sets the progress to zero. Step, SetInfo and
 * PerformStep then push progress fractions, with the last two deriving them from the element
 * counters. End sends the serialized result through the answer callback, unregisters the listener
 * and asks the holder to exit.
 */
using System;

namespace Evvirel
{
    public class ProgressBar
    {
        public int m_elements_count;
        public int m_current_element;

        private readonly System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Even when the fraction barely moves, the text is resent once this many milliseconds have
        /// passed.
        /// </summary>
        private long intervalMs = 200; // refresh text every 200mS
        protected Action<Byte[]> answer;
        protected ralveto.ProgressAsyncInterface progressa;
        protected Action listener;
        private IProgressBarHolder progressOwner;
        private bool _isCanceled = false;
        public bool isCanceled { 
            get { return _isCanceled; }
            set
            {
                if (_isCanceled != value)
                {
                    _isCanceled = value;
                }
            }
        }
        void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                DorviLin.SLog.Write("Cancelling...");
            }
        }
        /// <summary>
        /// Starting below zero means the first Step with any progress of 0 or more differs by at
        /// least 0.01, so the first call is sent.
        /// </summary>
        private float prev_progress = -1.0f;
        public ProgressBar(IProgressBarHolder owner, Action<Byte[]> answer, ralveto.ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            // The delegate instance is kept so that End can remove the same listener it
            // registered.
            listener = new Action(cancelListener);
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }
        public virtual float Current { get { return progressa.Get(); } }
        public virtual void Begin(string initInfo)
        {
            progressa.set(0.0f, initInfo);
        }
        public virtual bool Step(float progress, string progressInfo)
        {
            // A negative progress keeps the current value, so only the text is updated.
            if (progress < 0f)
                progress = Current;

            // For example, moving from 0.50 to 0.505 differs by 0.005, so nothing is sent unless
            // the timer below has passed 200 ms.
            bool tryUpdate = Math.Abs(prev_progress - progress) >= 0.01;

            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                tryUpdate = true;
            }
            if (tryUpdate)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            // The result is true once a cancel is requested, so callers can stop their loop.
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }
        /// <summary>
        /// Need to call before exit in any thread
        /// </summary>
        /// <param name="res">Export result</param>
        public virtual void End(amazon.lib.ResultInfo res,string cadNameForBugReport=null)
        {
            amazon.lib.Log.Write("OnExportEnd res:[{0}] canceled:[{1}] msg:'{2}'", res.res, progressa.isCancelRequest(), res.info);
            // A bug report is sent only for failures that were not caused by cancellation. It runs
            // on the thread pool so End does not wait on it, and any error it throws is ignored.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                System.Threading.ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        var log = amazon.lib.Log.FullLog();
                        var did = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log , "", "", did, false);
                    }
                    catch { }
                });
            }
            // The result code is 0 on success, 4 if a cancel was requested, and otherwise the
            // numeric value of res.res.
            answer(vim.ArgsExportIFC.SerializeToBytes(new vim.ArgsExportIFC() { 
                res = res.IsOk ? 0 : (progressa.isCancelRequest() ? 4 : (int)res.res), 
                error_message = res.info, 
                user_message = res.user_info 
            }));                    
            progressOwner.exportProgress = null;
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener); 
                listener = null;
            }
            // This runs after the answer is sent and the listener is removed.
            progressOwner.ExitApp(res.IsOk);
        }
        public virtual String GetInfo()
        {
            String info;
            progressa.Get(out info);
            return info;
        }
        public void SetInfo(string info)
        {
            if (m_elements_count > 0)
            {
                // For example, 3 of 12 elements gives a progress of 0.25.
                Step((float)m_current_element / (float)m_elements_count, info);
                return;
            }
            Step(0.0f, info);
        }
        public int Value { get { return m_current_element; } set { m_current_element = value; } }
        public int Maximum { get { return m_elements_count; } set { m_elements_count = value; } }

        public virtual bool PerformStep(string info)
        {
            // The counter is incremented before the division, so the first of 10 steps reports
            // 0.1. With no maximum set, the progress reported is 0.
            ++m_current_element;
            if(m_elements_count>0)
                return Step((float)m_current_element / (float)m_elements_count, info);
            return Step(0.0f, info);
        }
    }
}
