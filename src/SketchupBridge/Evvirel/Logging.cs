/*
 * Routes logging to an SLogTraceListener by registering it with LogHelper under the name
 * "sketchup".
 */
using DorviLin;
using ralveto;
using System.Windows.Forms;
using System.Diagnostics;
using Trace = System.Diagnostics.Trace;

namespace Evvirel
{
    class Logging
    {
        public static void InitializeTraceListener()
        {
            var listener = new SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("sketchup", null, listener);
        }
    }
}
