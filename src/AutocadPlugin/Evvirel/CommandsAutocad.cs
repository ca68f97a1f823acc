/*
 * Registers five AutoCAD commands, each forwarding to one button handler on MarkersApp.Instance
 * and doing nothing when that instance is null.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Evvirel
{
    public class CommandsAutocad
    {
        /// <summary>
        /// UsePickSet keeps the user's pre-selection, which Export.Start reads through
        /// SelectImplied so that only those objects are exported.
        /// </summary>
        [CommandMethod("EvvirelExport4", CommandFlags.UsePickSet)]
        public void EvvirelExport4()
        {
          if (MarkersApp.Instance == null)
            return;

          MarkersApp.Instance.OnButtonExport();
        }
        /// <summary>
        /// Transparent commands can be started while another command is running.
        /// </summary>
        [CommandMethod("ShowIssuesTracker4", CommandFlags.Transparent)]
        public void SHOWISSUESTRACKER4()
        {
          if (MarkersApp.Instance == null)
            return;

          MarkersApp.Instance.OnButtonActivate();
        }

        [CommandMethod("CreateIssue4", CommandFlags.Transparent)]
        public void CreateIssue4()
        {
          if (MarkersApp.Instance == null)
            return;

          MarkersApp.Instance.OnButtonNewIssue();
        }

        [CommandMethod("NightSchedule4", CommandFlags.Transparent)]
        public void NightSchedule4()
        {
          if (MarkersApp.Instance == null)
            return;

          MarkersApp.Instance.OnButtonNight();
        }

        [CommandMethod("ProjectLink4", CommandFlags.Transparent)]
        public void ProjectLink4()
        {
          if (MarkersApp.Instance == null)
            return;

          MarkersApp.Instance.OnButtonProjectLink();
        }



    }
}
