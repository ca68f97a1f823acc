using System;

namespace ralveto
{
    public static partial class Utils
    {
        /// <summary>
        /// A share of an operation's progress: values set on it (0..1) map into the part of the whole it was
        /// given, and each change goes to the root's update, which answers false to stop the operation.
        /// A child takes a share of its parent from the parent's current value.
        /// </summary>
        public class ProgressHelper
        {
            readonly Func<ProgressHelper, bool> update;
            readonly float start;
            readonly float scale;
            float local;

            public string Message;
            public string ExMessage;

            public ProgressHelper(Func<ProgressHelper, bool> update, string message, float start, float scale)
            {
                this.update = update;
                Message = message;
                this.start = start;
                this.scale = scale;
            }

            /// <summary>The position in the whole operation (start + value * share).</summary>
            public float Value => start + local * scale;

            public ProgressHelper Child(float share, string message) => new ProgressHelper(update, message, Value, scale * share);

            /// <summary>Sets the value (0..1 of this share) and reports it with the message of info (this one's when null); false when the operation is to stop.</summary>
            public bool SetValue(float value, ProgressHelper info)
            {
                local = Math.Max(0, Math.Min(1, value));
                if (info != null && !ReferenceEquals(info, this))
                {
                    Message = info.Message;
                    ExMessage = info.ExMessage;
                }
                return update == null || update(this);
            }
        }
    }
}
