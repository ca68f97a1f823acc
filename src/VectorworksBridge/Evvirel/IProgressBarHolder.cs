/*
 * Lets a progress bar reach its owner's current progress bar and exit action.
 */
using ralveto;

namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

        void ExitApp(bool isOk);
    }
}
