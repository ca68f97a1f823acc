using System.Windows.Forms;

namespace Evvirel
{
    /// <summary>
    /// Implemented by forms that show export progress and can close the application.
    /// </summary>
    public interface IProgressBarHolder
    {
        ProgressBar exportProgress { get; set; }
        /// <summary>
        /// Receives whether the run ended successfully.
        /// </summary>
        void ExitApp(bool isOk);
    }
}
