/*
 * Runs long jobs one at a time, plus callbacks queued from elsewhere, all driven by repeated calls
 * to update(). BeginWork appends a Worker to a FIFO queue; update() steps the current worker,
 * starts the next queued one when none is busy, polls works waiting after cancel, then runs
 * pending answers, due timeouts and every ticker. Answers, timeouts and tickers sit in
 * lock-guarded lists and are copied into the shared exec list so the callbacks run outside the
 * locks. Callback exceptions are logged, and the last one of each batch goes to the exception
 * listeners.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

namespace vim
{
    /// <summary>
    /// Manager of the main work queue; long term work is queued here and driven step by step by update()
    /// </summary>
    public static class WorkersQueue
    {
        /// <summary>
        /// Every method has a do-nothing default, and the default start returns false, so a Work
        /// that does not override it is ended right after being dequeued.
        /// </summary>
        public abstract class Work
        {
            /// <summary>
            /// Called by worker before run
            /// </summary>
            /// <returns>Returns false if work should be canceled immediately</returns>
            virtual public bool start()
            {
                return false;
            }

            /// <summary>
            /// Called by worker during run
            /// </summary>
            /// <param name="progress">Returns work progress from 0 to 1</param>
            /// <returns>Return false to finish</returns>
            virtual public bool update(out float progress)
            {
                progress = 1.0f;
                return false;
            }

            /// <summary>
            /// Called by worker at cancel request
            /// </summary>
            virtual public void cancel()
            {
            }

            /// <summary>
            /// Called by worker at finish
            /// </summary>
            /// <param name="canceled">true if work was canceled by cancel() call</param>
            virtual public void end(bool canceled)
            {
            }
            /// <summary>
            /// Called repeatedly after being added by AddWaitCancel()
            /// </summary>
            /// <returns>Return false to finish</returns>
            virtual public bool endWaitCancel()
            {
                return false;
            }
        }

        public class Worker
        {
            /// <summary>
            /// None at creation, Queue after BeginWork, then Busy if start returns true or Ready if
            /// it returns false; Busy becomes Ready when update returns false, and Queue or Busy
            /// become Canceled through Cancel.
            /// </summary>
            public enum State
            {
                None,
                Queue,
                Busy,
                Ready,
                Canceled
            }
            public State state { get; protected internal set; }
            public float progress { get; protected internal set; }
            /// <summary>
            /// Request the worker to cancel
            /// </summary>
            public void cancel() { if (!requestCancel) { requestCancel = true; WorkersQueue.Cancel(this); } }


            /// <summary>
            /// Opaque value handed to BeginWork and kept for callers.
            /// </summary>
            public object data { get; private set; }
            protected internal Work work;
            /// <summary>
            /// Set on the first cancel request and passed to Work.end as its canceled flag.
            /// </summary>
            protected internal bool requestCancel;

            public event Action<Worker> OnEnded;

            /// <summary>
            /// These wrappers log any exception: a throwing start or update counts as false, so the
            /// work ends, and if Work.end throws, OnEnded is not raised.
            /// </summary>
            protected internal bool start()
            {
                try { return work.start(); } catch (Exception e) { Log.Write("Work.start exception: {0}", e.ToString()); return false; }
            }
            protected internal bool update()
            {
                try { float prg; bool ret = work.update(out prg); progress = prg; return ret; } catch (Exception e) { Log.Write("Work.update exception: {0}", e.ToString()); return false; }
            }
            protected internal void doCancel()
            {
                try { work.cancel(); } catch (Exception e) { Log.Write("Work.cancel exception: {0}", e.ToString()); }
            }
            protected internal void end()
            {
                try { work.end(requestCancel); if (OnEnded != null) OnEnded(this); } catch (Exception e) { Log.Write("Work.end exception: {0}", e.ToString()); }
            }
            protected internal Worker(Work work, object data) { state = State.None; progress = 0f; this.work = work; this.data = data; }
        }


        /// <summary>
        /// The work is not started here; its start runs inside a later update().
        /// </summary>
        public static Worker BeginWork(Work work, object data)
        {
            Worker worker = new Worker(work, data);
            worker.state = Worker.State.Queue;
            queue.AddLast(worker);
            return worker;
        }
        /// <summary>
        /// Each Cancel of a queued worker removes it from the queue, so the loop ends once the
        /// queue is empty.
        /// </summary>
        public static void CancelAll()
        {
            if (current != null)
                Cancel(current);
            while (queue.Count > 0)
            {
                Worker worker = queue.First.Value;
                Cancel(worker);
            }
        }
        /// <summary>
        /// Only Queue and Busy workers are affected. A Busy one is dropped from current so the next
        /// update() can start another worker; Work.cancel runs before end, which gets canceled =
        /// true.
        /// </summary>
        public static void Cancel(Worker worker)
        {
            switch (worker.state)
            {
                case Worker.State.Queue: queue.Remove(worker); break;
                case Worker.State.Busy: current = null; break;
                default: return;
            }
            worker.requestCancel = true;
            worker.doCancel();
            worker.state = Worker.State.Canceled;
            worker.end();
        }

        /// <summary>
        /// Call Work.endWaitCancel() on each update until it returns false
        /// </summary>
        public static void AddWaitCancel(Work work)
        {
            listWaitCanceled.Add(work);
        }

        /// <summary>
        /// call action on the next WorkersQueue.update() call
        /// </summary>
        public static void AddAnswer(Action answer)
        {
            lock (answers) { answers.Add(answer); }
        }
        /// <summary>
        /// call action on the first WorkersQueue.update() call after the given delay
        /// </summary>
        /// <param name="sec">seconds to wait</param>
        public static void AddTimeout(double sec, System.Action timeout)
        {
            // The deadline is fixed when added; a zero or negative delay runs on the next
            // update().
            lock (timeouts) { timeouts.Add(timeout); timeouts_time.Add(DateTime.Now.AddSeconds(sec)); }
        }
        public static bool RemAction(Action action)
        {
            // Looks in answers first, then in timeouts, removing one matching entry; timeouts and
            // timeouts_time lose the same index so they stay aligned.
            lock (answers) { bool ret = answers.Remove(action); if (ret) return ret; }
            lock (timeouts) { int i = timeouts.IndexOf(action); if (i >= 0) { timeouts.RemoveAt(i); timeouts_time.RemoveAt(i); return true; } return false; }
        }


        public static void AddExceptionListener( Action<Exception> listener )
        {
            // Listeners are combined into one multicast delegate.
            exception_listeners += listener;
        }
        public static void AddTicker( Action ticker )
        {
            lock (tickers) { tickers.Add(ticker); }
        }
        public static bool RemTicker( Action ticker )
        {
            lock (tickers) { bool ret = tickers.Remove(ticker); return ret; }
        }


        private static Worker current = null;
        private static LinkedList<Worker> queue = new LinkedList<Worker>();
        private static List<Work> listWaitCanceled = new List<Work>();
        private static List<Action> answers = new List<Action>();
        /// <summary>
        /// Parallel with timeouts_time: entry i of each belongs to the same AddTimeout call.
        /// </summary>
        private static List<Action> timeouts = new List<Action>();
        private static List<DateTime> timeouts_time = new List<DateTime>();
        /// <summary>
        /// Scratch list shared by every batch in update() and cleared after each one.
        /// </summary>
        private static List<Action> exec = new List<Action>();

        private static Action<Exception> exception_listeners = null;

        private static bool endWaitCancel(Work work)
        {
            try { return work.endWaitCancel(); } catch (Exception e) { Log.Write("Work.endWaitCancel exception: {0}", e.ToString()); return false; }
        }

        private static List<Action> tickers = new List<Action>();


        public static void update()
        {
            if (current != null)
            {
                // A worker whose update returns false is marked Ready and cleared from current
                // before end runs, so end callbacks see no busy worker.
                if (!current.update())
                { current.state = Worker.State.Ready; Worker finished = current; current = null; finished.end(); }
            }
            // Starts queued workers until one accepts; refused ones are ended at once, and the
            // accepting one gets its first update on the next call.
            while (current == null && queue.Count > 0)
            {
                Worker worker = queue.First.Value;
                queue.RemoveFirst();
                if (worker.start())
                { worker.state = Worker.State.Busy; current = worker; }
                else
                { worker.state = Worker.State.Ready; worker.end(); }
            }
            {
                // The count is fixed up front and only lowered on removal, so works added during
                // the loop wait for the next update().
                int n = listWaitCanceled.Count;
                for (int i = 0; i < n; i++)
                {
                    Work work = listWaitCanceled[i];
                    if (!endWaitCancel(work))
                    {
                        // i-- keeps the index on the item that slid into the removed slot.
                        listWaitCanceled.RemoveAt(i);
                        i--;
                        n--;
                    }
                }
            }

            // Answers are moved out under the lock and run outside it; an answer that adds another
            // answer queues it for the next update().
            lock (answers)
            {
                exec.AddRange(answers);
                answers.Clear();
            }
            if (exec.Count > 0)
            {
                Exception last_ex = null;
                for (int i = 0; i < exec.Count; ++i)
                    try { exec[i]();  } catch (Exception ex) { last_ex = ex; Log.Write("{0}", ex.ToString()); }
                exec.Clear();
                // Only the last exception of the batch reaches the listeners, and exceptions
                // thrown by listeners are swallowed.
                if( last_ex != null && exception_listeners!=null )
                {
                    try { exception_listeners(last_ex); } catch { }
                }
            }
            lock (timeouts)
            {
                for (int i = 0; i < timeouts.Count; ++i)
                {
                    // Due entries move to exec, and --i makes up for the removal so the next entry
                    // is not skipped.
                    if (timeouts_time[i] <= DateTime.Now)
                    {
                        exec.Add(timeouts[i]);
                        timeouts.RemoveAt(i);
                        timeouts_time.RemoveAt(i);
                        --i;
                    }
                }
            }
            if (exec.Count > 0)
            {
                Exception last_ex = null;
                for (int i = 0; i < exec.Count; ++i)
                    try { exec[i](); } catch (Exception ex) { last_ex = ex; Log.Write("{0}", ex.ToString()); }
                exec.Clear();
                if( last_ex != null && exception_listeners!=null )
                {
                    try { exception_listeners(last_ex); } catch { }
                }
            }
            lock (tickers)
            {
                // Tickers are copied but never cleared, so each runs on every update(), and
                // removing a ticker from inside one does not disturb this pass.
                exec.AddRange(tickers);
            }
            if (exec.Count > 0)
            {
                Exception last_ex = null;
                for (int i = 0; i < exec.Count; ++i)
                    try { exec[i](); } catch (Exception ex) { last_ex = ex; Log.Write("{0}", ex.ToString()); }
                exec.Clear();
                if( last_ex != null && exception_listeners!=null )
                {
                    try { exception_listeners(last_ex); } catch { }
                }
            }
        }
    }
}
