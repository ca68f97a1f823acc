/*
 * Drives a headless Rhino with the export plug-in through the Service harness. One RhinoHost is
 * shared by every test in the "rhino" collection: it loads the plug-in on the host's dispatcher
 * thread and waits for the plug-in's service client to join. Each test builds its document on that
 * thread and then starts an export, either the way the panel does (ClickExport, whose request
 * CadMirror turns into rpcExport) or by sending rpcExport itself. The result is read back from the
 * project, the scene's .vimexp and its SQLite strings table. Tests run one after another because
 * the plug-in and the harness share the process' service client and Service.Current.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using DorviLin;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using SQLite;
using vim;
using Xunit;
using Color = System.Drawing.Color;
using Vector3d = Rhino.Geometry.Vector3d;

namespace HostPlugins.Tests
{
    /// <summary>Rhino with the Evvirel plug-in loaded (003: EvvirelExport), joined to the service.</summary>
    public class RhinoHost : Service
    {
        /// <summary>
        /// AppType.Rhino makes the router build a CadMirror, not a plain AppServer, for the
        /// plug-in's connection; Ask and Export then talk through that mirror.
        /// </summary>
        public RhinoHost() : base(AppType.Rhino)
        {
            Run(() =>
            {
                RhinoDoc.CreateHeadless(null);
                Guid id;
                // If this Assert fails, Run catches it and rethrows it wrapped as an exception "on
                // the host's thread".
                Assert.True(PlugIn.LoadPlugIn(typeof(Evvirel.EvvirelExport).Assembly.Location, out id));
            });
            // Polls every 20 ms for up to a minute until the client is connected and Mirror is
            // set; without this wait, Ask or Export could meet a null Mirror.
            WaitJoined();
        }

        /// <summary>The panel's export button (ExportToEvvirelClick; the WPF panel does not run here): it names the open document and asks the service for an export.</summary>
        public void ClickExport()
        {
            Run(() =>
            {
                // The document's path is handed over first so that the export request CmdExport
                // sends names it; that request reaches CadMirror.rpcRequestExport.
                Evvirel.MarkersApp.Instance.DocumentOpened(RhinoDoc.ActiveDoc.Path);
                (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport();
            });
        }

        protected override void Unload()
        {
            // Called from Dispose on the host's thread: Rhino exits before the service client
            // ends, and Dispose stops the router afterwards.
            RhinoApp.Exit();
            ServiceClient.Singleton.End();
        }
    }

    /// <summary>
    /// xUnit builds one RhinoHost for every class in this collection and disposes it after the last
    /// test, so Rhino loads only once.
    /// </summary>
    [CollectionDefinition("rhino")]
    public class RhinoCollection : ICollectionFixture<RhinoHost> { }

    [Collection("rhino")]
    public class RhinoTests
    {
        readonly RhinoHost host;
        public RhinoTests(RhinoHost host) { this.host = host; }

        /// <summary>
        /// A house in millimetres: a brick wall (box brep with its own material), a slab mesh taking its
        /// layer's colour, a column extrusion, a window block inserted twice, a lamp, a box on a hidden
        /// layer; a top and a perspective view.
        /// </summary>
        static RhinoDoc House(string path)
        {
            // Each call makes a fresh headless document, so tests that share the host start from
            // their own model.
            var doc = RhinoDoc.CreateHeadless(null);
            doc.ModelUnitSystem = UnitSystem.Millimeters;
            int walls = doc.Layers.Add(new Layer { Name = "Walls", Color = Color.FromArgb(255, 0, 0) });
            int hidden = doc.Layers.Add(new Layer { Name = "Hidden", IsVisible = false });
            // Rhino's shine runs from 0 to 255, so 127.5 is the middle; the test reads it back as
            // glossness 0.5.
            int brick = doc.Materials.Add(new Material { Name = "Brick", DiffuseColor = Color.FromArgb(200, 100, 50), Shine = 127.5 });

            // MaterialFromObject makes the wall use Brick. The slab below keeps its layer's
            // material, so it exports as the layer's red under "Color of layer Walls".
            var wallAttr = new ObjectAttributes { Name = "Wall", LayerIndex = walls, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = brick };
            // The user string must reach the property database: the test counts "EI60" exactly
            // once.
            wallAttr.SetUserString("Fire rating", "EI60");
            doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4000, 200, 3000))), wallAttr);

            var slab = new Mesh();
            slab.Vertices.Add(0, 0, 0); slab.Vertices.Add(4000, 0, 0); slab.Vertices.Add(4000, 3000, 0); slab.Vertices.Add(0, 3000, 0);
            slab.Faces.AddFace(0, 1, 2, 3);
            doc.Objects.AddMesh(slab, new ObjectAttributes { Name = "Slab", LayerIndex = walls });

            var profile = new PolylineCurve(new[] { new Point3d(1000, 1000, 0), new Point3d(1200, 1000, 0), new Point3d(1200, 1200, 0), new Point3d(1000, 1200, 0) });
            doc.Objects.AddExtrusion(Extrusion.Create(profile, 3000, true), new ObjectAttributes { Name = "Column" });

            var pane = new Mesh();
            pane.Vertices.Add(0, 0, 1000); pane.Vertices.Add(800, 0, 1000); pane.Vertices.Add(800, 0, 2200);
            pane.Faces.AddFace(0, 1, 2);
            // One definition holding a single triangle. Both inserts below, at x 500 and x 2500
            // mm, reuse it, so the test expects its mesh stored once and a blob count of four.
            int window = doc.InstanceDefinitions.Add("Window", "", Point3d.Origin, new GeometryBase[] { pane }, null);
            doc.Objects.AddInstanceObject(window, Transform.Translation(new Vector3d(500, 0, 0)));
            doc.Objects.AddInstanceObject(window, Transform.Translation(new Vector3d(2500, 0, 0)));

            doc.Lights.Add(new Light { Name = "Lamp", LightStyle = LightStyle.WorldPoint, Location = new Point3d(2000, 1500, 2500) });
            // Its layer is hidden, so the export must leave out both its mesh and its name
            // "Ghost".
            doc.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(100, 100, 100))), new ObjectAttributes { Name = "Ghost", LayerIndex = hidden });

            // Top is added before Perspective because the views request expects the names in this
            // order.
            doc.Views.Add("Top", DefinedViewportProjection.Top, new Rectangle(0, 0, 800, 600), false);
            // SetCameraLocations takes the target first. The camera sits at (2000, -8500, 5000)
            // and looks toward (2000, 1500, 0), a direction of (0, 10000, -5000), that is along
            // +Y, which the test expects as a negative forward z in the home view.
            doc.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 800, 600), false)
                .ActiveViewport.SetCameraLocations(new Point3d(2000, 1500, 0), new Point3d(2000, -8500, 5000));
            // Saved so that the path handed to DocumentOpened names a file on disk.
            doc.SaveAs(path);
            return doc;
        }

        [Fact]
        public void PanelExport_WritesTheDocumentAsAProjectScene()
        {
            // The project, its revision and the CAD entry exist before the export; args carries
            // their ids for reading back.
            var args = host.PrepareExport("rhino-house", "house.3dm", new ExportParams { model3d = true, view = "Perspective" });
            host.Run(() => House(Path.Combine(host.WorkingFolder, "house.3dm")));

            // ExportBy stores args as NextExport, clicks, and waits up to a minute for CadMirror
            // to report the rpcExport answer.
            var answer = host.ExportBy(host.ClickExport, args);

            Assert.Equal(0, answer.res);
            // This also removes the entry from Heard, so a later wait needs a new request.
            host.WaitHeard("rpcRequestExport");
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("rhino-house")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                // The scene database's path comes from the CAD's root link; the .vimexp sits
                // beside it, and Single asserts there is exactly one.
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                var def = Service.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                var brick = def.materials.Single(m => m.name == "Brick");
                // 200 of 255 gives about 0.784, compared to three decimals.
                Assert.Equal(200f / 255, brick.diffuse_color.x, 3);
                Assert.Equal(0.5f, brick.glossness, 3);
                var layer = def.materials.Single(m => m.name == "Color of layer Walls");
                Assert.Equal(1f, layer.diffuse_color.x);
                // Wall, slab, column and the window pane (both inserts share it); the hidden layer's box is left out.
                Assert.Equal(4, def.mesh_blobs.count);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    // Each name must be stored exactly once in the strings table, and Ghost, on
                    // the hidden layer, not at all.
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'EI60'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Lamp'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Window'"));
                    Assert.Equal(0, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Ghost'"));
                }
                // The project's preview image file must have been written.
                Assert.True(File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
                // The view the export named is the home view; the camera looks along +Y of Rhino (the scene's -Z).
                var home = back.HomeViewPoint.sViewPoint;
                Assert.Equal("Perspective", home.name);
                Assert.True(home.camera.forward.z < 0);
            }
        }
    
        [Fact]
        public void Command_OpensTheExportPanel()
        {
            // RunScript returns true when the command ran; the visible panel afterwards shows the
            // command opened it.
            Assert.True(host.Run(() => RhinoApp.RunScript("EvvirelExport", false)));
            Assert.True(Rhino.UI.Panels.IsPanelVisible(Evvirel.EvvirelPanelHost.PanelId));
        }

        [Fact]
        public void ViewsRequest_ListsTheDocumentsViews()
        {
            host.Run(() => House(Path.Combine(host.WorkingFolder, "views.3dm")));
            // Asked of the plug-in directly through the mirror, as the service forwards a request;
            // the answer is read as a list of views.
            var views = ExportNightViewsAndWorksets.Deserialize(host.Ask("rpcRequestGetViews", null));
            Assert.Equal(new[] { "Top", "Perspective" }, views.views.Select(v => v.name));
        }

        [Fact]
        public void Export_OfAnEmptyDocument_AnswersNoData()
        {
            var args = host.PrepareExport("rhino-empty", "empty.3dm", new ExportParams { model3d = true, view = "Top" });
            // A document with one view but no objects.
            host.Run(() => RhinoDoc.CreateHeadless(null).Views.Add("Top", DefinedViewportProjection.Top, new Rectangle(0, 0, 10, 10), false));

            // Sends rpcExport straight to the plug-in, without the panel's request.
            var answer = host.Export(args);

            // A scene without objects is answered with NoData and this message rather than with
            // Error.
            Assert.Equal((int)amazon.lib.Result.NoData, answer.res);
            Assert.Equal("The scene hasn't any meshes", answer.error_message);
        }

        [Fact]
        public void Export_WithAnUnreadableRequest_AnswersTheErrorAndLeavesTheNextExportFree()
        {
            // A few bytes that do not read as ExportArgs.
            var answer = host.Export(new byte[] { 0x0A, 0x10, 0x01 });
            Assert.Equal((int)amazon.lib.Result.Error, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));

            // A full export right after the failed one must still succeed, showing the failure
            // left nothing that blocks the next export.
            var args = host.PrepareExport("rhino-after-error", "after.3dm", new ExportParams { model3d = true, view = "Perspective" });
            host.Run(() => House(Path.Combine(host.WorkingFolder, "after.3dm")));
            Assert.Equal(0, host.Export(args).res);
        }
    }
}
