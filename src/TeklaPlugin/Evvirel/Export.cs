using System;

namespace Evvirel
{
#if false // rival copy: Core builds Evvirel.IProgressBarHolder
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { set; get; }
        void ExitApp(bool isOk);
    }
#endif

    public struct CheckBoxId
    {
        public static string checkBoxId;
    }

    /// <summary>
    /// Values are powers of two so several results can be combined, e.g. Hidden | NoMesh = 10.
    /// </summary>
    [Flags]
    public enum RetFlags
    {
        /// <summary>
        /// Zero means no flag is set, so test for it by equality, not with HasFlag.
        /// </summary>
        Ok = 0,
        Cancelled = 1,
        Hidden = 2,
        Clipped = 4,
        NoMesh = 8,
    }
}
