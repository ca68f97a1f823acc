/*
 * Sets up logging for the plugin by creating an SLogTraceListener and handing it to the shared log
 * helper under the "Tekla" name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Tekla.Structures.Dialog;
using Tekla.Structures.Model;
using vim;
using amazon.lib;
using Evvirel;
using DorviLin;

namespace DorviLin
{
    /// <summary>
    /// Logging.
    /// </summary>
    internal class Logging
    {
        public static void InitializeTraceListener()
        {
            var listener = new SLogTraceListener();
            ralveto.Utils.LogHelper.InitializeLog("Tekla", null, listener);
        }
    }
}
