using System;

namespace vim
{
    /// <summary>
    /// Progress of a cloud transfer (commit, sync, upload, download) as a tree: a child covers a share
    /// (scale) of its parent, so moving the child moves the parent by that share. Cancelling is one static
    /// flag for every running transfer; setting it raises OnDoCancel.
    /// </summary>
    public partial class BelbevikProgressArgs : EventArgs
    {
        static volatile bool canceled;
        public static event Action OnDoCancel;

        public static bool Canceled
        {
            get { return canceled; }
            set
            {
                canceled = value;
                var ev = OnDoCancel;
                if (value && ev != null) ev();
            }
        }

        readonly BelbevikProgressArgs parent;
        readonly float scale;
        public string Message;
        public float Value;
        /// <summary>Share of the whole transfer's bytes that this progress stands for.</summary>
        public float SizeRatio;

        public BelbevikProgressArgs(string message, BelbevikProgressArgs parent = null, float value = 0, float scale = 1, float sizeRatio = 1)
        {
            Message = message;
            this.parent = parent;
            Value = value;
            this.scale = scale;
            SizeRatio = sizeRatio;
        }

        public BelbevikProgressArgs Child(float scale, string message)
        {
            return new BelbevikProgressArgs(message, this, 0, scale, SizeRatio * scale);
        }

        /// <summary>
        /// Adds delta to this progress and its share of delta to each parent up the tree; with
        /// setProgressInfo the root tells RevisionControl.progressCallback (the caller's bar).
        /// </summary>
        public void Increment(float delta, string message = null, bool setProgressInfo = true)
        {
            lock (this) Value += delta;
            if (message != null) Message = message;
            if (parent != null) parent.Increment(delta * scale, null, setProgressInfo);
            else if (setProgressInfo) amazon.lib.RevisionControl.RaiseProgress(this, message);
        }

        public void SetValue(float value)
        {
            Increment(value - Value);
        }
    }
}
