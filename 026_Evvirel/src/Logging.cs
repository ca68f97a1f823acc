using amazon.lib;
using amazon.lib.Abs;
using vib.Utils;
using Autodesk.Revit;

namespace Evvirel
{
  class Logging
  {
	public static void InitializeTraceListener()
	{
		DorviLin.SLogTraceListener traceListener = new DorviLin.SLogTraceListener();
		// Registers the service trace listener under the "revit" log name; call it before anything
		// writes to the log.
		LogHelper.InitializeLog("revit", null, traceListener);
	}
  }
}
