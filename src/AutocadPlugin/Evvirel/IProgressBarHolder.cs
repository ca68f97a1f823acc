/*
 * Contract for objects that expose a settable WPF ProgressBar and an ExitApp method taking a
 * success flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress
        {
            get;
            set;
        }
        void ExitApp(bool isOk);
    }
}
