/*
 * Holds a shared export progress bar and a static shortcut to the RhinoToEvvirel plug-in instance.
 */
using System.Windows;
using Evvirel;
using DorviLin;
using vim;

namespace Evvirel {
    public class MarkersApp 
    {
        public static ProgressBar exportProgress;
        //------------------------------
        //Global access to the plug-in instance
        public static RhinoToEvvirel Instance { get { return RhinoToEvvirel.Instance; } }
    }
}
