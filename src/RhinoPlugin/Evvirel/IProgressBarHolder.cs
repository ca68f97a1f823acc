/*
 * Contract for an object holding a settable ProgressBar that can exit with a success flag.
 */
using amazon.lib;
using System.Windows;


namespace Evvirel
{
    public interface IProgressBarHolder
    {        
        ProgressBar exportProgress { get; set; }
        void ExitApp(bool isOk);
    }

}
