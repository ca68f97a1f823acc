using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using SQLite;
using vim;
using Xunit;

namespace NavisPlugin.Tests
{
    /// <summary>The model export: the export button on a model built here, read back from the project.</summary>
    [Collection("navis")]
    public class ExportTests
    {
        readonly Host host;
        public ExportTests(Host host) { this.host = host; }

        /// <summary>The clash model (a Revit and an IFC file), looked at from the south-east, with a saved view in a folder and a lamp.</summary>
        static void Model()
        {
            ClashTests.Model();
            var doc = Application.MainDocument;
            doc.CurrentViewpoint.CopyFrom(new Viewpoint { Position = new Point3D(10, -10, 5) });
            var folder = new FolderItem("Coordination");
            folder.Children.Add(new SavedViewpoint(new Viewpoint { Position = new Point3D(0, -20, 2) }) { DisplayName = "South" });
            doc.SavedViewpoints.RootItem.Children.Add(folder);
            var lights = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.Lights;
            lights.Clear();
            lights.Add(new Autodesk.Navisworks.Api.Interop.ComApi.InwOaPointLight { ObjectName = "Lamp", Position = new Autodesk.Navisworks.Api.Interop.ComApi.InwLPos3f(2, 0, 3) });
        }

        [Fact]
        public void ExportButton_WritesEachFileAsAScene_WithPropertiesViewpointsAndPreview()
        {
            var args = host.PrepareExport("site", "site.nwf", new ExportParams { model3d = true, views = true });
            host.Run(() => Model());

            var answer = host.ExportByButton(args);

            Assert.True(answer.res == 0, answer.res + ": " + answer.error_message);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("site")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string scenes = Path.GetDirectoryName(Path.GetDirectoryName(cad.property.FullLocalPathByIndex(cad.link.root.index)));
                // One scene per file, each with its item's box (12 triangles) and its grey material.
                var defs = Directory.GetFiles(scenes, "*.vimexp", SearchOption.AllDirectories).Select(ReadSceneDef).ToList();
                Assert.Equal(2, defs.Count);
                Assert.All(defs, d => Assert.Equal(1, d.mesh_blobs.count));
                Assert.All(defs, d => Assert.Contains(d.materials, m => System.Math.Abs(m.diffuse_color.x - 0.5f) < 1e-3));
                // The items' names and properties are in the scenes' property databases.
                var names = Directory.GetFiles(scenes, "*.vimexp", SearchOption.AllDirectories)
                    .SelectMany(f => Directory.GetFiles(Path.GetDirectoryName(f), "*.db")).Where(f => Path.GetFileName(f) != "vimexp.db")
                    .SelectMany(Strings).ToList();
                Assert.Contains("Duct", names);
                Assert.Contains("Beam", names);
                Assert.Contains("Ducts", names);
                Assert.Contains("Lamp", names);
                Assert.True(File.Exists(back.Prj4_GetTrumbUrlOrFilePath()));
                // The current view is the home view; the saved one is kept under its folder.
                Assert.Equal("current view", back.HomeViewPoint.sViewPoint.name);
                // A saved view's id is its name and folders.
                var south = back.GetViewPoint("SouthCoordination").sViewPoint;
                Assert.Equal("South", south.name);
                Assert.Contains("Coordination", south.path);
            }
        }

        [Fact]
        public void ExportButton_GivesAViewLookingStraightDownAnUpVector()
        {
            var args = host.PrepareExport("plan", "site.nwf", new ExportParams { model3d = true });
            // A new document's view looks straight down, as a plan view does.
            host.Run(() => ClashTests.Model());

            Assert.Equal(0, host.ExportByButton(args).res);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("plan")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var up = back.HomeViewPoint.sViewPoint.camera.upBind;
                Assert.Equal(1, up.x * up.x + up.y * up.y + up.z * up.z, 3);
            }
        }

        static string[] Strings(string db)
        {
            using (var c = new SQLiteConnection(db, SQLiteOpenFlags.ReadOnly, true))
                return c.Query<Row>("SELECT Value FROM StringsDictionary").Select(r => r.Value).ToArray();
        }

        class Row { public string Value { get; set; } }

        /// <summary>The scene definition from the trailer of a .vimexp (header offset in the last 8 bytes).</summary>
        static vimexp.SceneDef ReadSceneDef(string path)
        {
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                br.BaseStream.Seek(-8, SeekOrigin.End);
                br.BaseStream.Position = br.ReadInt64();
                Assert.Equal("VXP2", new string(br.ReadChars(4)));
                br.ReadInt32();
                int versions = br.ReadInt32();
                br.BaseStream.Position += versions * 4;
                return vimexp.SceneDef.Deserialize(br.ReadBytes(br.ReadInt32()));
            }
        }
    }
}
