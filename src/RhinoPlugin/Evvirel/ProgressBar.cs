/*
 * Reports export progress to a ProgressAsyncInterface and tracks cancel requests from it. The
 * constructor registers a cancel listener, and End removes it. Between those two calls, Step posts
 * a value only when it has moved by at least 0.01 or 200 ms have passed, and returns whether a
 * cancel was requested. End sends the serialized result through answer, clears the owner's
 * exportProgress and asks the owner to exit.
 */
using System;
using ralveto;
using amazon.lib;
using vim;
using DorviLin;
using System.Threading;
using vib.Utils;
using System.Diagnostics;

namespace Evvirel
{
    public class ProgressBar
    {
        public int m_elements_count;
        public int m_current_element;
        protected Action<Byte[]> answer;
        protected ProgressAsyncInterface progressa;
        protected Action listener;
        private IProgressBarHolder progressOwner;
        private readonly Stopwatch textSW = new Stopwatch();
        private long intervalMs = 200;
        /// <summary>
        /// Starts at -1, so the first Step always posts: any progress of 0 or more differs from it
        /// by at least 0.01.
        /// </summary>
        private float prev_progress = -1;

        bool _isCanceled = false;
        public bool isCanceled { 
            get 
            {
                return _isCanceled;
            }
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
                SLog.Write("Cancelling...");
        }

        public ProgressBar(IProgressBarHolder owner, Action<Byte[]> answer, ProgressAsyncInterface progressa)
        {
            this.progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            listener = cancelListener;
            progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }
        public Int32 Value { get { return m_current_element; } set { m_current_element = value; } }
        public Int32 Maximum { get { return m_elements_count; } set { m_elements_count = value; } }
        /// <summary>
        /// Advances the counter and posts the ratio, so element 3 of 10 posts 0.3; with no Maximum
        /// set it posts 0.
        /// </summary>
        public virtual bool PerformStep(String info)
        {
            m_current_element++;
            if (m_elements_count > 0)
                return Step((float)m_current_element / (float)m_elements_count, info);
            return Step(0, info);
        }
        public virtual float Current { get { return progressa.Get(); } }
        public virtual void Begin(String initInfo)
        {
            progressa.set(0, initInfo);
        }
        /// <summary>
        /// A negative progress keeps the current value. For example, after 0.300 has been posted, a
        /// step to 0.305 is skipped unless 200 ms have passed since the timer last restarted; the
        /// cancel flag is refreshed either way.
        /// </summary>
        public virtual bool Step(float progress, String progressInfo){
            if (progress < 0)
                progress = Current;

            var should = Math.Abs(prev_progress - progress) >= 0.01;
            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                should = true;
            }

            if (should)
            {
                prev_progress = progress;
                progressa.set(progress, progressInfo);
            }
            isCanceled = progressa.isCancelRequest();
            return isCanceled;
        }
        public virtual void End(ResultInfo res, String cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());

            // A failure report with the full log is queued only when a name is given and the
            // export failed without being cancelled. It runs on the thread pool and swallows its
            // own exceptions, so it cannot affect the rest of End.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(_state =>
                {
                    try
                    {
                        var log = Log.FullLog();
                        var user_info = GlobalConfig.DeviceId;
                        ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log, "", "", user_info);
                    }
                    catch { }
                }));
            }

            // The result code is 0 on success, 4 when cancelled, and the numeric res.res
            // otherwise.
            answer(ExportArgs.SerializeToBytes(new ExportArgs
            {
                res = res.IsOk ? 0 : (progressa.isCancelRequest() ? 4 : (int)res.res),
                error_message = res.info,
                user_message = res.user_info
            }));
            
            progressOwner.exportProgress = null;
            // Clearing listener makes a repeated End skip the removal.
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }
            progressOwner.ExitApp(res.IsOk);
        }
        public virtual String GetInfo()
        {
            string info;
            progressa.Get(out info);
            return info;
        }
        /// <summary>
        /// Posts the current ratio again with new text, without advancing the counter.
        /// </summary>
        public void SetInfo(String info)
        {
            if (m_elements_count > 0)
                Step((float)m_current_element / (float)m_elements_count, info);
            else
                Step(0, info);
        }
    }
}
