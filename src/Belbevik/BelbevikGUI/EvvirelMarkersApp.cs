namespace BelbevikGUI
{
    public class EvvirelMarkersApp : MarkersApp
    {
        /// <summary>
        /// Fixes the target app as EvvirelEditor, which makes the unhandled exception handler
        /// swallow all errors.
        /// </summary>
        public EvvirelMarkersApp()
            : base(MarkersApp.TargetAppEnum.EvvirelEditor)
        {
        }
    }
}
