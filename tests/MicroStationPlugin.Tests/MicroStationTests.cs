/*
 * End-to-end tests that drive a MicroStation session with the add-in loaded and check what reaches
 * a project. MicroStationHost loads the add-in once, waits until it joins the service, and the
 * xUnit collection fixture shares that one instance among all the tests. Tower builds the design
 * each test needs and opens it in the session. The tests then issue a keyin or an RPC through the
 * host and check the answer. Export results are read back from the project, and the view and
 * marker answers are checked against the session state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using DorviLin;
using HostPlugins.Tests;
using SQLite;
using vim;
using Xunit;

namespace MicroStationPlugin.Tests
{
    /// <summary>MicroStation with the Evvirel add-in (028: Evvirel.AddIn) loaded once (mdl load), joined to the service.</summary>
    public class MicroStationHost : Service
    {
        /// <summary>
        /// Construction blocks until the add-in has loaded and joined the service, so every test
        /// starts with a connected add-in.
        /// </summary>
        public MicroStationHost() : base(AppType.MicroStation)
        {
            Run(() => Session.Instance.Keyin("mdl load MicroStationPlugin"));
            WaitJoined();
        }

        /// <summary>
        /// Ends the service client's singleton when the host is unloaded.
        /// </summary>
        protected override void Unload()
        {
            ServiceClient.Singleton.End();
        }
    }

    /// <summary>
    /// xUnit creates one MicroStationHost for every test class in the "microstation" collection and
    /// disposes it after the last of them.
    /// </summary>
    [CollectionDefinition("microstation")]
    public class MicroStationCollection : ICollectionFixture<MicroStationHost> { }

    [Collection("microstation")]
    public class MicroStationTests
    {
        readonly MicroStationHost host;
        public MicroStationTests(MicroStationHost host) { this.host = host; }

        /// <summary>
        /// A tower in metres (1000 units of resolution each): a red column on level Columns, an attached site file
        /// with its ground, a view group with one view, a named view clipped by a solid, an A3 sheet.
        /// </summary>
        static DgnFile Tower(string folder)
        {
            // The ground lives in a separate file so that the tower can reference it. It spans
            // −5000..5000 in x and y, a 10 m square, and is 0.5 m deep.
            var site = new DgnFile(Path.Combine(folder, "site.dgn"));
            var ground = site.CreateModel("Site", DgnModelType.Normal, true);
            var g = ground.AddElement(new DisplayableElement { ElementType = MSElementType.Solid, LevelId = site.Levels.CreateLevel("Ground").LevelId });
            g.Facets.Add(PolyfaceHeader.Box(new DPoint3d(-5000, -5000, -500), new DPoint3d(5000, 5000, 0)));

            var file = new DgnFile(Path.Combine(folder, "tower.dgn"));
            var model = file.CreateModel("Default", DgnModelType.Normal, true);
            model.Info.Description = "Tower block";
            var column = model.AddElement(new DisplayableElement
            {
                ElementType = MSElementType.Solid, TypeName = "Solid", LevelId = file.Levels.CreateLevel("Columns").LevelId,
                Symbology = new ElementMatSymbology { FillColorTBGR = 0x000000FF, IsFilled = true },
            });
            // At 1000 units per metre, the column is 1 m × 1 m × 3 m high.
            column.Facets.Add(PolyfaceHeader.Box(new DPoint3d(0, 0, 0), new DPoint3d(1000, 1000, 3000)));
            // This 2 m cube is not just geometry: the named view uses it as its clip volume.
            var clip = model.AddElement(new DisplayableElement { ElementType = MSElementType.Solid, TypeName = "Clip" });
            clip.Facets.Add(PolyfaceHeader.Box(new DPoint3d(0, 0, 0), new DPoint3d(2000, 2000, 2000)));
            model.Attach(ground, site.GetFileName(), "site").MasterOrigin = new DPoint3d(0, 0, -100);

            // The view group's first view becomes the home view, exported by the name "Views:1".
            var group = file.GetViewGroups().Add(new ViewGroup { Name = "Views", RootModel = model });
            var top = group.OpenView(0);
            // With the eye 20000 units above the target, the view looks straight down on the
            // column.
            top.Eye = new DPoint3d(500, 500, 20000);
            top.Target = new DPoint3d(500, 500, 0);
            var north = new NamedView { Name = "North" };
            // The clip only takes effect when the element id is set and the view flag leaves clip
            // volumes on.
            north.ViewInfo.ClipElementId = (ulong)clip.ElementId;
            north.ViewInfo.GetGeometryInformation().ViewFlags.NoClipVolume = false;
            file.NamedViews.Add(north);

            // 420000 × 297000 units is 420 × 297 mm, the size of an A3 sheet.
            var sheet = file.CreateModel("S1", DgnModelType.Sheet, false);
            sheet.Info.SheetDefinition = new SheetDefinition { Width = 420000, Height = 297000 };
            sheet.Attach(model, file.GetFileName(), "Plan");
            // The tower file is opened in the session so that the export keyin acts on it.
            Session.Instance.OpenDesignFile(file.GetFileName());
            return file;
        }

        [Fact]
        public void ExportKeyin_ThenTheShareGuiRequest_WritesTheModelItsViewsAndSheetsIntoTheProject()
        {
            var args = host.PrepareExport("microstation-tower", "tower.dgn",
                new ExportParams { model3d = true, views = true, view = "Views : 1", sheets = true, all_sheets = true, string_sheets = new List<string>() });
            var file = host.Run(() => Tower(host.WorkingFolder));

            // ExportBy issues the keyin and returns the answer the add-in sends for the prepared
            // request.
            var answer = host.ExportBy(() => host.Run(() => Session.Instance.Keyin("EVVIREL EXPORT")), args);

            Assert.Equal(0, answer.res);
            // The add-in must also have sent its export request to the service.
            host.WaitHeard("rpcRequestExport");
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("microstation-tower")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                var def = Service.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                // The column, the clip solid and the attached ground; the column in its fill colour.
                Assert.Equal(3, def.mesh_blobs.count);
                var red = def.materials.Single(m => m.name == "Color 0000FF");
                Assert.Equal(1f, red.diffuse_color.x);
                Assert.Equal(0f, red.diffuse_color.y);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Columns'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Tower block'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'site'"));
                }
                // The group's view (home) and the named view with its clip volume's six planes.
                Assert.Equal("Views:1", back.HomeViewPoint.sViewPoint.name);
                // The clip cube has six faces, each becoming one section plane.
                Assert.Equal(6, back.GetViewPoint("North").sViewPoint.sections.planes.Count);
                // A sheet's id is its file's path, a "|" and the sheet model's name.
                var sheet = back.GetSheet(file.GetFileName() + "|S1");
                // The sheet is stored as a PDF, checked by the file's first five characters.
                Assert.Equal("%PDF-", File.ReadAllText(sheet.LocalPath).Substring(0, 5));
                Assert.True(File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
            }
        }

        /// <summary>A named view's clip solid goes out as three slabs (opposite planes), each as thick as the solid: none is turned inside out.</summary>
        [Fact]
        public void ExportKeyin_NamedViewClippedBySolid_KeepsTheSolidInside()
        {
            var args = host.PrepareExport("microstation-clip", "tower.dgn", new ExportParams { model3d = true, views = true, view = "Views : 1" });
            host.Run(() => Tower(host.WorkingFolder));
            Assert.Equal(0, host.ExportBy(() => host.Run(() => Session.Instance.Keyin("EVVIREL EXPORT")), args).res);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("microstation-clip")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                // Each plane is paired with the one whose normal is its exact negation; Single
                // throws if a plane has no opposite or more than one.
                var planes = back.GetViewPoint("North").sViewPoint.sections.planes;
                foreach (var p in planes)
                {
                    var opposite = planes.Single(q => q.normalBind.x == -p.normalBind.x && q.normalBind.y == -p.normalBind.y && q.normalBind.z == -p.normalBind.z);
                    // A positive sum of the two distances keeps a slab of positive thickness
                    // between each pair.
                    Assert.True(p.distBind + opposite.distBind > 0);
                }
            }
        }

        /// <summary>An issue shown back: the active view turns to its camera (scene axes back to the design's, in units of resolution).</summary>
        [Fact]
        public void IssueShown_TurnsTheActiveViewToItsCamera()
        {
            host.Run(() => Tower(host.WorkingFolder));
            // The camera is in scene axes and metres. The assertions pin the mapping: design X =
            // −x × 1000, Y = −z × 1000 and Z = y × 1000, so (−5, 1.6, 10) becomes (5000, −10000,
            // 1600).
            var marker = new SMarker
            {
                camera = new SMarker.CameraTransform
                {
                    position_bind = new Vector3d { x = -5, y = 1.6, z = 10 },
                    forward_bind = new Vector3 { x = 0, y = 0, z = -1 },
                    up = new Vector3 { x = 0, y = 1, z = 0 },
                    up_bind = new Vector3 { x = 0, y = 1, z = 0 },
                    fov = 45,
                },
            };
            var answer = SMarkerApi.Deserialize(host.Ask("rpcRequestMarker", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker })));

            Assert.Equal(0, answer.result);
            // View(-1) is the session's active view, which the marker request must have turned.
            var eye = host.Run(() => Session.Instance.View(-1).Eye);
            Assert.Equal(5000, eye.X, 6);
            Assert.Equal(-10000, eye.Y, 6);
            Assert.Equal(1600, eye.Z, 6);
        }

        /// <summary>The export dialog's views: each 3D view group's eight views, then the named views.</summary>
        [Fact]
        public void ViewsRequest_ListsTheGroupsViewsAndTheNamedViews()
        {
            host.Run(() => Tower(host.WorkingFolder));
            var views = ExportNightViewsAndWorksets.Deserialize(host.Ask("rpcRequestGetViews", null));
            // Eight entries "Views : 1" to "Views : 8" for the group's views, then the named view
            // "North", in that order.
            Assert.Equal(Enumerable.Range(1, 8).Select(i => "Views : " + i).Concat(new[] { "North" }), views.views.Select(v => v.name));
        }
    }
}
