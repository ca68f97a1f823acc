/*
 * Sets up the log under the name autocad, with a DorviLin SLogTraceListener as its trace listener.
 */
using System.Windows;


using System.Windows.Interop;

using System.Xml.Serialization;


using DorviLin;




namespace Evvirel
{
  class Logging
  {
    static public void InitializeTraceListener()
    {

      DorviLin.SLogTraceListener listener = new SLogTraceListener();
      ralveto.Utils.LogHelper.InitializeLog("autocad", null, listener);
    }

  }


}
