/*
 * Drives the host's progress display for one export and sends the final reply. Export code
 * advances it with PerformStep or SetInfo, which turn the element count into a fraction and pass
 * it to Step. Step limits how often the ProgressAsyncInterface is updated and reports whether a
 * cancel was requested. End must be called once at the finish: it answers with a result code,
 * frees the owner's exportProgress slot, unregisters the cancel listener and calls the owner's
 * ExitApp.
 */
using System;
using System.Diagnostics;
using amazon.lib;
using DorviLin;
using vim.Vimexp2;
using ralveto;
using Evvirel;
using System.Threading;

namespace Evvirel
{
    public class ProgressBar
    {
        private const int CanceledResult = 4;

        public int  m_elements_count = 0;
        public int  m_current_element = 0;
        protected Action<byte[]>        answer;
        protected ProgressAsyncInterface progressa = null;
        protected Action                listener = null;
        private IProgressBarHolder progressOwner;
        bool _isCanceled = false;
        /// <summary>
        /// Updated from the host's cancel request, both by the cancel listener and on each Step.
        /// </summary>
        public bool isCanceled { get { return _isCanceled; } set { if (_isCanceled != value) { _isCanceled = value; } } }

        /// <summary>
        /// Registered with progressa in the constructor, so a cancel request updates isCanceled
        /// even between steps.
        /// </summary>
        void cancelListener()
        {
            isCanceled = progressa.isCancelRequest();
            if (isCanceled)
            {
                SLog.Write("Cancelling...");
            }
        }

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

        /// <summary>
        /// Advances one element and reports the fraction done, e.g. the 3rd of 12 gives 0.25; with
        /// no maximum it reports 0. Returns true when a cancel has been requested.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            if (m_elements_count > 0)
                return  Step((float)m_current_element / m_elements_count,info);
            else
                return Step(0, info);
        }

        private readonly Stopwatch        textSW = new Stopwatch();
        private long                    intervalMs = 200;
        /// <summary>
        /// Starts at -1, so the first Step always differs by at least 0.01 and is sent.
        /// </summary>
        private float                   prev_progress = -1f;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            progressOwner = owner;
            this.answer = answer;
            this.progressa = progressa;
            listener = cancelListener;
            // The listener stays registered until End removes it.
            progressa.AddCancelRequestListener(listener);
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


        /// <summary>
        /// A negative progress keeps the host's current value. The host is updated only when the
        /// fraction moves by at least 0.01 or when 200 ms have passed since the last timed update;
        /// e.g. going from 0.250 to 0.255 within 200 ms is skipped. The cancel state is polled on
        /// every call regardless.
        /// </summary>
        public virtual bool Step(float progress, string progressInfo)
        {
            if (progress < 0)
                progress = Current;

            bool needUpdate = (Math.Abs(prev_progress - progress) >= 0.01);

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
            amazon.lib.Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());
            // A bug report with the full log is sent only when a CAD name is given, the result
            // failed and no cancel was requested; it runs on the thread pool, and any error there
            // is swallowed.
            if (cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        string log_data = amazon.lib.Log.FullLog();
                        string deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log_data, "", "", deviceId, false);
                    }
                    catch 
                    { }
                });
            }

            // res is 0 for Ok; a failure gives CanceledResult if the host requested a cancel,
            // otherwise the ResultInfo's own code.
            answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
            {
                res = res.IsOk ? 0 : (progressa.isCancelRequest() ? CanceledResult : (int)res.res),
                error_message = res.info,
                user_message = res.user_info
            }));
            // Clearing the slot lets the owner accept the next export.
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
            string info; progressa.Get(out info);
            return info;
        }

        /// <summary>
        /// Reports the same fraction as PerformStep without advancing the element count.
        /// </summary>
        public void SetInfo(string info)
        {
            if (m_elements_count > 0)
                Step((float)m_current_element / m_elements_count, info);
            else
                Step(0, info);
        }
    } //ProgressBar

} //namespace Evvirel
