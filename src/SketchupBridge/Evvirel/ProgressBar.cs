/*
 * Drives export progress reporting and ends each export. Steps turn an element counter into a 0-1
 * fraction and forward it to ProgressAsyncInterface, throttled by size of change and by time. Each
 * step also reads the cancel request and returns it. End sends the serialized result through the
 * answer callback, clears the owner's exportProgress, drops the cancel listener and calls the
 * owner's ExitApp.
 */
using System;

using amazon.lib;

using DorviLin;
using System.Diagnostics;
using System.Threading;
using ralveto;
using vim;

namespace Evvirel
{
    public class ProgressBar
    {
        #region ProgressBar Members

        public int m_elements_count;

        public int m_current_element;
        protected Action<byte[]> answer;
        protected ProgressAsyncInterface progressa;

        protected Action listener;
        private readonly Stopwatch textSW = new Stopwatch();
        private long intervalMs = 200;
        /// <summary>
        /// Starts at -1 so that the first Step with any progress of 0 or more differs by at least
        /// 0.01 and is sent.
        /// </summary>
        private float prev_progress = -1;

        private readonly IProgressBarHolder progressOwner;

        private bool _isCanceled;
        public bool isCanceled
        {
            get { return _isCanceled; }
            set
            {
                if (_isCanceled != value)
                {
                    _isCanceled = value;
                }
            }
        }

        private void cancelListener()
        {
            // Registered with progressa in the constructor and removed in End; copies the cancel
            // request into isCanceled and logs it.
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                SLog.Write("Cancelling...");
            }
        }

        #endregion

        #region Explicit Implementations of ProgressBarInterface

        /// <summary>
        ///     Gets or sets the current value of the progress bar.
        /// </summary>
        public int Value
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

        /// <summary>
        ///     Gets or sets the maximum value of the progress bar.
        /// </summary>
        public int Maximum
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

        #endregion

        public virtual bool PerformStep(string info)
        {
            ++m_current_element;
            // With Maximum 200, the 50th step sends 0.25; with Maximum 0, every step sends 0.
            if (m_elements_count > 0) return Step((float) m_current_element / m_elements_count, info);
            return Step(0, info);
        }

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            this.listener = this.cancelListener;
            progressa.AddCancelRequestListener(this.listener);
            textSW.Restart();
        }

        public virtual float Current
        {
            get
            {                
                return progressa.Get();
            }
        }

        public virtual void Begin(string initInfo)
        {
            progressa.set(0, initInfo);
           
        }

        public virtual bool Step(float progress, string progressInfo)
        {
           
            // A negative progress means keeping the value progressa already holds.
            if (progress < 0)
            {
                progress = Current;
            }
            // A value is sent only on a change of 0.01 or more, or once 200 ms have passed since
            // the last timer restart. From 0.500, a step to 0.505 is dropped unless the timer has
            // run out, while 0.510 is sent.
            var needUpdate = Math.Abs(prev_progress - progress) >= 0.01;
            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                needUpdate = true;
            }

            if (needUpdate)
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
            // The bug report with the full log is queued only when a CAD name is given, the result
            // failed and no cancel was requested; dll_Finish passes a name. Errors while sending
            // are swallowed on the pool thread.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                // 6. Если IsSucceeded==false → запустить отправку лога с баг репортом
                ThreadPool.QueueUserWorkItem(_state =>
                {
                    try
                    {
                        var log = Log.FullLog();
                        var version = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log, "", "", version);
                    }
                    catch (Exception exc)
                    {
                        // ignore errors when sending log
                    }
                });
            }

            // Result code: 0 when res is OK, 4 when a cancel is pending, otherwise res.res as an
            // int.
            answer(ExportArgs.SerializeToBytes(new ExportArgs
            {
                res = res.IsOk ? 0 : progressa.isCancelRequest() ? 4 : (int)res.res,
                error_message = res.info,
                user_message = res.user_info
            }));

            // Clearing the owner's exportProgress lets SketchUPClient.OnExport accept the next
            // request, which it rejects while this is set.
            progressOwner.exportProgress = null;

            // Nulling listener makes a second End skip the removal.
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
            // Only the text part is returned; the progress value is discarded.
            var v = progressa.Get(out info);
            return info;
        }

        public void SetInfo(string info)
        {
            // Same fraction as PerformStep, but without advancing the counter.
            if (m_elements_count > 0)
            {
                Step((float) m_current_element / m_elements_count, info);
            }
            else
            {
                Step(0, info);
            }
        }
    }
}
