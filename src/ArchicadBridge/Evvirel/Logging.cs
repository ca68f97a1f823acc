/*
 * Sets up logging: InitializeTraceListener creates an SLogTraceListener and passes it to
 * LogHelper.InitializeLog under the name "archicad", with null as the second argument.
 */
using static ralveto.Utils;

namespace Evvirel
{
    class Logging
    {
        public static void InitializeTraceListener()
        {
            DorviLin.SLogTraceListener log = new DorviLin.SLogTraceListener();
            LogHelper.InitializeLog("archicad", (string)null, log);
        }
    }
}
