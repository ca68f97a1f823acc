/*
 * Exposes a settable export progress bar and an exit call that reports success.
 */
namespace Evvirel
{
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }

	    void ExitApp(bool isOk);
    }
}
