/*
 * Drives Tekla Structures with the plug-in loaded and joined to the service, then checks what its
 * actions and requests leave behind. TeklaHost is a collection fixture, so one host serves every
 * test in the "tekla" collection. Its model, registry and plug-in state carry over from one test
 * to the next. Most tests build a model on the host through host.Run, prepare a project revision
 * with PrepareExport and press the plug-in's export button through ExportBy. They then open the
 * project and read the scene definition, the .vimexp geometry and the SQLite strings database. The
 * other tests call the plug-in's requests through host.Ask and check the deserialized answers.
 */
using System;

using System.IO;
using System.Linq;
using DorviLin;
using HostPlugins.Tests;
using SQLite;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using vim;
using Xunit;
using View = Tekla.Structures.Model.UI.View;
using Point = Tekla.Structures.Geometry3d.Point;
using Color = Tekla.Structures.Model.UI.Color;
using Bitmap = System.Drawing.Bitmap;

namespace TeklaPlugin.Tests
{
    /// <summary>Tekla Structures with the Evvirel plug-in (007: TalbeRexExport) run once, joined to the service.</summary>
    public class TeklaHost : Service
    {
        /// <summary>
        /// The plug-in is made once with action None, so it loads and joins without acting.
        /// WaitJoined holds the fixture until the join is done, so no test asks before the link is
        /// up.
        /// </summary>
        public TeklaHost() : base(AppType.Tekla)
        {
            Run(() => new Evvirel.TalbeRexExport(new Evvirel.TalbeRexExport.StructuresData { action = (int)TalbeRex.UserAction.None }));
            WaitJoined();
        }

        /// <summary>The plug-in's button with the action its dialog chose, as Tekla runs it.</summary>
        public bool RunPlugin(TalbeRex.UserAction action)
        {
            // The plug-in runs with an empty input list, and Run passes back its bool result.
            return Run(() => new Evvirel.TalbeRexExport(new Evvirel.TalbeRexExport.StructuresData { action = (int)action }).Run(new System.Collections.Generic.List<Tekla.Structures.Plugins.InputDefinition>()));
        }

        protected override void Unload()
        {
            Evvirel.TeklaPlugin.Instance.doShutdown();
        }
    }

    /// <summary>
    /// xUnit makes one TeklaHost for this collection, hands it to each TeklaTests instance and runs
    /// the collection's tests one at a time.
    /// </summary>
    [CollectionDefinition("tekla")]
    public class TeklaCollection : ICollectionFixture<TeklaHost> { }

    [Collection("tekla")]
    public class TeklaTests
    {
        readonly TeklaHost host;
        public TeklaTests(TeklaHost host) { this.host = host; }

        /// <summary>
        /// A frame: a concrete column and a red steel beam on it (with a user attribute), a grid of two
        /// by two lines on two levels, a second phase, a perspective view, the model's thumbnail.
        /// </summary>
        static View Frame(string folder)
        {
            // Each call opens a new model named frame under folder. The 64 by 48 thumbnail goes
            // into that model's folder, and the export test later expects a project thumbnail
            // file.
            Assert.True(new ModelHandler().CreateNewSingleUserModel("frame", folder));
            using (var thumb = new Bitmap(64, 48))
                thumb.Save(Path.Combine(folder, "frame", "thumbnail.png"), System.Drawing.Imaging.ImageFormat.Png);
            // The user property is defined in the catalog before the column uses it. It is set
            // after Insert, once the column exists in the model.
            CatalogHandler.DefineUserProperty("FIRE_RATING", PropertyTypeEnum.TYPE_STRING);
            var column = new Beam(new Point(0, 0, 0), new Point(0, 0, 3000)) { Name = "COLUMN", Type = Beam.BeamTypeEnum.COLUMN };
            column.Profile.ProfileString = "400*400";
            column.Material.MaterialString = "C30/37";
            Assert.True(column.Insert());
            column.SetUserProperty("FIRE_RATING", "R60");
            var beam = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Name = "BEAM" };
            beam.Profile.ProfileString = "HEA500*300";
            beam.Material.MaterialString = "S355J2";
            Assert.True(beam.Insert());
            // Only the beam gets a temporary colour, red given as 1, 0, 0, so the export is
            // expected to write exactly one material.
            ModelObjectVisualization.SetTemporaryState(new System.Collections.Generic.List<ModelObject> { beam }, new Color(1, 0, 0));
            Assert.True(new Grid { CoordinateX = "0 6000", LabelX = "1 2", CoordinateY = "0 4000", LabelY = "A B", CoordinateZ = "0 3000" }.Insert());
            Assert.True(new Phase(2, "Roof").Insert());
            var view = new View { Name = "3D" };
            Assert.True(view.Insert());
            ViewHandler.ShowView(view);
            return view;
        }

        [Fact]
        public void ExportAction_WritesTheModelAsAProjectScene()
        {
            // The view named in the export parameters matches the view that Frame inserts.
            var args = host.PrepareExport("tekla-frame", "frame", new ExportParams { model3d = true, view = "3D" });
            host.Run(() => Frame(host.WorkingFolder));

            var answer = host.ExportBy(() => Assert.True(host.RunPlugin(TalbeRex.UserAction.Expor)), args);

            Assert.Equal(0, answer.res);
            // The plug-in's export request has to have reached the service before the project is
            // read back.
            host.WaitHeard("rpcRequestExport");
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("tekla-frame")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                // The cad's root link gives the path of its database, and the single .vimexp file
                // sits in the same folder.
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                var def = Service.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                // The column and the beam; the beam in its colour, under its material's name.
                Assert.Equal(2, def.mesh_blobs.count);
                var red = def.materials.Single();
                Assert.Equal("S355J2", red.name);
                // diffuse_color.x is the red channel, 1 as set by the temporary state.
                Assert.Equal(1f, red.diffuse_color.x);
                // Lines 1, 2, A and B, once for both levels, in feet.
                Assert.Equal(new[] { "1", "2", "A", "B" }, def.grids.Select(g => g.name).OrderBy(n => n));
                Assert.Equal(6000 / 304.8, def.grids.Single(g => g.name == "2").start.x, 3);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    // Each value is stored once in StringsDictionary, so the fire rating, the
                    // column's name and its material each count exactly 1.
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'R60'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'COLUMN'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'C30/37'"));
                }
                Assert.True(File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
                // The home viewpoint takes the name of the view given in the export parameters.
                Assert.Equal("3D", back.HomeViewPoint.sViewPoint.name);
            }
        }

        /// <summary>
        /// The sheets: the model's drawings are printed (Tekla's printer program) into the project as PDF
        /// sheets, found by their mark; the printer's options file is in the Evvirel installation.
        /// </summary>
        [Fact]
        public void ExportAction_PrintsTheDrawingsAsProjectSheets()
        {
            // The plug-in finds the printer's options file through the registry's Location value,
            // so a folder holding Bin/PdfPrintOptions.xml is made and named there.
            string install = Path.Combine(host.WorkingFolder, "Evvirel");
            Directory.CreateDirectory(Path.Combine(install, "Bin"));
            File.WriteAllText(Path.Combine(install, "Bin", "PdfPrintOptions.xml"), "<PdfPrintOptions />");
            const string key = @"SOFTWARE\Daltalia LLC\Evvirel4";
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
                k.SetValue("Location", install);
            try
            {
                var args = host.PrepareExport("tekla-sheets", "frame", new ExportParams { model3d = true, view = "3D", sheets = true, all_sheets = true });
                host.Run(() =>
                {
                    Frame(host.WorkingFolder);
                    // A-1 is the mark that GetSheet uses to look up the sheet after the export.
                    var drawing = new Tekla.Structures.Drawing.Drawing { Mark = "A-1", Name = "Frame", Title1 = "Elevation" };
                    drawing.AddView(new Tekla.Structures.Drawing.View { Width = 400, Height = 200, Origin = new Point(100, 100, 0) });
                    drawing.Insert();
                });

                var answer = host.ExportBy(() => Assert.True(host.RunPlugin(TalbeRex.UserAction.Expor)), args);

                Assert.Equal(0, answer.res);
                using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("tekla-sheets")))
                {
                    back.Prj4_SelectRevisonById(args.project_revision_id);
                    var sheet = back.GetSheet("A-1");
                    Assert.NotNull(sheet);
                    // A PDF file starts with the five characters %PDF-.
                    Assert.Equal("%PDF-", File.ReadAllText(sheet.LocalPath).Substring(0, 5));
                }
            }
            finally
            {
                // The value is removed even when an assertion fails, because the registry outlives
                // this test in the shared host.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, true))
                    k?.DeleteValue("Location", false);
            }
        }

        [Fact]
        public void ViewsRequest_ListsThePerspectiveViews()
        {
            host.Run(() =>
            {
                Frame(host.WorkingFolder);
                // A plan view is added beside the perspective 3D view, and only 3D is expected in
                // the answer.
                new View { Name = "Plan", DisplayType = View.DisplayOrientationType.PlaneView }.Insert();
            });
            var views = ExportNightViewsAndWorksets.Deserialize(host.Ask("rpcRequestGetViews", null));
            Assert.Equal(new[] { "3D" }, views.views.Select(v => v.name));
        }

        /// <summary>The issue tracker and new issue actions ask the service for the viewer linked to the model (none runs here).</summary>
        [Fact]
        public void IssueActions_AskForTheLinkedViewer()
        {
            host.Run(() => Frame(host.WorkingFolder));
            // The issue tracker action asks the service for the linked viewer, and the test waits
            // until that request is heard.
            Assert.True(host.RunPlugin(TalbeRex.UserAction.IssueTracker));
            host.WaitHeard("rpcRequestLinkViewer");
            // Answered after the link answer (no viewer) reached the plug-in: an action while the link is asked is held, not asked again.
            host.Ask("rpcRequestProcessMemory", null);
            // The new issue action, started once the first link answer is in, sends a link request
            // of its own.
            Assert.True(host.RunPlugin(TalbeRex.UserAction.NewIssue));
            host.WaitHeard("rpcRequestLinkViewer");
        }

        [Fact]
        public void IssueShown_TurnsTheViewToItsCamera()
        {
            var view = host.Run(() => Frame(host.WorkingFolder));
            // The camera is in the viewer's feet and axes: position (-10, 5, -20), looking along
            // -z with y up.
            var marker = new SMarker
            {
                GUID = Guid.NewGuid(),
                camera = new SMarker.CameraTransform
                {
                    position = new vim.Vector3 { x = -10, y = 5, z = -20 },
                    forward = new vim.Vector3 { x = 0, y = 0, z = -1 },
                    up = new vim.Vector3 { x = 0, y = 1, z = 0 },
                },
            };

            var answer = SMarkerApi.Deserialize(host.Ask("rpcRequestMarker", SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MARKER_VIEW, marker = marker })));

            Assert.Equal(0, answer.result);
            // The view's camera is read on the host thread, after the marker request has turned
            // it.
            var cam = host.Run(() => { var c = new ViewCamera { View = view }; c.Select(); return c; });
            // Back in the model's millimetres and axes: the viewer's (x, y, z) feet is the model's (-x, -z, y).
            Assert.Equal(10 * 304.8, cam.Location.X, 3);
            Assert.Equal(20 * 304.8, cam.Location.Y, 3);
            Assert.Equal(5 * 304.8, cam.Location.Z, 3);
            // Forward (0, 0, -1) maps to (0, 1, 0), so the direction's y is 1.
            Assert.Equal(1, cam.DirectionVector.Y, 6);
        }

        [Fact]
        public void Export_WithNoModelOpen_AnswersTheHostError()
        {
            var args = host.PrepareExport("tekla-closed", "closed", new ExportParams { model3d = true, view = "3D" });
            // With the model closed, the export has no model to read and the answer carries
            // Result.CAD.
            host.Run(() => new ModelHandler().Close());

            var answer = host.Export(args);

            Assert.Equal((int)amazon.lib.Result.CAD, answer.res);
        }

        [Fact]
        public void Export_WithAnUnreadableRequest_AnswersAConflict()
        {
            // These bytes are not a readable export request, and the answer is -3 with a non-empty
            // error message.
            var answer = host.Export(new byte[] { 0x0A, 0x10, 0x01 });
            Assert.Equal(-3, answer.res);
            Assert.False(string.IsNullOrEmpty(answer.error_message));
        }

        /// <summary>A round column (a profile with no box solid here) is drawn as two crossed strips with a width in plan, not as a line.</summary>
        [Fact]
        public void ExportAction_DrawsARoundColumnAsCrossedStrips()
        {
            // Only one column is inserted into the model named post, so the scene should hold a
            // single mesh.
            var args = host.PrepareExport("tekla-post", "post", new ExportParams { model3d = true, view = "3D" });
            host.Run(() =>
            {
                Assert.True(new ModelHandler().CreateNewSingleUserModel("post", host.WorkingFolder));
                using (var thumb = new Bitmap(64, 48))
                    thumb.Save(Path.Combine(host.WorkingFolder, "post", "thumbnail.png"), System.Drawing.Imaging.ImageFormat.Png);
                var column = new Beam(new Point(0, 0, 0), new Point(0, 0, 3000)) { Name = "POST", Type = Beam.BeamTypeEnum.COLUMN };
                column.Profile.ProfileString = "D400";
                column.Material.MaterialString = "C30/37";
                Assert.True(column.Insert());
                var view = new View { Name = "3D" };
                Assert.True(view.Insert());
                ViewHandler.ShowView(view);
            });

            var answer = host.ExportBy(() => Assert.True(host.RunPlugin(TalbeRex.UserAction.Expor)), args);

            Assert.Equal(0, answer.res);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("tekla-post")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                string path = Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single();
                var def = Service.ReadSceneDef(path);
                Assert.Equal(1, def.mesh_blobs.count);
                using (var br = new BinaryReader(File.OpenRead(path)))
                {
                    // The mesh's description (its blob), then at its storage offset: the indexes, then x, y, z of each point.
                    br.BaseStream.Position = def.mesh_blobs.offset;
                    // The blob begins with its length as an Int32, followed by that many bytes of
                    // MeshDesc.
                    var mesh = vimexp.MeshDesc.Deserialize(br.ReadBytes(br.ReadInt32()));
                    br.BaseStream.Position = mesh.storage.offset;
                    // The index count comes first, and each index is a 4-byte Int32 that is
                    // skipped.
                    int indexes = br.ReadInt32();
                    br.BaseStream.Position += 4 * indexes;
                    // A count of floats follows, and the floats are read as x, y, z triples.
                    var xyz = Enumerable.Range(0, br.ReadInt32()).Select(i => br.ReadSingle()).ToArray();
                    // Every third value from 0 is an x and every third from 2 is a z. By the axis
                    // mapping in the camera test, these are the model's plan axes.
                    var xs = xyz.Where((v, i) => i % 3 == 0).ToArray();
                    var zs = xyz.Where((v, i) => i % 3 == 2).ToArray();
                    // A spread in both x and z shows that the strips cross with a width in plan,
                    // where a vertical line would have no spread in either.
                    Assert.True(xs.Max() - xs.Min() > 0);
                    Assert.True(zs.Max() - zs.Min() > 0);
                }
            }
        }
    }
}
