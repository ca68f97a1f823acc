using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using vim;
using Xunit;

namespace NavisPlugin.Tests
{
    /// <summary>The issue buttons, an issue the viewer shows back in Navisworks, and the views a night export can start from.</summary>
    [Collection("navis")]
    public class IssueTests
    {
        readonly Host host;
        public IssueTests(Host host) { this.host = host; }

        [Fact]
        public void IssueButtons_LinkTheViewer_AndAnIssueTurnsTheViewToItsCameraAndSections()
        {
            // In feet the viewer's scene units are the model's.
            host.Run(() =>
            {
                ClashTests.Model();
                Application.MainDocument.Units = Units.Feet;
            });
            Assert.Equal(0, host.Press("ID_Tab_1_Panel_1_Button_2"));
            host.WaitHeard("rpcRequestLinkViewer");
            // Answered after the link answer (no viewer) reached the plug-in: an action while the link is asked is held, not asked again.
            host.Ask("rpcRequestProcessMemory", null);
            // A new issue (the current view with its sections) waits for the viewer it asks for.
            host.Run(() => Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.CurrentView = new InwOpAnonView(new Viewpoint { Position = new Point3D(1, 1, 1) }, new[] { new[] { 0.0, 0, 1, 2 } }));
            Assert.Equal(0, host.Press("ID_Tab_1_Panel_1_Button_3"));
            host.WaitHeard("rpcRequestLinkViewer");

            // An issue seen from (2, -8, 3) (the viewer's axes are -x, z, -y), looking north, cut by a plane (its normal goes back as -x, -z, y).
            var marker = new SMarker
            {
                camera = new SMarker.CameraTransform
                {
                    position_bind = new vim.Vector3d { x = -2, y = 3, z = 8 },
                    forward_bind = new vim.Vector3 { x = 0, y = 0, z = -1 },
                    up_bind = new vim.Vector3 { x = 0, y = 1, z = 0 },
                },
                sectioncuts = new List<SMarker.Plane> { new SMarker.Plane { normal = new vim.Vector3 { x = 0, y = -1, z = 0 }, dist = 2 } },
            };
            var answer = SMarkerApi.Deserialize(host.Ask("rpcRequestMarker", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker })));

            Assert.Equal(0, answer.result);
            host.Run(() =>
            {
                var vp = Application.ActiveDocument.CurrentViewpoint.Value;
                Assert.Equal(2, vp.Position.X, 6);
                Assert.Equal(-8, vp.Position.Y, 6);
                Assert.Equal(3, vp.Position.Z, 6);
                var look = vp.Rotation.Rotate(new Vector3D(0, 0, -1));
                Assert.Equal(1, look.Y, 6);
                var planes = ((InwClippingPlaneColl2)ComApiBridge.State.CurrentView.ClippingPlanes()).Cast<InwOaClipPlane>().Where(p => p.Enabled).ToList();
                Assert.Equal(-1, planes.Single().Plane.GetNormal().data3, 6);
            });
        }

        [Fact]
        public void NightViews_ListTheSavedViews_AndANightExportStartsFromTheOneChosen()
        {
            host.Run(() =>
            {
                ClashTests.Model();
                var folder = new FolderItem("Coordination");
                folder.Children.Add(new SavedViewpoint(new Viewpoint { Position = new Point3D(0, -20, 2) }) { DisplayName = "South" });
                Application.MainDocument.SavedViewpoints.RootItem.Children.Add(folder);
            });
            var views = ExportNightViewsAndWorksets.Deserialize(host.Ask("rpcRequestGetViews", null)).views.Select(v => v.name).ToList();
            Assert.Equal(new[] { "Default view", "South" }, views);

            var args = host.PrepareExport("night", "site.nwf", new ExportParams { model3d = true, view = "South" });
            args.is_night = true;
            Assert.Equal(0, host.ExportByButton(args).res);
            Assert.Equal(-20, host.Run(() => Application.ActiveDocument.CurrentViewpoint.Value.Position.Y), 6);
        }
    }
}
