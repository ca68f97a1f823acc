using System;
using System.Collections.Generic;

namespace ralveto
{
    /// <summary>
    /// Progress of a task that runs on another thread: a value in 0..1 with an activity text, the bytes of
    /// the current transfer operation, and a cancel request that the task polls (isCancelRequest) or
    /// listens to.
    /// </summary>
    public class ProgressAsyncInterface
    {
        protected readonly object sync = new object();
        protected float value;
        protected float value_reported;
        protected string message;
        int operation;
        long op_current, op_total;
        volatile bool cancelRequested;
        readonly List<Action> cancelListeners = new List<Action>();

        public bool TaskEnded { get; set; }
        /// <summary>A set is reported (doUpdate) when its info changes or the value moved by more than this since the last report; below 0 every set is.</summary>
        public float Threshold { get; set; }
        /// <summary>Share of the parent bar that this progress covers (ProgressAsyncMerge.add).</summary>
        public float Width { get; internal set; } = 1f;

        public event Action CancelRequested;
        /// <summary>Raised on each set, with this progress.</summary>
        public event Action<ProgressAsyncInterface> ActivitySet;

        public void set(float progress, string info = null)
        {
            bool report;
            lock (sync)
            {
                report = Math.Abs(progress - value_reported) > Threshold || (info != null && info != message);
                value = progress;
                if (info != null) message = info;
            }
            var ev = ActivitySet;
            if (ev != null) ev(this);
            if (report) doUpdate();
        }

        public void inc(float delta, string info = null)
        {
            float v;
            lock (sync) v = value + delta;
            set(v, info);
        }

        public float Get()
        {
            lock (sync) return value;
        }

        public float Get(out string info)
        {
            lock (sync)
            {
                info = message;
                return value;
            }
        }

        public void SetProgress(float progress) { set(progress); }
        public float GetProgress() { return Get(); }

        public void setOperation(int op, long current, long total)
        {
            lock (sync)
            {
                operation = op;
                op_current = current;
                op_total = total;
            }
        }

        public int GetOperation(out long current, out long total)
        {
            lock (sync)
            {
                current = op_current;
                total = op_total;
                return operation;
            }
        }

        public bool isCancelRequest() { return cancelRequested; }

        /// <summary>Requests the task to stop; the listeners are called once, on the first request.</summary>
        public void CancelRequest()
        {
            Action[] listeners;
            lock (sync)
            {
                if (cancelRequested) return;
                cancelRequested = true;
                listeners = cancelListeners.ToArray();
            }
            var ev = CancelRequested;
            if (ev != null) ev();
            foreach (var l in listeners) l();
        }

        public void AddCancelRequestListener(Action listener)
        {
            lock (sync) cancelListeners.Add(listener);
        }

        public void RemCancelRequestListener(Action listener)
        {
            lock (sync) cancelListeners.Remove(listener);
        }

        public virtual bool IsMainThreadUpdate() { return false; }

        protected virtual void doUpdate() { }
    }

    /// <summary>
    /// Progress that reports each change to an update callback, either at once on the worker thread or
    /// on the main thread (vim.MainThreadActions).
    /// </summary>
    public class ProgressAsyncBase : ProgressAsyncInterface
    {
        public Action<ProgressAsyncInterface> update;
        readonly bool isMainThreadUpdate;
        bool updatePosted;

        public ProgressAsyncBase(Action<ProgressAsyncInterface> update, bool isMainThreadUpdate)
        {
            this.update = update;
            this.isMainThreadUpdate = isMainThreadUpdate;
        }

        public override bool IsMainThreadUpdate() { return isMainThreadUpdate; }

        protected override void doUpdate()
        {
            if (update == null) return;
            if (!isMainThreadUpdate)
            {
                callUpdate();
                return;
            }
            // One pending main-thread call at a time: it reports the latest value when it runs.
            lock (sync)
            {
                if (updatePosted) return;
                updatePosted = true;
            }
            vim.MainThreadActions.Add(() =>
            {
                lock (sync) updatePosted = false;
                callUpdate();
            });
        }

        void callUpdate()
        {
            var u = update;
            if (u == null) return;
            lock (sync) value_reported = value;
            u(this);
        }
    }

    public class ProgressAsync : ProgressAsyncBase
    {
        public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) { }
    }

    /// <summary>
    /// Splits one progress into parts: each part (add) moves the target within its range, and cancelling
    /// the target or the merged progress cancels every part.
    /// </summary>
    public class ProgressAsyncMerge
    {
        readonly ProgressAsyncInterface target;
        readonly ProgressAsyncInterface merged = new ProgressAsyncInterface();

        public ProgressAsyncMerge(ProgressAsyncInterface target, out ProgressAsyncInterface merged)
        {
            this.target = target;
            merged = this.merged;
            this.merged.ActivitySet += p =>
            {
                string info;
                float v = p.Get(out info);
                target.set(v, info);
            };
            this.merged.CancelRequested += target.CancelRequest;
            target.AddCancelRequestListener(this.merged.CancelRequest);
        }

        public void add(float from, float to, out ProgressAsyncInterface part)
        {
            var p = new ProgressAsyncInterface { Width = to - from };
            p.ActivitySet += pr =>
            {
                string info;
                float v = pr.Get(out info);
                target.set(from + v * (to - from), info);
            };
            merged.AddCancelRequestListener(p.CancelRequest);
            part = p;
        }
    }
}
