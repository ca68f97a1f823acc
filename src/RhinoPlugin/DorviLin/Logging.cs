/*
 * Sets up logging under the name "Rhino", sending trace output through an SLogTraceListener.
 */
namespace DorviLin
{
    class Logging
    {
        public static void InitializeTraceListener ()
        {
            var sLogTraceListener = new SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("Rhino", null, sLogTraceListener);
        }
    }
}
