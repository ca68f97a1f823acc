/*
 * Tests that run the importer's export on files written into a throwaway project, then reopen the
 * project to check what was stored. Each test builds a TestProject, writes its input files into
 * the project folder, and hands one of them to Host.Export, which calls the importer's DoExport
 * directly and keeps the answer from the progress bar. The project is then read back through
 * TestProject.Read. Checks go against the root node's stats, the .vimexp scene definition beside
 * the property database, and that database's tables. The last test checks the error answer for a
 * file of unknown extension and for an .rcp that is not a zip.
 */
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using Xunit;

namespace Importers.Tests
{
    /// <summary>004: an OBJ file (with its MTL and a texture) and a ReCap point cloud imported into a project scene.</summary>
    public class ObjImportTests
    {
        /// <summary>The scene definition of the .vimexp beside a scene's property database.</summary>
        static vimexp.SceneDef ReadSceneDef(string dbPath)
        {
            // Single throws unless exactly one .vimexp lies in the database's folder, so a second
            // scene written there would fail every caller.
            return Core.Tests.Scenes.ExportTests.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
        }

        /// <summary>
        /// An OBJ with two named objects, a material library with a textured and a translucent
        /// material, and an n-gon face that must be triangulated.
        /// </summary>
        [Fact]
        public void AnObjFileBecomesASceneWithItsObjectsMaterialsAndTexture()
        {
            // Disposing the project restores the previous working folder and deletes the temporary
            // one, so the written inputs go with it.
            using (var prj = new TestProject("obj", "house.obj"))
            {
                // The texture named by map_Kd is written beside the MTL so that the importer can
                // resolve it and the scene can hold it as a texture.
                File.WriteAllBytes(prj.Input("brick.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                File.WriteAllText(prj.Input("house.mtl"),
                    "newmtl Brick\nKd 0.5 0.25 0.1\nmap_Kd brick.jpg\n\nnewmtl Glass\nKd 0.2 0.3 0.9\nd 0.25\n");
                // A box of six quads and a pentagon roof (an n-gon: triangulated; its corners name their texture coordinates).
                File.WriteAllText(prj.Input("house.obj"), string.Join("\n",
                    "mtllib house.mtl",
                    "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
                    "v 0 0 2", "v 2 0 2", "v 3 0 3", "v 1 0 4", "v -1 0 3",
                    "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1",
                    "o Roof", "usemtl Glass", "f 9/1 10/2 11/3 12/4 13/1",
                    "o Box", "usemtl Brick",
                    "f 1/1 2/2 3/3 4/4", "f 5/1 8/4 7/3 6/2", "f 1/1 5/2 6/3 2/4", "f 2/1 6/2 7/3 3/4", "f 3/1 7/2 8/3 4/4", "f 4/1 8/2 5/3 1/4", ""));
                // DoExport runs on an importer built without its constructor, so only what
                // DoExport sets up itself is available here.
                var host = Host.Export<MellaLor.Importer>(prj, "house.obj");

                // A result of 0 is the success answer the progress bar passed back through
                // ExportArgs.Deserialize.
                Assert.Equal(0, host.Answer.res);
                // ExitedOk is set only when the bar calls ExitApp, so this also checks that the
                // export ended with a successful exit.
                Assert.True(host.ExitedOk);
                // Read reopens the project and selects the export's revision before looking up the
                // CAD document by id.
                prj.Read((back, cad) =>
                {
                    var node = cad.link.root;
                    Assert.Equal("house.obj", node.source_id);
                    // The two objects are the OBJ's "o Roof" and "o Box" groups.
                    Assert.Equal(2u, node.stats.objects);
                    // Six quads give 6 × 2 = 12 triangles, and the five-corner roof gives 5 − 2 =
                    // 3, so 15 faces in all.
                    Assert.Equal(12ul + 3ul, node.stats.faces);
                    string dbPath = cad.property.FullLocalPathByIndex(node.index);
                    var def = ReadSceneDef(dbPath);
                    // The ordinal sort puts upper case before lower case, so the importer's extra
                    // "default" material comes after "Brick" and "Glass".
                    Assert.Equal(new[] { "Brick", "Glass", "default" }, def.materials.Select(m => m.name).OrderBy(n => n, System.StringComparer.Ordinal));
                    Assert.Equal(0.75f, def.materials.Single(m => m.name == "Glass").transparency);
                    // The Brick material's diffuse map must point at the only texture the scene
                    // holds.
                    Assert.Equal(def.textures.Single().id, def.materials.Single(m => m.name == "Brick").diffuse_map_id);
                    using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                    {
                        // One row per imported object is expected in the hierarchy table, and both
                        // object names in the strings table.
                        Assert.Equal(2, db.ExecuteScalar<int>("SELECT count(*) FROM ObjectsInSceneHierarchy"));
                        Assert.Equal(2, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value IN ('Box', 'Roof')"));
                    }
                    // Read returns whatever the callback returns, and these tests need no value
                    // back.
                    return 0;
                });
            }
        }

        /// <summary>
        /// The map statement puts an option and its three values before the file name, so the
        /// texture must be taken from the last token.
        /// </summary>
        [Fact]
        public void ATextureMapWithOptionsBeforeItsFileName_IsLinked()
        {
            using (var prj = new TestProject("objopt", "wall.obj"))
            {
                File.WriteAllBytes(prj.Input("brick.jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                File.WriteAllText(prj.Input("wall.mtl"), "newmtl Brick\nKd 0.5 0.25 0.1\nmap_Kd -s 2 2 1 brick.jpg\n");
                File.WriteAllText(prj.Input("wall.obj"), "mtllib wall.mtl\nv 0 0 0\nv 1 0 0\nv 1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\no Wall\nusemtl Brick\nf 1/1 2/2 3/3\n");
                var host = Host.Export<MellaLor.Importer>(prj, "wall.obj");

                Assert.Equal(0, host.Answer.res);
                prj.Read((back, cad) =>
                {
                    var def = ReadSceneDef(cad.property.FullLocalPathByIndex(cad.link.root.index));
                    Assert.Equal(def.textures.Single().id, def.materials.Single(m => m.name == "Brick").diffuse_map_id);
                    return 0;
                });
            }
        }

        /// <summary>
        /// A zipped point cloud with one scan of 64001 points and a preview image.
        /// </summary>
        [Fact]
        public void APointCloudBecomesOnePlaceholderObjectPerPartAndItsPreviewThePreview()
        {
            using (var prj = new TestProject("cloud", "site.rcp"))
            {
                byte[] jpg = { 0xFF, 0xD8, 7, 0xFF, 0xD9 };
                // The using block closes the zip before the export starts, so the archive is
                // complete when the importer opens it.
                using (var zip = new ZipOutputStream(File.Create(prj.Input("site.rcp"))))
                {
                    zip.PutNextEntry(new ZipEntry("scans/scan1.xyz"));
                    // The writer is not disposed, because disposing it would also close the zip
                    // stream before the preview entry is added.
                    var w = new StreamWriter(zip);
                    // The points run x 10..109, y 20..660 (i / 100 reaches 640) and z 5.
                    for (int i = 0; i < 64001; i++)
                        w.WriteLine("{0} {1} {2}", 10 + i % 100, 20 + i / 100, 5);
                    // Without this Flush, the buffered text would be written after PutNextEntry
                    // and would end up inside the preview entry.
                    w.Flush();
                    zip.PutNextEntry(new ZipEntry("preview/site.jpg"));
                    zip.Write(jpg, 0, jpg.Length);
                }
                var host = Host.Export<MellaLor.Importer>(prj, "site.rcp");

                Assert.Equal(0, host.Answer.res);
                prj.Read((back, cad) =>
                {
                    var node = cad.link.root;
                    // 64001 points: two parts of up to 64000.
                    Assert.Equal(2u, node.stats.objects);
                    // The preview entry of the cloud becomes the project's thumbnail.
                    Assert.Equal(jpg, File.ReadAllBytes(back.Prj4_GetTrumbUrlOrFilePath()));
                    var def = ReadSceneDef(cad.property.FullLocalPathByIndex(node.index));
                    // There is one mesh blob per part placeholder.
                    Assert.Equal(2, def.mesh_blobs.count);
                    return 0;
                });
            }
        }
    
        /// <summary>
        /// The importer answers with an error code and a message, and gives no successful exit.
        /// </summary>
        [Fact]
        public void OtherFilesAndUnreadableCloudsAreAnsweredWithAnError()
        {
            using (var prj = new TestProject("other", "house.dwg"))
            {
                // The file is refused by its extension, so its content plays no part.
                File.WriteAllText(prj.Input("house.dwg"), "AC1032");
                File.WriteAllText(prj.Input("broken.rcp"), "not a zip");

                var host = Host.Export<MellaLor.Importer>(prj, "house.dwg");
                Assert.Equal((int)amazon.lib.Result.ReadingError, host.Answer.res);
                Assert.Equal("Unknown file extension : '.dwg'", host.Answer.error_message);
                Assert.False(host.ExitedOk);

                // Both exports share one project's Args, so only the input file differs, and a
                // fresh Host takes the second answer.
                host = Host.Export<MellaLor.Importer>(prj, "broken.rcp");
                Assert.Equal((int)amazon.lib.Result.OtherLoadingError, host.Answer.res);
                Assert.Equal("getProjectInfo failed", host.Answer.error_message);
            }
        }
    }
}
