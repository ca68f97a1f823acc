/*
 * Builds a scene archive by hand and registers it as a CAD's body in a local project, then checks
 * what the scene reader streams to an exporter's callbacks. The checks cover the order of calls,
 * the meshes with their materials, the objects with their placement and properties, and the
 * levels. Archive writes the bytes, AddBody attaches them to the revision an export prepared and
 * moves that import into the viewer branch, and Recorder logs the callbacks. Both tests swap the
 * global working folder for a test folder and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.db;
using vim;
using vimed;
using Xunit;

// The importers' tests make their input projects with these scene helpers.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Importers.Tests")]

namespace Core.Tests.Scenes
{
    // C2: scene archives (.vimed) of a local project and their property databases, streamed to an exporter's callbacks.
    public class ReaderTests
    {
        /// <summary>
        /// Logs the scene, count and end callbacks as text in call order and keeps each mesh,
        /// object and the level map. Every callback that returns a bool returns true, and group
        /// callbacks are not logged.
        /// </summary>
        class Recorder : IExporter
        {
            public List<string> calls = new List<string>();
            public List<MeshData> meshes = new List<MeshData>();
            public List<MeshObject> objects = new List<MeshObject>();
            public Dictionary<int, vimexp.Level> levels;
            public double scale;
            public bool IsCancel { get; set; }
            public bool haveToProcess(string scene_name) => true;
            public void OnSetObjectsCount(int count) => calls.Add("objects " + count);
            public void OnSetMeshCount(int count) => calls.Add("meshes " + count);
            public bool OnSceneBegin(SceneInst sceneInst, double unit_scale) { calls.Add("begin " + sceneInst.node.SceneName); scale = unit_scale; return true; }
            public bool OnSceneEnd(SceneInst sceneInst) { calls.Add("end"); return true; }
            public bool OnGroupBigin(ObjectDescripData props) => true;
            public bool OnGroupEnd() => true;
            public bool OnMeshData(MeshData mesh) { meshes.Add(mesh); return true; }
            public bool OnObject(MeshObject obj) { objects.Add(obj); return true; }
            public bool OnLevels(Dictionary<int, vimexp.Level> levels) { this.levels = levels; return true; }
        }

        static void WriteGuid(BinaryWriter w, vimexp.Guid id) => w.Write(id.ToByteArray());

        /// <summary>A scene archive as the reader expects it (version 43): magic, version, scene id, offset of its definition,
        /// project location, then the materials, meshes and object families that the definition points at.</summary>
        internal static byte[] Archive(ExportTests.House house, int units)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new[] { 'V', 'I', 'M', 'A' });
            w.Write((int)VimedInfo.Version);
            WriteGuid(w, vimexp.Guid.NewGuid());
            // Remembers where the eight-byte definition offset goes; it is written as zero now and
            // patched once the definition's position is known.
            long defOffsetAt = ms.Position;
            w.Write(0L);
            for (int i = 0; i < 4; i++) w.Write(0.0);

            // Each block's start is recorded in the definition just before its bytes are written.
            var def = new VimedSceneDef { units = units, blobs = new List<BlobDef>() };
            def.materials = new StorageDef { offset = ms.Position };
            w.Write(1);
            WriteGuid(w, house.Material);
            w.Write(1);                                   // record version
            // The name is a four-byte length followed by raw UTF-8 bytes, not the writer's own
            // length-prefixed string format.
            w.Write(5); w.Write(System.Text.Encoding.UTF8.GetBytes("Brick"));
            w.Write(0);                                   // author
            w.Write(0); w.Write(false); w.Write(0f); w.Write(0.25f);
            WriteGuid(w, house.Texture); w.Write(0.5f); w.Write(0.25f); w.Write(0.1f);
            WriteGuid(w, vimexp.Guid.Empty); w.Write(0); w.Write(0f);
            WriteGuid(w, vimexp.Guid.Empty); w.Write(0f); w.Write(0f); w.Write(0f);
            w.Write(0.9f); w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); w.Write(1f);

            def.meshes = new StorageDef { offset = ms.Position };
            w.Write(1);
            WriteGuid(w, house.Mesh);
            w.Write(2);                                   // mesh version
            w.Write(0);
            w.Write(1); WriteGuid(w, house.Material);
            w.Write(1);                                   // faces
            w.Write((byte)0x21);                          // material index: byte, no texture index, positions: short
            // One triangle: material index 0 as a byte, then three vertex indices as unsigned
            // shorts, which the reader returns as the face indexes 0, 1, 2.
            w.Write((byte)0); w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)2);
            w.Write(3);
            // Three vertices of three floats each: the origin and one unit along each of the first
            // two axes. The reader returns all nine floats as positions.
            foreach (float f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) w.Write(f);
            w.Write(0);                                   // no texture coordinates
            w.Write(0);

            def.mesh_protos = new StorageDef { offset = ms.Position };
            w.Write(1);
            WriteGuid(w, house.ObjectDesc);
            w.Write(2); w.Write(0); w.Write(0);
            w.Write(0);                                   // no components
            // The family's single mesh is referenced by id, the same id the parsed objects are
            // later expected to carry.
            WriteGuid(w, house.Mesh);

            long defOffset = ms.Position;
            VimedSceneDef.Serialize(ms, def);
            // Seeks back to the placeholder and writes the real offset; ToArray returns the whole
            // buffer whatever the current position.
            ms.Position = defOffsetAt;
            w.Write(defOffset);
            return ms.ToArray();
        }

        /// <summary>Adds the scene archive as the CAD's body (what the converter of an export records), then brings the
        /// import into the viewer branch, as the host does once the export is done.</summary>
        internal static string AddBody(ExportArgs args, byte[] archive)
        {
            // Opens the project named in the export arguments and selects their revision, so the
            // file and row added below belong to it.
            using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath(args.project_folder_name)))
            {
                prj.Prj4_SelectRevisonById(args.project_revision_id);
                string rel = Path.Combine(".scene", "house.rvt", "house" + args.document_cad_id + ".vimed");
                string path = Path.Combine(prj.CurrentBranchFolderPath(), rel);
                File.WriteAllBytes(path, archive);
                var body = new VimedsLocation { list = new List<ItemLocation> { ralveto.Utils.LocalItemLocation(rel, prj.CurrentBranchFolderPath()) } };
                prj.sqliteConnection.Insert(new DocumentContent { uuid = Guid.NewGuid().ToString("N"), document_id = args.document_cad_id, type = DocumentContentType.body,
                    location = VimedsLocation.SerializeToBytes(body), project_revision_id = args.project_revision_id });
                // After the move the viewer revision is selected and the body path is looked up
                // from its CAD list, giving the file that the viewer branch refers to.
                Assert.True(prj.MoveImportToViewer(new MoveImportToViewerArgs { import_revision_id = args.project_revision_id, imported_cad_id = args.document_cad_id }).IsOk);
                prj.Prj4_selectViewerRevision();
                return prj.Prj4_GetCads().Single(c => c.id == args.document_cad_id).body.FullLocalPathByIndex(0);
            }
        }

        [Fact]
        public void Parse_StreamsMeshesObjectsAndLevelsOfTheScenes()
        {
            string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            // The working folder is global, so it is swapped for the test's own and restored in
            // finally whatever the outcome.
            ralveto.Utils.GlobalConfig.WorkingFolder = ExportTests.WorkingFolder();
            try
            {
                var args = ExportTests.PrepareExport("house");
                // The archive is written with the ids of the exported house, and the checks below
                // compare the parsed mesh and objects against those same ids.
                var house = ExportTests.ExportHouse(args);
                string vimed = AddBody(args, Archive(house, units: 0));
                string projectPath = ralveto.ProjectReference.MakeFilePath("house");

                Assert.Equal(new[] { "house.rvt" }, Reader.GetScenesList(projectPath).Values);

                var rec = new Recorder();
                Assert.NotNull(Reader.Parse(projectPath, rec));
                // One begin/end pair for the only scene, with the mesh count reported before the
                // object count; the two objects share the archive's one mesh.
                Assert.Equal(new[] { "begin house.rvt", "meshes 1", "objects 2", "end" }, rec.calls);
                Assert.Equal(3.280839895013123, rec.scale);
                var mesh = rec.meshes.Single();
                Assert.Equal(house.Mesh.ToGuid(), mesh.Id);
                Assert.Equal("Brick", mesh.materials.Single().name);
                Assert.Equal(new[] { 0, 1, 2 }, mesh.pMesh.Faces.Single().Indexes);
                Assert.Equal(9, mesh.pMesh.Positions.Length);
                // The two objects differ in the _42 element, at 20 and 25; sorting makes the check
                // independent of the order they are streamed in.
                Assert.Equal(new[] { 20.0, 25.0 }, rec.objects.Select(o => o.loc._42).OrderBy(y => y));
                Assert.All(rec.objects, o => Assert.Equal(house.Mesh, o.meshesId.Single()));
                Assert.Contains(rec.objects[0].props.descriptions, d => d.value == "Wall 1");
                Assert.Equal(3.5, rec.levels.Values.Single().elevation);

                // A cut archive stops its scene (the end is still reported); a missing one is skipped.
                var bytes = File.ReadAllBytes(vimed);
                // The first 200 bytes end well before the definition, which Archive writes after
                // all the blocks.
                File.WriteAllBytes(vimed, bytes.Take(200).ToArray());
                rec = new Recorder();
                Assert.NotNull(Reader.Parse(projectPath, rec));
                Assert.Empty(rec.objects);
                Assert.Equal("end", rec.calls.Last());
                File.Delete(vimed);
                rec = new Recorder();
                Assert.NotNull(Reader.Parse(projectPath, rec));
                // With the file gone, not even the scene's begin is reported.
                Assert.Empty(rec.calls);
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            }
        }

        [Fact]
        public void Parse_StreamsEachSceneItsOwnObjectsOnly()
        {
            string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
            ralveto.Utils.GlobalConfig.WorkingFolder = ExportTests.WorkingFolder();
            try
            {
                var args = ExportTests.PrepareExport("two");
                AddBody(args, Archive(ExportTests.ExportHouse(args), units: 0));
                ExportArgs annex;
                using (var prj = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("two")))
                {
                    prj.Prj4_selectViewerRevision();
                    // A new import branch of the viewer revision receives a second CAD, which then
                    // gets its own export and archive.
                    Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                    annex = new ExportArgs { project_folder_name = "two", project_revision_id = prj.currentProjectRev.id, export_params = args.export_params,
                        document_cad_id = prj.Prj4_AddCad(new List<string> { "Models", "annex.rvt" }).id };
                }
                AddBody(annex, Archive(ExportTests.ExportHouse(annex), units: 0));

                var rec = new Recorder();
                Assert.NotNull(Reader.Parse(ralveto.ProjectReference.MakeFilePath("two"), rec));
                // Two scenes each report two objects and four arrive in all, so no scene also
                // streams the other's objects.
                Assert.Equal(2, rec.calls.Count(c => c == "objects 2"));
                Assert.Equal(4, rec.objects.Count);
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            }
        }
    }
}
