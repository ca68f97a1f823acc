using System;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using DorviLin;
using vim;

namespace Evvirel
{
    /// <summary>An issue the viewer shows back in MicroStation (written from BentleyToEvvirel.disassemble).</summary>
    static class IssueTracker
    {
        /// <summary>
        /// Turns the active view to the issue's camera (converted to the model's own positioning when the project
        /// is placed locally). A busy command answers -1 and leaves the view.
        /// </summary>
        public static void OpMarkerView(SMarker marker, SMarkerViewFlags viewflags, Action<SMarkerApi> answer)
        {
            var master = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            if (master.isCmdBusy)
            {
                answer(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker, result = -1 });
                return;
            }
            if (master.ProjectPositioning == 0)
                marker.ConvertPositioning(new ProjectLocation(vimexpProject.GetProjectLocation()), true);

            ViewGroup group = Session.Instance.GetActiveDgnFile().GetViewGroups().GetActive();
            int view_num;
            group.FindFirstOpenView(out view_num);
            ViewInformation view = group.GetViewInformation(view_num);
            if (marker.camera != null && view != null)
                ViewPoints.SetCameraPositio(marker.camera, view);
            answer(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker, result = 0 });
        }
    }
}
