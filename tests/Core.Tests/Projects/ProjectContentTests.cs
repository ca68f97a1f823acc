/*
 * Exercises a project's content on new projects in temporary folders. Sheets and user viewpoints
 * are added and listed. Property and viewer databases are built by hand with SQLite and read
 * through the project's scene property readers. A camera track's duration is derived from its
 * stream, ScenesMerger matches a CAD's scene tree to merge data, and VIMPROJ saves an export into
 * a zip project. Several tests insert Content or DocumentContent rows directly, tied to the
 * current project revision, so the project API finds data it did not write itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ralveto.db;
using SQLite;
using Xunit;

namespace Core.Tests.Projects
{
    // C4: sheets, viewpoints, CAD models, scene properties and scene merging of a project; VIMPROJ.
    public class ProjectContentTests
    {
        [Fact]
        public void Sheet_IsCopiedIntoTheProjectAndListed()
        {
            var dir = TestDir.Create();
            string pdf = Path.Combine(dir, "A101.pdf"), png = Path.Combine(dir, "A101.png");
            File.WriteAllText(pdf, "%PDF-1.4 ground floor");
            File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71 });
            using (var prj = ProjectTests.NewProject(dir))
            {
                // The listing below must give back this sheet's UUID, its path, page 2 and
                // rotation 90.
                var sheet = prj.AddSheet(new List<string> { "Sheets", "A101" }, png, pdf, DocumentContentSubType.sheet_pdf, 2, "ground floor", 90, "B");

                var listed = prj.GetListSheets().Single();
                Assert.Equal(sheet.UUID, listed.UUID);
                Assert.Equal(new[] { "Sheets", "A101" }, listed.path);
                Assert.Equal(2, listed.PageNumber);
                Assert.Equal(90, listed.Rotation);
                // The body's item at index 1 is the project's copy of the PDF, read back with its
                // text.
                Assert.Equal("%PDF-1.4 ground floor", File.ReadAllText(listed.Body.FullLocalPathByIndex(1)));
                // The same call with the sheet_tiles subtype returns null.
                Assert.Null(prj.AddSheet(new List<string> { "Sheets", "A102" }, png, pdf, DocumentContentSubType.sheet_tiles, 1, null, 0, null));
            }
        }

        [Fact]
        public void UserViewPoint_IsStoredAndListed()
        {
            var dir = TestDir.Create();
            using (var prj = ProjectTests.NewProject(dir))
            {
                var camera = new vim.CameraTransform { position = new vim.Vector3(1, 2, 3), forward = new vim.Vector3(0, 0, 1), up = new vim.Vector3(0, 1, 0), fov = 60 };
                var vp = new vim.SViewPoint { guid = Guid.NewGuid().ToString(), name = "Entrance", camera = camera, sheetPosition = vim.Vector3.zero };

                Assert.NotNull(prj.AddUserViewPoint(new List<string> { "Views", "Entrance" }, vp));

                var listed = prj.GetViewPoints().Single();
                Assert.Equal(vp.guid, listed.UUID);
                Assert.Equal(new[] { "Views", "Entrance" }, listed.path);
                // An empty path makes AddUserViewPoint return null.
                Assert.Null(prj.AddUserViewPoint(new List<string>(), vp));
            }
        }

        [Fact]
        public void ViewerSceneProps_ReadPropertiesAndFindIfcGuids()
        {
            var dir = TestDir.Create();
            using (var prj = ProjectTests.NewProject(dir))
            {
                string folder = prj.CurrentBranchFolderPath();
                // Object 7 has its own name; its parent property set 9 holds the material.
                using (var db = new SQLiteConnection(Path.Combine(folder, "props.db"), true))
                {
                    // InitTables creates the version 3 property tables.
                    ralveto.db.Utils.InitTables(db, PropVer.v3, null);
                    // Stores a string under its hash in StringsDictionary and returns the hash as
                    // the id. InsertOrReplace lets the same string be stored again, since it maps
                    // to the same row.
                    uint S(string v) { var h = vim.Hash.Int(v); db.InsertOrReplace(new StringsDictionary { Id = h, Value = v }); return h; }
                    // Each PropertyKeysValues3 row is a group, key and value triple of string ids,
                    // and a Properties row links a property set id to such a row.
                    db.Insert(new PropertyKeysValues3 { Id = 1, GroupKeyId = S("General"), KeyId = S("Name"), ValueId = S("Wall") });
                    db.Insert(new PropertyKeysValues3 { Id = 2, GroupKeyId = S("Identity"), KeyId = S("Material"), ValueId = S("Steel") });
                    db.Insert(new Properties { PropId = 7, gkvId = 1 });
                    db.Insert(new Properties { PropId = 9, gkvId = 2 });
                    // Object 7 has parent set 9, so reading object 7 yields both Name and
                    // Material.
                    db.Insert(new ObjectPropertiesHierarchy { Id = 7, ParentProperties = 9 });
                }
                var ifcGuid = Guid.NewGuid();
                using (var db = new SQLiteConnection(Path.Combine(folder, "viewer.db"), true))
                {
                    db.CreateTable<ralveto.viewer.db.ObjectsInSceneHierarchy>();
                    ulong low, high;
                    // The IFC GUID is split into two 64-bit halves, which are stored as signed
                    // longs.
                    ralveto.Utils.IntsFromGuid(ifcGuid, out low, out high);
                    db.Insert(new ralveto.viewer.db.ObjectsInSceneHierarchy { EvvirelId = 42, IfcGuid1 = (long)low, IfcGuid2 = (long)high, AuthoringToolId = "W-1" });
                }
                // scene 0: properties and (no) user properties, then the viewer database
                var files = new vim.ItemsLocation { items = new List<vim.ItemLocation> {
                    ralveto.Utils.LocalItemLocation("props.db", folder), new vim.ItemLocation(), ralveto.Utils.LocalItemLocation("viewer.db", folder) } };
                // The Content row points at the three files through the serialized ItemsLocation
                // and belongs to the current revision.
                prj.sqliteConnection.Insert(new Content { uuid = "props", content_type = ContentType.v_scene_property,
                    location = vim.ItemsLocation.SerializeToBytes(files), project_revision_id = prj.currentProjectRev.id });

                var data = new vim.ObjectDescripData();
                Assert.True(prj.ViewerSceneOpenProps().GetProperties(new vim.ObjectPropertyDef { DB_SceneIndex = 0, DB_PropsId = 7 }, data, true));
                // The descriptions are sorted, so the check does not depend on the order in which
                // they come back.
                Assert.Equal(new[] { "General/Name=Wall", "Identity/Material=Steel" }, data.descriptions.Select(d => d.group + "/" + d.key + "=" + d.value).OrderBy(s => s));

                // FindByIfcGuid runs between the Begin call and the End call on the same props
                // object.
                var props = prj.Prj4_ViewerScenePropsBeginFindByIfcGuid();
                long id;
                string authoringId;
                // The GUID stored above is found with EvvirelId 42 and authoring id W-1, while a
                // new GUID returns false.
                Assert.True(props.FindByIfcGuid(ifcGuid, out id, out authoringId));
                Assert.Equal(42, id);
                Assert.Equal("W-1", authoringId);
                Assert.False(props.FindByIfcGuid(Guid.NewGuid(), out id, out authoringId));
                prj.Prj4_ViewerScenePropsEndIfcGuid(props);
            }
        }

        [Fact]
        public void Track_WhoseLastTimerIsAWholeNumber_KeepsItsDuration()
        {
            var dir = TestDir.Create();
            using (var prj = ProjectTests.NewProject(dir))
            {
                const string walk = "{\"cameraStream\":[{\"timer\":0,\"x\":1},{\"timer\":4,\"x\":2}]}";
                Assert.True(prj.Prj4_AddTrack("Walk", new MemoryStream(System.Text.Encoding.UTF8.GetBytes(walk)), new MemoryStream(new byte[] { 137, 80, 78, 71 }), null));
                // The last timer, 4, becomes a duration of 4000 ms.
                Assert.Equal(4000, prj.GetTracks().Single().body.DurationMS);
            }
        }

        /// <summary>
        /// Builds a tree node for one scene file with an empty child list.
        /// </summary>
        static vim.VimedTreeNode Scene(string file, ulong id, string cadModelId = null) =>
            new vim.VimedTreeNode { source_id = file, unique_id = id, cad_model_id = cadModelId, childs = new List<vim.VimedTreeNode>() };

        [Fact]
        public void ScenesMerger_MatchesCadModelsWithTheScenesOfTheCad()
        {
            var dir = TestDir.Create();
            using (var prj = ProjectTests.NewProject(dir))
            {
                var cad = prj.Prj4_AddCad(new List<string> { "Models", "site.nwd" });
                var root = Scene(vim.VimedTreeNode.NavisRootNodeId, 1); // a Navisworks model: its scenes are its children
                root.childs.Add(Scene("house.rvt", 11, "m-house"));
                root.childs.Add(Scene("garage.rvt", 12));
                // The link DocumentContent stores the scene tree for the CAD under the current
                // revision, and the CAD is fetched again after the insert.
                prj.sqliteConnection.Insert(new DocumentContent { uuid = "link", document_id = cad.id, type = DocumentContentType.link,
                    location = vim.LinkLocation.SerializeToBytes(new vim.LinkLocation { root = root }), project_revision_id = prj.currentProjectRev.id });
                cad = prj.Prj4_GetCads().Single();
                // Three models to place: garage by its file name, other.rvt only through its cad
                // model id m-house, and shed, which has no scene.
                var models = new vim.CadMergeData { models = new List<vim.CadModelMergeData> {
                    new vim.CadModelMergeData { file_name = "garage.rvt" },
                    new vim.CadModelMergeData { file_name = "other.rvt", cad_model_id = "m-house" },
                    new vim.CadModelMergeData { file_name = "shed.rvt" } } };

                var merger = new vim.ScenesMerger(cad, models, false);
                merger.Merge();

                Assert.False(merger.HasUnmatched);
                // garage gets node 12, other.rvt gets house's node 11 through the id despite its
                // file name, and shed gets 0. traverse_index is the child position, 1 for garage
                // and 0 for house, and -1 when nothing matched.
                Assert.Equal(new ulong[] { 12, 11, 0 }, models.models.Select(m => m.unique_id));
                Assert.Equal(new[] { 1, 0, -1 }, models.models.Select(m => m.traverse_index));
            }
        }

        [Fact]
        public void Vimproj_SavesAnExportIntoItsProjectFile()
        {
            var dir = TestDir.Create();
            string export = Path.Combine(dir, "tower.vim");
            File.WriteAllText(export, "scene");
            // The first export carries a site location and is saved with the flag set to true.
            var first = new VIMPROJ(export, Guid.NewGuid(), null, "doc-1") { SiteLocation = new vim.SiteLocation { PlaceName = "Oslo", Latitude = 59.9 } };
            first.SaveFileToProject("/cad/tower.rvt", true, null, null, null);
            // A second export of the same source file uses document id doc-2 and the flag false.
            new VIMPROJ(export, Guid.NewGuid(), null, "doc-2").SaveFileToProject("/cad/tower.rvt", false, null, null, null);

            List<string> last, sameSource;
            // Both saves went into the single project 'tower', which GetProjectList also reports
            // as the last one and as the one with the same source.
            Assert.Equal(new[] { "tower" }, VIMPROJ.GetProjectList(dir, "tower.rvt", "doc-2", out last, out sameSource));
            Assert.Equal(new[] { "tower" }, last);
            Assert.Equal(new[] { "tower" }, sameSource);
            using (var prj = Project.OpenZIP(first.ToFilePath))
            {
                // The project still keeps doc-1 as its main scene source after the second save.
                Assert.Equal("doc-1", prj.Params.mainSceneSourceId);
                DateTime date;
                // The site location was written into the project's settings file.
                using (var settings = prj.GetFileStream(".jalrinex/settings", out date))
                    Assert.Contains("Oslo", new StreamReader(settings).ReadToEnd());
            }
        }
    }
}
