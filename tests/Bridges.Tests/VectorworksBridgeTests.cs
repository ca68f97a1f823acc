/*
 * Tests that drive the Vectorworks bridge the way the native plug-in does, with the test itself
 * acting as the service and viewer. One VectorworksSession per class starts the bridge on a
 * HostThread dispatcher, and all tests share that bridge. Each test first calls bridge entry
 * points on the host thread and waits until the bridge's command to the service has ended. It then
 * sends RPCs through the client's appMaster and blocks until the answer arrives. The export test
 * puts PushOffice into pushModel, so the bridge's export callback gets an answer with model data,
 * and then reads the result back from the project.
 */
extern alias VW;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DorviLin;
using ralveto.db;
using SQLite;
using vim;
using Xunit;
using VWBridge = VW::Evvirel.VWBridge;

namespace Bridges.Tests
{
    /// <summary>Vectorworks with the plug-in loaded: the plug-in starts the bridge on Vectorworks' thread and names the open document.</summary>
    public class VectorworksSession : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the dispatcher thread is already
        /// running when the constructor calls Host.Run.
        /// </summary>
        public readonly HostThread Host = new HostThread();
        /// <summary>
        /// The only bridge instance for the class; every test's calls reach this same object, so
        /// state left by one test can be seen by the next.
        /// </summary>
        public readonly VWBridge Bridge = new VWBridge();

        public VectorworksSession()
        {
            // No service runs here: the bridge's connection attempts fail at once.
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", "1");
            // Host.Run blocks until the dispatcher has run the call, so start-up has finished
            // before the document is named, and the constructor returns only after both.
            Host.Run(() => Bridge.OnStartUp("{}"));
            Host.Run(() => Bridge.OnDocumentChanged("/projects/office.vwx"));
        }

        /// <summary>
        /// Ends the session for the whole class: the bridge shuts down on its own thread while the
        /// dispatcher is still running, and only then does the loop end.
        /// </summary>
        public void Dispose()
        {
            Host.Run(Bridge.OnShutdown);
            Host.Dispose();
        }
    }

    /// <summary>The Vectorworks bridge as the native plug-in drives it: JSON messages for the views, the export and issues.</summary>
    public class VectorworksBridgeTests : IClassFixture<VectorworksSession>, IDisposable
    {
        /// <summary>
        /// Captured when the test object is built, so Dispose can put back the process-wide working
        /// folder that this constructor replaces.
        /// </summary>
        readonly string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        /// <summary>
        /// xUnit builds a new test object for each test, so each test gets its own randomly named
        /// folder under the temp path.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "vectorworks-" + Path.GetRandomFileName());
        readonly VectorworksSession vectorworks;
        readonly VWBridge bridge;
        /// <summary>
        /// Collects the JSON the bridge passes to the export callback; tests assert how many
        /// arrived and what they contain.
        /// </summary>
        readonly List<string> exportRequests = new List<string>();
        readonly List<string> shownIssues = new List<string>();
        /// <summary>
        /// By default a request from the bridge is only recorded; the export test replaces this
        /// with PushOffice to answer it.
        /// </summary>
        Action<LitJson.JsonData> pushModel = request => { };

        public VectorworksBridgeTests(VectorworksSession vectorworks)
        {
            this.vectorworks = vectorworks;
            bridge = vectorworks.Bridge;
            Directory.CreateDirectory(folder);
            // Global state: while the test runs, every project opened or created through the
            // working folder goes here.
            ralveto.Utils.GlobalConfig.WorkingFolder = folder;
        }

        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            // An IOException during cleanup, for example from a file still held open, is ignored
            // so it does not fail a test that has already passed.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        // The plug-in's callbacks.
        void OnExportCallback(string json) { exportRequests.Add(json); pushModel(LitJson.JsonMapper.ToObject(json)); }
        /// <summary>
        /// Records each issue the bridge asks the plug-in to show, whatever useSections is.
        /// </summary>
        void OnIssueView(string json, bool useSections) { shownIssues.Add(json); }
        /// <summary>
        /// Reports the project origin as zero with no rotation, so positioning relative to the
        /// origin shifts nothing.
        /// </summary>
        static void OnProjectOrigin(ref double x, ref double y, ref double z, ref double angle) { x = 0; y = 0; z = 0; angle = 0; }

        /// <summary>
        /// Opens the export dialog on the host thread and returns only after the bridge's command
        /// has ended, so the next RPC does not meet a busy client.
        /// </summary>
        void PressExport()
        {
            vectorworks.Host.Run(() => bridge.ShowExportDialog(OnExportCallback, OnIssueView, OnProjectOrigin, false));
            Service.WaitCommandEnded();
        }

        /// <summary>
        /// Runs the RPC on the test thread, with answer.Set as its reply callback, then blocks
        /// until the reply arrives or throws TimeoutException after Answer's default 120 seconds.
        /// </summary>
        static byte[] Request(Action<AppCadMasterClient, Action<byte[]>> rpc)
        {
            var answer = new Answer<byte[]>();
            rpc((AppCadMasterClient)ServiceClient.Singleton.appMaster, answer.Set);
            return answer.Wait();
        }

        /// <summary>
        /// One mesh with three vertices (nine POS numbers), three UV pairs, an identity rotation
        /// moved 1000 along X, and one surface entry using material Plaster; its record property
        /// value EI60 is what the export test later looks for in the database.
        /// </summary>
        const string Wall = @"{""ID"":""wall-1"",""MATRIX"":[{""X"":1,""Y"":0,""Z"":0},{""X"":0,""Y"":1,""Z"":0},{""X"":0,""Y"":0,""Z"":1},{""X"":1000,""Y"":0,""Z"":0}],
            ""POS"":[0,0,0, 4000,0,0, 4000,0,3000],""UVs"":[0,0,1,0,1,1],
            ""PROPS"":[{""KEY"":""name"",""VAL"":""north wall""},{""KEY"":""Category name"",""VAL"":""Walls""},{""KEY"":""Record>Fire rating"",""VAL"":""EI60""}],
            ""SUR"":[{""FIRST"":0,""COUNT"":1,""MAT_NAME"":""Plaster"",""R"":0.9,""G"":0.9,""B"":0.8,""TRANSP"":0,""DIFF_TEXTURE"":"""",""BMAP_TEXTURE"":"""",""MASK_TEXTURE"":"""",""BUMP_TEXTURE"":"""",""BUMP_AMOUNT"":0}]}";

        /// <summary>The plug-in's answer to the export settings: stories, a wall, a saved view, the printed sheet, then the end.</summary>
        void PushOffice(LitJson.JsonData request)
        {
            // The order matters: the progress bar is set up first, then stories, geometry,
            // viewpoints, optional sheets, the thumbnail, and finally OnFinish, which ends the
            // export.
            bridge.OnProgressBarInit(1);
            bridge.OnStories(@"{""STORIES"":[{""ID"":1,""NAME"":""Ground"",""ELEVATION"":0},{""ID"":2,""NAME"":""Roof"",""ELEVATION"":3048}]}");
            Assert.Equal(0, bridge.OnMesh(Wall));
            bridge.OnViewPoints(@"{""VIEWPOINTS"":[{""NAME"":""Lobby"",""ID"":""vp-lobby"",""POS_X"":3048,""POS_Y"":-3048,""POS_Z"":1600,""DIR_X"":0,""DIR_Y"":1,""DIR_Z"":0,""UP_X"":0,""UP_Y"":0,""UP_Z"":1}]}");
            // Sheets are only sent when the request asks for them; the PDF and image files are
            // written into the folders the request names before the sheet calls that report them.
            if ((bool)request["IS_SHEETS_EXPORT"])
            {
                File.WriteAllBytes(Path.Combine((string)request["PDF_PATH"], "A-101.pdf"), new byte[] { 0x25, 0x50, 0x44, 0x46 });
                File.WriteAllBytes(Path.Combine((string)request["THUMB_PATH"], "A-101.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                Assert.Equal(0, bridge.OnSheetProgress("A-101"));
                bridge.OnSheets(@"{""SHEETS"":[{""NAME"":""Plan"",""NUMBER"":""A-101"",""ID"":""sheet-a101"",""PATH"":""C:/print/A-101.pdf"",""WIDTH"":841,""HEIGTH"":594,""PORTS"":[]}]}");
            }
            // The export reads the document thumbnail from this fixed temp file; the last
            // assertion of the export test expects the project's thumbnail to hold exactly these
            // five bytes.
            File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "vzt_thumb.jpg"), new byte[] { 0xFF, 0xD8, 0x01, 0xFF, 0xD9 });
            bridge.OnFinish(false);
        }

        [Fact]
        public void ExportButton_ThenTheShareGuiRequest_WritesTheModelViewsAndSheetsIntoTheProject()
        {
            // The views list must reach the bridge before the dialog opens; that is how sheet
            // A-101 ends up in the export request checked below.
            vectorworks.Host.Run(() => bridge.OnGetListOfViews(@"{""VIEW"":[""Top/Plan""],""SHEETS"":[""A-101""],""PLANS2D"":[]}"));
            PressExport();
            var args = Projects.PrepareExport("office", "office.vwx", new ExportParams { model3d = true, sheets = true, all_sheets = true, positioning = PositioningType.ORIGIN });
            // Set after the dialog command has ended and before the export RPC, so the callback
            // that the RPC triggers is answered with the office model.
            pushModel = PushOffice;

            // A nonzero res fails the test with the bridge's error message and the full log.
            var reply = ExportArgs.Deserialize(Request((m, a) => m.rpcExport(null, ExportArgs.SerializeToBytes(args), a, new ralveto.ProgressAsync(null, false))));

            Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
            // Assert.Single also checks that the plug-in was asked to export exactly once.
            var request = LitJson.JsonMapper.ToObject(Assert.Single(exportRequests));
            Assert.Equal("A-101", (string)request["SHEETS"][0]);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("office")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                // The database is the local file of the CAD link's root, and the single .vimexp is
                // searched for in the same directory.
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                var def = Projects.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                Assert.Contains(def.materials, m => m.name == "Plaster");
                // Levels come out in the order the stories were sent, with their names unchanged.
                Assert.Equal(new[] { "Ground", "Roof" }, def.levels.Select(l => l.name));
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'EI60'"));
                Assert.Equal("Lobby", back.GetViewPoint("vp-lobby").sViewPoint.name);
                Assert.Equal("A-101", back.GetListSheets().Single().sheet.number);
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0x01, 0xFF, 0xD9 }, File.ReadAllBytes(back.Prj4_GetTrumbUrlOrFilePath()));
            }
        }

        [Fact]
        public void ExportDialog_ListsTheViewsThePlugInSent()
        {
            vectorworks.Host.Run(() => bridge.OnGetListOfViews(@"{""VIEW"":[""Top/Plan"",""Front""],""SHEETS"":[],""PLANS2D"":[]}"));

            // Only the views sent by OnGetListOfViews count; the order is kept and empty sheet
            // lists add nothing.
            var views = ExportNightViewsAndWorksets.Deserialize(Request((m, a) => m.rpcRequestGetViews(null, null, a)));

            Assert.Equal(new[] { "Top/Plan", "Front" }, views.views.Select(v => v.name));
        }

        [Fact]
        public void ExportRequest_ThatCannotBeRead_IsAnsweredWithTheError()
        {
            PressExport();

            // A three-byte payload that does not parse as export arguments; the reply carries -3
            // and the plug-in's export callback is never called.
            var reply = ExportArgs.Deserialize(Request((m, a) => m.rpcExport(null, new byte[] { 0x0A, 0x05, 0x01 }, a, new ralveto.ProgressAsync(null, false))));

            Assert.Equal(-3, reply.res);
            Assert.Empty(exportRequests);
        }

        [Fact]
        public void NewIssueFromVectorworks_CarriesTheSnapshotCameraAndSelection()
        {
            string preview = Path.Combine(folder, "issue.png");
            using (var image = new Bitmap(400, 300))
                image.Save(preview, System.Drawing.Imaging.ImageFormat.Png);
            string json = @"{""PREVIEW"":""" + preview + @""",""IS3D"":true,""POS_X"":3048.0,""POS_Y"":0.0,""POS_Z"":1524.0,""DIR_X"":0.0,""DIR_Y"":1.0,""DIR_Z"":0.0,
                ""UP_X"":0.0,""UP_Y"":0.0,""UP_Z"":1.0,""HAS_CLIPPING"":false,""HAS_SELECTION"":true,""SELECTED"":[""wall-1""]}";
            // The user presses New issue in Vectorworks; the viewer then asks for the new marker.
            vectorworks.Host.Run(() => bridge.OnNewIssue(OnIssueView, json));
            // The marker is only requested after the new-issue command has ended.
            Service.WaitCommandEnded();

            // The expected camera values match the millimetre inputs divided by 304.8: POS_X 3048
            // comes out as x -10 and POS_Z 1524 as y 5. The 400-pixel preview yields a small
            // snapshot 200 pixels wide.
            var reply = SMarkerApi.Deserialize(Request((m, a) => m.rpcRequestMarker(null, SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MARKER_NEW }), a)));

            Assert.Equal("wall-1", reply.marker.selections.Single().authoring_tool_id);
            Assert.Equal(-10.0, reply.marker.camera.position_bind.x, 6);
            Assert.Equal(5.0, reply.marker.camera.position_bind.y, 6);
            using (var small = Image.FromStream(new MemoryStream(reply.marker.snapshot.buffer_small)))
                Assert.Equal(200, small.Width);
        }

        [Fact]
        public void NewIssueWithAClipBox_GivesSectionsThatLeaveRoomBetweenOppositeSides()
        {
            string preview = Path.Combine(folder, "clip.png");
            using (var image = new Bitmap(400, 300))
                image.Save(preview, System.Drawing.Imaging.ImageFormat.Png);
            // A clip box away from the origin: offsets 1524/3048/0 mm, width 1000, depth 2000, height 3000.
            string json = @"{""PREVIEW"":""" + preview + @""",""IS3D"":true,""POS_X"":3048.0,""POS_Y"":0.0,""POS_Z"":1524.0,""DIR_X"":0.0,""DIR_Y"":1.0,""DIR_Z"":0.0,
                ""UP_X"":0.0,""UP_Y"":0.0,""UP_Z"":1.0,""HAS_CLIPPING"":true,""CLIP"":[0,1524.0,3048.0,0.0,0.0,1000.0,2000.0,3000.0],""HAS_SELECTION"":false}";
            vectorworks.Host.Run(() => bridge.OnNewIssue(OnIssueView, json));
            Service.WaitCommandEnded();

            var reply = SMarkerApi.Deserialize(Request((m, a) => m.rpcRequestMarker(null, SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MARKER_NEW }), a)));

            // The viewer keeps each plane's positive side (n·p + d >= 0): two opposite planes leave room only when their distances add up above zero.
            var cuts = reply.marker.sectioncuts;
            // A box gives six planes; Single fails if a plane has no exactly opposite normal or
            // has more than one.
            Assert.Equal(6, cuts.Count);
            foreach (var cut in cuts)
            {
                var opposite = cuts.Single(o => o.normal_bind.x == -cut.normal_bind.x && o.normal_bind.y == -cut.normal_bind.y && o.normal_bind.z == -cut.normal_bind.z);
                Assert.True(cut.dist_bind + opposite.dist_bind > 0, "no room between the planes facing " + cut.normal_bind.x + "," + cut.normal_bind.y + "," + cut.normal_bind.z);
            }
        }

        [Fact]
        public void IssueShownInTheViewer_IsHandedToThePlugInToShowInVectorworks()
        {
            // Registers OnIssueView as the plug-in's callback for showing issues, then waits for
            // the command to end before the viewer sends one.
            vectorworks.Host.Run(() => bridge.OnIssueTracker(OnIssueView));
            Service.WaitCommandEnded();
            var marker = new SMarker { GUID = Guid.NewGuid(), version = 1, selections = new List<SMarker.Selection> { new SMarker.Selection { authoring_tool_id = "wall-1" } },
                camera = new SMarker.CameraTransform { position = new Vector3(1, 2, 3), forward = new Vector3(0, 0, -1), up = new Vector3(0, 1, 0), fov = 45 } };

            // MARKER_VIEW carries a marker made by the viewer; a result of 0 and one recorded JSON
            // whose selection holds wall-1 show that the bridge passed it on to the plug-in.
            var reply = SMarkerApi.Deserialize(Request((m, a) => m.rpcRequestMarker(null, SMarkerApi.SerializeToBytes(new SMarkerApi { code = SMarkerApi.Code.MARKER_VIEW, marker = marker }), a)));

            Assert.Equal(0, reply.result);
            var shown = LitJson.JsonMapper.ToObject(Assert.Single(shownIssues));
            Assert.Equal("wall-1", (string)shown["selection"][0]["authoring_tool_id"]);
        }
    }
}
