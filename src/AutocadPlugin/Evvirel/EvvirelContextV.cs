/*
 * Graphics context whose Database is the host's working database and whose boundary-clipping,
 * plot-generation and PostScript-output queries all answer false.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Evvirel
{
    // trivial contex for ViewportGeometry
    public class EvvirelContextV : Context
    {
        //---------------------------------------------------------------------------------------------
        public override Database Database
        {
            // Read on every access rather than stored, so a change of working database between
            // calls shows up in the next read.
            get { return HostApplicationServices.WorkingDatabase; }
        }
        //---------------------------------------------------------------------------------------------
        public override bool IsBoundaryClipping
        {
            // Drawables querying this context are told no boundary clipping is in effect.
            get { return false; }
        }
        //---------------------------------------------------------------------------------------------
        public override bool IsPlotGeneration
        {
            get { return false; }
        }
        //---------------------------------------------------------------------------------------------
        public override bool IsPostScriptOut
        {
            get { return false; }
        }
        //---------------------------------------------------------------------------------------------
    }
}
