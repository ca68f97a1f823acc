/*
 * Drives the SketchUp add-in the way its extension does, with no service running, and checks what
 * an export writes into a project. SketchupSession starts the add-in once on a HostThread and
 * opens a model. Each test gets a fresh working folder, presses Export on the host's thread and
 * waits with Service.WaitCommandEnded until that command ends. It then plays the ShareGUI by
 * calling rpcExport on the master client directly. The add-in raises OnExportEvent, a handler
 * streams the model through the dll_ calls, and the test reads back the reply and the project's
 * files.
 */
extern alias SU;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviLin;
using ralveto.db;
using SQLite;
using vim;
using Xunit;
using skAddin = SU::Evvirel.skAddin;

namespace Bridges.Tests
{
    /// <summary>SketchUp with the extension loaded: the extension creates the add-in on SketchUp's thread and starts it.</summary>
    public class SketchupSession : IDisposable
    {
        /// <summary>
        /// Created first so that every add-in call below can run on its thread.
        /// </summary>
        public readonly HostThread Host = new HostThread();
        public readonly skAddin Addin = new skAddin();

        public SketchupSession()
        {
            // No service runs here: the add-in's connection attempts fail at once.
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", "1");
            // OnStartUp runs before OnOpen, both on the host's thread as SketchUp would call them.
            Host.Run(Addin.OnStartUp);
            Host.Run(() => Addin.OnOpen("/models/cabin.skp"));
        }

        public void Dispose()
        {
            // OnQuit must run while the host loop still lives; once Host.Dispose ends the loop, no
            // call can reach its thread.
            Host.Run(Addin.OnQuit);
            Host.Dispose();
        }
    }

    /// <summary>The SketchUp add-in as the extension drives it: Export button, the ShareGUI's request, the extension's dll_ calls on the export event.</summary>
    public class SketchupBridgeTests : IClassFixture<SketchupSession>, IDisposable
    {
        /// <summary>
        /// The global working folder in force before this test, put back in Dispose.
        /// </summary>
        readonly string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        readonly string folder = Path.Combine(Path.GetTempPath(), "sketchup-" + Path.GetRandomFileName());
        readonly SketchupSession sketchup;
        readonly skAddin addin;

        public SketchupBridgeTests(SketchupSession sketchup)
        {
            this.sketchup = sketchup;
            addin = sketchup.Addin;
            // xUnit builds the class anew for each test, so each test's project lands in its own
            // folder.
            Directory.CreateDirectory(folder);
            ralveto.Utils.GlobalConfig.WorkingFolder = folder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            // A file still held open must not fail the test; the folder is then left behind.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Fifteen values in three groups of five, where only the third of each group follows z, so
        /// Triangle(0) and Triangle(96) give two parallel faces.
        /// </summary>
        static double[] Triangle(double z) { return new double[] { 0, 0, z, 0, 0, 120, 0, z, 1, 0, 120, 120, z, 1, 1 }; }

        /// <summary>What the extension does on the export event: camera, materials, a group with two walls' faces, a lamp, a scene, the preview, the end.</summary>
        void StreamCabin(int code)
        {
            addin.dll_AddCamera(new double[] { 240, -240, 66 }, new double[] { -0.7, 0.7, 0 }, new double[] { 0, 0, 1 }, 1466164800);
            // dll_hasMaterial reports what the add-in has recorded, so Pine is unknown before
            // dll_AddMaterial and known after it.
            Assert.False(addin.dll_hasMaterial("Pine"));
            addin.dll_AddMaterial(new object[] { "Pine", null, 200, 160, 100, 255, 0.0 });
            Assert.True(addin.dll_hasMaterial("Pine"));
            // Opens the Cabin group; the two faces and the lamp belong to it until
            // dll_PopTransform closes it.
            addin.dll_CreatePositionComponent(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 24, 0, 0, 1 }, "Cabin");
            addin.dll_AddFace(1, Triangle(0), "def-wall");
            addin.dll_AddFace(1, Triangle(96), "def-wall");
            addin.dll_CreateLight(new double[] { 60, 60, 90 }, "lamp-1");
            addin.dll_PopTransform();
            addin.dll_CreateViewpoints(new object[] { "Porch", 100.0, -300.0, 60.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0 });
            string preview = Path.Combine(folder, "preview.jpg");
            // The preview is written as given; the test later expects these same bytes as the
            // project's thumbnail.
            File.WriteAllBytes(preview, new byte[] { 0xFF, 0xD8, 0x02, 0xFF, 0xD9 });
            addin.dll_CreatePreview(preview);
            addin.dll_CreatePositionComponent(null, "end");
            addin.dll_Finish();
        }

        [Fact]
        public void ExportButton_ThenTheShareGuiRequest_StreamsTheModelIntoAProjectScene()
        {
            // Without a service the button's command ends once connecting fails, so the test waits
            // for that before sending the export request.
            sketchup.Host.Run(() => addin.OnButtonExport(2, 1466164800, 59.9, 30.3, 10));
            Service.WaitCommandEnded();
            var args = Projects.PrepareExport("cabin", "cabin.skp", new ExportParams { model3d = true, positioning = PositioningType.ORIGIN });
            // Subscribed only around this one request and removed in finally, so later tests'
            // exports do not stream the cabin.
            addin.OnExportEvent += StreamCabin;
            byte[] bytes;
            try
            {
                // The reply arrives on another thread through answer.Set; Wait gives up after 120
                // seconds.
                var answer = new Answer<byte[]>();
                ((AppCadMasterClient)ServiceClient.Singleton.appMaster).rpcExport(null, ExportArgs.SerializeToBytes(args), answer.Set, new ralveto.ProgressAsync(null, false));
                bytes = answer.Wait();
            }
            finally
            {
                addin.OnExportEvent -= StreamCabin;
            }

            var reply = ExportArgs.Deserialize(bytes);
            // On failure the message carries the add-in's full log.
            Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("cabin")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                // The scene's .vimexp is expected alone beside the database of the CAD document's
                // root link.
                var def = Projects.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                Assert.Contains(def.materials, m => m.name == "Pine");
                // Both faces are expected to end up in a single mesh blob.
                Assert.Equal(1, def.mesh_blobs.count);
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    // The group and light names are each stored once in the database's string
                    // dictionary.
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'Cabin'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'lamp-1'"));
                }
                // Scene viewpoints are keyed with a scene- prefix, and the camera from
                // dll_AddCamera is expected as the home viewpoint named Camera.
                Assert.Equal("Porch", back.GetViewPoint("scene-Porch").sViewPoint.name);
                Assert.Equal("Camera", back.HomeViewPoint.sViewPoint.name);
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0x02, 0xFF, 0xD9 }, File.ReadAllBytes(back.Prj4_GetTrumbUrlOrFilePath()));
            }
        }

        /// <summary>An image (a 48 x 24 picture) goes out as a quad seen from both sides: on each side every corner takes one texture coordinate in both its triangles.</summary>
        [Fact]
        public void ExportedImage_MapsEachCornerOnceOnEachSide()
        {
            sketchup.Host.Run(() => addin.OnButtonExport(0, 0, 0, 0, 0));
            Service.WaitCommandEnded();
            var args = Projects.PrepareExport("image", "image.skp", new ExportParams { model3d = true, positioning = PositioningType.ORIGIN });
            SU::Evvirel.EventDel stream = code =>
            {
                addin.dll_AddCamera(new double[] { 240, -240, 66 }, new double[] { -0.7, 0.7, 0 }, new double[] { 0, 0, 1 }, 0);
                // A 48 x 24 image placed by an identity matrix.
                addin.dll_CreateImage("photo.jpg", new double[] { 48, 24, 0, 0, 0 }, new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
                addin.dll_CreatePositionComponent(null, "end");
                addin.dll_Finish();
            };
            addin.OnExportEvent += stream;
            try
            {
                var answer = new Answer<byte[]>();
                ((AppCadMasterClient)ServiceClient.Singleton.appMaster).rpcExport(null, ExportArgs.SerializeToBytes(args), answer.Set, new ralveto.ProgressAsync(null, false));
                var reply = ExportArgs.Deserialize(answer.Wait());
                Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
            }
            finally
            {
                addin.OnExportEvent -= stream;
            }

            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("image")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string path = Directory.GetFiles(Path.GetDirectoryName(cad.property.FullLocalPathByIndex(cad.link.root.index)), "*.vimexp").Single();
                var def = Projects.ReadSceneDef(path);
                using (var br = new BinaryReader(File.OpenRead(path)))
                {
                    // The mesh's blob, then at its storage offset the indexes, points, colours and texture coordinates.
                    br.BaseStream.Position = def.mesh_blobs.offset;
                    // The blob starts with a length-prefixed MeshDesc, whose storage offset points
                    // at the arrays, each an Int32 count followed by that many 4-byte values.
                    br.BaseStream.Position = vimexp.MeshDesc.Deserialize(br.ReadBytes(br.ReadInt32())).storage.offset;
                    int indexes = br.ReadInt32();
                    br.BaseStream.Position += 4 * indexes;
                    var xyz = Enumerable.Range(0, br.ReadInt32()).Select(i => br.ReadSingle()).ToArray();
                    int colours = br.ReadInt32();
                    br.BaseStream.Position += 4 * colours;
                    var uv = Enumerable.Range(0, br.ReadInt32()).Select(i => br.ReadSingle()).ToArray();
                    // Twelve vertices: two triangles of three vertices on each of two sides.
                    Assert.Equal(12, uv.Length / 2);
                    // Each side's six vertices are grouped by position, and a corner shared by
                    // both triangles must carry one uv pair; if vertices 0 and 4 sit at the same
                    // point, their uv values must be equal.
                    foreach (var side in new[] { 0, 6 })
                        foreach (var corner in Enumerable.Range(side, 6).GroupBy(v => $"{xyz[3 * v]} {xyz[3 * v + 1]} {xyz[3 * v + 2]}"))
                            Assert.Single(corner.Select(v => $"{uv[2 * v]} {uv[2 * v + 1]}").Distinct());
                }
            }
        }

        [Fact]
        public void ExportRequest_WithoutTheModel_IsAnswered_AndTheNextExportIsTaken()
        {
            // Counts OnCancelEvent; each request without the model is expected to raise it once.
            var cancelled = 0;
            SU::Evvirel.EventDel onCancel = code => cancelled++;
            addin.OnCancelEvent += onCancel;
            try
            {
                // Two rounds show that after answering one request, the add-in takes the next
                // export.
                for (int i = 0; i < 2; i++)
                {
                    sketchup.Host.Run(() => addin.OnButtonExport(0, 0, 0, 0, 0));
                    Service.WaitCommandEnded();
                    var answer = new Answer<byte[]>();
                    var args = new ExportArgs { export_params = new ExportParams { model3d = false } };
                    ((AppCadMasterClient)ServiceClient.Singleton.appMaster).rpcExport(null, ExportArgs.SerializeToBytes(args), answer.Set, new ralveto.ProgressAsync(null, false));
                    // A request with model3d false is expected to be answered with res 4.
                    Assert.Equal(4, ExportArgs.Deserialize(answer.Wait()).res);
                }
            }
            finally
            {
                addin.OnCancelEvent -= onCancel;
            }
            Assert.Equal(2, cancelled);
        }

        [Fact]
        public void ExportRequest_ThatCannotBeRead_IsAnsweredWithTheError()
        {
            sketchup.Host.Run(() => addin.OnButtonExport(0, 0, 0, 0, 0));
            Service.WaitCommandEnded();
            var answer = new Answer<byte[]>();

            ((AppCadMasterClient)ServiceClient.Singleton.appMaster).rpcExport(null, new byte[] { 0x0A, 0x05, 0x01 }, answer.Set, new ralveto.ProgressAsync(null, false));

            // Bytes that ExportArgs cannot be read from still get an answer, with res -3.
            Assert.Equal(-3, ExportArgs.Deserialize(answer.Wait()).res);
        }
    }
}
