/*
 * Creates a DorviLin.SLogTraceListener and hands it to LogHelper.InitializeLog under the name
 * "revit".
 */
using amazon.lib;
using static ralveto.Utils;
using Autodesk.Revit;

namespace Evvirel
{
  class Logging
  {
	public static void InitializeTraceListener()
	{
		DorviLin.SLogTraceListener traceListener = new DorviLin.SLogTraceListener();
		LogHelper.InitializeLog("revit", null, traceListener);
	}
  }
}
