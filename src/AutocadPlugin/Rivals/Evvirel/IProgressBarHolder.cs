/*
 * Exposes a WPF export progress bar and an ExitApp call taking a success flag.
 */
using System.Windows.Controls;

namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
