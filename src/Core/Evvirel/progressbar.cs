/*
 * Reports the progress of a long operation to a ProgressAsyncInterface and tracks whether
 * cancellation was requested. PerformStep and SetInfo turn the element counter into a fraction for
 * Step. Step forwards that fraction only when it has moved by at least 0.01 or when 200 ms have
 * passed, and it returns the cancel state. The constructor registers a cancel listener that End
 * removes. End also sends the serialized result through answer, clears the owner's exportProgress
 * and then calls ExitApp.
 */
using System;
using amazon.lib; // класс Result
using DorviLin;
using ralveto;
using vim;

namespace Evvirel
{
    public class ProgressBar
    {
        public int m_elements_count;
        public int m_current_element;

        protected Action<byte[]> answer;
        protected ProgressAsyncInterface progressa;
        protected Action listener;
        private IProgressBarHolder progressOwner;

        bool _isCanceled = false;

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

        /// <summary>
        /// Runs when progressa raises a cancel request, so isCanceled can turn true without any
        /// Step call.
        /// </summary>
        void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
                SLog.Write("Cancelling...");
        }

        //==============
        #region методы Progress Bar'а
        //
        readonly System.Diagnostics.Stopwatch textSW = new System.Diagnostics.Stopwatch();
        long intervalMs = 200;

        public int Value
        {
            get { return m_current_element; }
            set { m_current_element = value; }
        }

        public int Maximum
        {
            get { return m_elements_count; }
            set { m_elements_count = value; }
        }

        /// <summary>
        /// Counts the element first and then reports. With Maximum 4, the third call sends 3/4 =
        /// 0.75; with Maximum 0 it sends 0. Returns true when cancellation was requested.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            m_current_element++;


            if (m_elements_count > 0)
                return Step((float) m_current_element / (float) m_elements_count, info);
            else
                return Step(0, info);
        }

        float prev_progress = -1;
        //
        #endregion
        //==============

        public ProgressBar(
            IProgressBarHolder owner,
            Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            progressOwner = owner;

            this.answer = answer;
            this.progressa = progressa;
            this.listener = cancelListener;
            this.progressa.AddCancelRequestListener(listener);
            textSW.Restart();
        }

        public virtual float Current
        {
            get { return progressa.Get(); }
        }

        public virtual void Begin(string initInfo)
        {
            progressa.set(0, initInfo);
        }

        public virtual bool Step(float progress, string progressInfo)
        {
            // A negative progress takes the value progressa already holds. prev_progress starts at
            // -1, so the first report of 0 or more always goes through. After that, a move from
            // 0.50 to 0.505 is dropped unless 200 ms have passed since the timer last restarted.
            // The timer restarts only on those time-driven updates. The cancel state is polled on
            // every call.
            if (progress < 0) progress = Current;
            bool update = Math.Abs(prev_progress - progress) >= 0.01;

            if (textSW.ElapsedMilliseconds >= intervalMs)
            {
                textSW.Restart();
                update = true;
            }

            if (update)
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

            // A bug report is queued only when a CAD name is given, the result did not succeed and
            // no cancel was requested. Its exceptions are swallowed, so the report cannot change
            // the outcome of End.
            if (cadNameForBugReport != null &&
                !res.IsSucceeded &&
                !progressa.isCancelRequest())
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_state =>
                {
                    try
                    {
                        string stackTrace = Log.FullLog(0);
                        string device_id = ralveto.Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", stackTrace, "", "", device_id, false);
                    }
                    catch (Exception)
                    {
                    }

                });
            }

            // The result code is OK when res.IsOk. Otherwise it is OPERATION_CANCELED if a cancel
            // was requested, and else the numeric res.res.
            answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
            {
                res = res.IsOk ? (int)vim.CadMergeResult.OK : (
                     progressa.isCancelRequest()
                ? (int)vim.CadMergeResult.OPERATION_CANCELED
                : (int)res.res),
                error_message = res.info,
                user_message = res.user_info
            }));
            progressOwner.exportProgress = null;

            // If End is called a second time, this check skips removing the listener again.
            if (listener != null)
            {
                progressa.RemCancelRequestListener(listener);
                listener = null;
            }

            progressOwner.ExitApp(res.IsOk);
        }

        public virtual string GetInfo()
        {
            string progressInfo;
            progressa.Get(out progressInfo);
            return progressInfo;
        }

        public void SetInfo(string info)
        {
            // Resends the current fraction without advancing the counter. Because the fraction
            // does not change, Step passes the new text on only on the first report or after the
            // 200 ms interval.
            if (m_elements_count > 0)
                Step((float)m_current_element / (float)m_elements_count, info);
            else
                Step(0, info);
        }
    }
}
