/*
 * Reports export progress through a ProgressAsyncInterface and tracks cancel requests. The
 * constructor registers a cancel listener. Step sends updates at a throttled rate and polls for
 * cancellation. End answers with serialised ExportArgs, clears the owner's exportProgress, removes
 * the listener and tells the owner to exit.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using System.Threading;
using ralveto;

using amazon.lib;
using vim;
using DorviLin;

namespace Evvirel
{
	public class ProgressBar
	{
		public int m_elements_count;
		public int m_current_element;
		protected Action<byte[]> answer;
		protected ProgressAsyncInterface progressa;
		protected Action listener;
        private IProgressBarHolder progressOwner = null;
        
		bool _isCanceled = false;
		public bool isCanceled
		{
			get
			{
				return _isCanceled;
			}
			set
			{
				if (_isCanceled != value)
					_isCanceled = value;
			}
		}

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
		/// Counts one more finished element; 3 of 4 reports 0.75, and a Maximum of 0 reports 0.
		/// </summary>
		public virtual bool PerformStep(string info)
		{
			m_current_element++;
			if (m_elements_count > 0)
				return this.Step((float)m_current_element / m_elements_count, info);
			else
				return this.Step(0, info);
		}

        readonly Stopwatch textSW = new Stopwatch();
        long intervalMs = 200;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
		{
            this.progressOwner = owner;
			this.answer = answer;
			this.progressa = progressa;
			listener = cancelListener;
			progressa.AddCancelRequestListener(listener);
		    textSW.Restart();
		}

		float prev_progress = -1.0f;
		public virtual float Current { get { return progressa.Get(); } }
		public virtual void Begin(string initInfo)
		{
			progressa.set(0, initInfo);
		}
		public virtual bool Step(float progress, string progressInfo)
		{
			// A negative progress reuses the current value.
			if (progress < 0)
				progress = Current;
			// An update is pushed when progress moved by at least 0.01 or 200 ms have passed;
			// otherwise it is skipped, but cancellation is still polled.
			bool flush = System.Math.Abs(prev_progress - progress) >= 0.01;

			if (textSW.ElapsedMilliseconds >= intervalMs)
			{
				textSW.Restart();
				flush = true;
			}

			if (flush)
			{
				prev_progress = progress;
				progressa.set(progress, progressInfo);
			}
			isCanceled = progressa.isCancelRequest();
			return isCanceled;
		}
		public virtual void End(amazon.lib.ResultInfo res, string cadNameForBugReport = null)
		{
			amazon.lib.Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), progressa.isCancelRequest());

			// A bug report is queued on the thread pool only for a failed, uncancelled run with a
			// CAD name given, and errors while sending it are ignored.
			if(cadNameForBugReport != null && !res.IsSucceeded && !progressa.isCancelRequest())
			{
				System.Threading.ThreadPool.QueueUserWorkItem((_state) => {
					try {
						var logText = Log.FullLog();
						var installId = ralveto.Utils.GlobalConfig.DeviceId;
						ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", logText, "", "", installId, false); }
					catch {}
				});
			}
			// The result code is 0 on success, Cancelled when a cancel was requested, and
			// otherwise res.res.
			answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = res.IsOk ? 0 : progressa.isCancelRequest() ? (int)vimapi.Res.Cancelled : (int)res.res,
				error_message = res.info,
				user_message = res.user_info}));

			progressOwner.exportProgress = null;

			// The listener is removed only once, so a second End skips this step.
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

		public void SetInfo(string info)
		{
			if (m_elements_count > 0)
				this.Step((float)m_current_element / m_elements_count, info);
			else
				this.Step(0, info);
		}
	}
}
