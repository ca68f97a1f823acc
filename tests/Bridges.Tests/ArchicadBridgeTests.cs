/*
 * Tests the ArchiCAD bridge the way the native add-on drives it, with no service behind it. A
 * shared fixture starts one BridgeVIM on a HostThread and shuts it down at the end. Each test
 * instance points the global working folder at a fresh temporary folder and restores it
 * afterwards. An export test presses Export through ShowExportDialog, passing this instance's
 * callbacks, then sends the request through the master client's rpcExport. The bridge then calls
 * OnExportCallback, which records the request JSON and runs pushModel to feed the model back. The
 * test reads the result from the local project. Marker tests go through rpcRequestMarker and read
 * what the bridge handed to OnMarkerView.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviLin;
using Evvirel;
using ralveto.db;
using SQLite;
using vim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridges.Tests
{
    /// <summary>ArchiCAD with the add-on loaded: the add-on starts the bridge on ArchiCAD's thread (once per process, as COM does).</summary>
    public class ArchicadSession : IDisposable
    {
        /// <summary>
        /// The bridge is created once per fixture, so every test in the class drives the same
        /// instance.
        /// </summary>
        public readonly HostThread Host = new HostThread();
        public readonly BridgeVIM Bridge = new BridgeVIM();

        public ArchicadSession()
        {
            // No service runs here: the bridge's connection attempts fail at once.
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", "1");
            // Startup runs on the host thread, the thread the add-on calls the bridge from.
            Host.Run(Bridge.OnStartUp);
        }

        /// <summary>
        /// Shuts the bridge down on the host thread before that thread is disposed, so OnShutdown
        /// still has a thread to run on.
        /// </summary>
        public void Dispose()
        {
            Host.Run(Bridge.OnShutdown);
            Host.Dispose();
        }
    }

    /// <summary>The ArchiCAD bridge as the native add-on drives it: Export button, the ShareGUI's request, the add-on's data pushes.</summary>
    public class ArchicadBridgeTests : IClassFixture<ArchicadSession>, IDisposable
    {
        /// <summary>
        /// Captured at field initialisation, before the constructor body overwrites the global, so
        /// Dispose can put back the folder that was set before this test.
        /// </summary>
        readonly string savedFolder = ralveto.Utils.GlobalConfig.WorkingFolder;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder, and
        /// Dispose deletes it again.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "archicad-" + Path.GetRandomFileName());
        readonly ArchicadSession archicad;
        readonly BridgeVIM bridge;
        // What the add-on was handed back.
        readonly List<string> exportRequests = new List<string>();
        /// <summary>
        /// Holds the JSON of each marker the bridge passed to OnMarkerView.
        /// </summary>
        readonly List<string> shownMarkers = new List<string>();
        /// <summary>
        /// The defaults do nothing: an export that reaches the callback without a test-set
        /// pushModel only records the request, and sheetPrinted answers 1 without writing any
        /// files.
        /// </summary>
        Action pushModel = () => { };
        Func<string, int> sheetPrinted = json => 1;

        public ArchicadBridgeTests(ArchicadSession archicad)
        {
            this.archicad = archicad;
            bridge = archicad.Bridge;
            Directory.CreateDirectory(folder);
            ralveto.Utils.GlobalConfig.WorkingFolder = folder;
        }

        /// <summary>
        /// Restores the global folder first. A folder that can't be deleted is left behind rather
        /// than failing the test.
        /// </summary>
        public void Dispose()
        {
            ralveto.Utils.GlobalConfig.WorkingFolder = savedFolder;
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        // The add-on's callbacks (function pointers on the native side).
        void OnExportCallback(string json) { exportRequests.Add(json); pushModel(); }
        /// <summary>
        /// The useSections flag is ignored; only the marker JSON is kept.
        /// </summary>
        void OnMarkerView(string json, bool useSections) { shownMarkers.Add(json); }
        /// <summary>
        /// Reports the project location at the origin with an angle of π/2 radians.
        /// </summary>
        static void OnProjectLocation(ref double x, ref double y, ref double z, ref double angle) { x = 0; y = 0; z = 0; angle = Math.PI / 2; }
        int OnOpenSheet(string guid) { return 0; }
        /// <summary>
        /// Delegates to sheetPrinted so a test can replace what the add-on does when it is polled.
        /// </summary>
        int OnIsSheetOpen(string json) { return sheetPrinted(json); }

        /// <summary>The user presses the add-on's Export button: the bridge asks the ShareGUI for its export dialog (no service here, so nothing answers).</summary>
        void PressExport(string pln)
        {
            // The callbacks are this instance's methods, so the bridge's later calls land in this
            // test's lists and delegates.
            archicad.Host.Run(() => bridge.ShowExportDialog(OnExportCallback, OnMarkerView, OnProjectLocation, OnOpenSheet, OnIsSheetOpen, pln));
            Service.WaitCommandEnded();
        }

        /// <summary>What the service does with the ShareGUI's export request: the ArchiCAD app's rpcExport; the answer comes from the bridge's export thread.</summary>
        static ExportArgs RequestExport(byte[] request)
        {
            // The Answer's Set is handed over as the reply callback, and Wait blocks until the
            // bridge answers. The from argument is null because no calling app is involved here.
            var answer = new Answer<byte[]>();
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            master.rpcExport(null, request, answer.Set, new ralveto.ProgressAsync(null, false));
            return ExportArgs.Deserialize(answer.Wait());
        }

        /// <summary>The add-on's pushes for a small house: camera, a textured brick material, two storeys, a wall, a lamp and a saved 3D view.</summary>
        void PushHouse()
        {
            string texture = Path.Combine(folder, "brick.png");
            File.WriteAllBytes(texture, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            // Opens a progress bar of two steps. The STEP call further down is asserted to answer
            // 0.
            bridge.ProgressBar("Exporting", 2, 0 /* START */);
            bridge.ExportCamera(new double[] { 10, 5, 1.6, -1, 0, 0, 0, 0, 1, 0.5, 0, 0, 0, 172, 600 });
            bridge.ExportTexture(texture, 1);
            bridge.ExportMaterial("Brick", new double[] { 0.8, 0.3, 0.2, 0.1, 0.1, 0.1, 0, 0.5, 0.4, 1, 1, 1, 0 }, 1);
            bridge.ExportLevels(new[] { "Ground floor", "First floor" }, new[] { 0.0, 3.0 });
            bridge.CreateMeshPos(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 2, 3, 0 });
            // The 18 coordinates give 6 vertices and the 12 UV values give 6 pairs, one per
            // vertex. The string array alternates property names and values (Id W-1, Name north
            // wall, <m>Height 3). The test later finds "north wall" in the exported strings.
            bridge.CreateMesh(new double[] { 0, 0, 0, 4, 0, 0, 4, 0, 3, 0, 0, 0, 4, 0, 3, 0, 0, 3 }, new double[] { 0, 0, 1, 0, 1, 1, 0, 0, 1, 1, 0, 1 },
                new int[] { 1, 0, 2 }, new[] { "Id", "W-1", "Name", "north wall", "<m>Height", "3" }, (int)vimexp.ObjectDesc.ObjectType.Walls, 1234);
            Assert.Equal(0, bridge.ProgressBar("wall", 0, 2 /* STEP */));
            bridge.CreateLight(new double[] { 2, 2, 2.5, 1, 1, 0.9, 0, 800 });
            bridge.CreateViewPoints(new double[] { 10, 5, 1.6, -1, 0, 0, 0, 0, 1, 1, 2.5, 0, 0, 1 }, new[] { "Entrance", "vp-entrance" });
            // The bytes written under this fixed temp name are the ones the first test expects as
            // the project's thumbnail.
            File.WriteAllBytes(Path.GetTempPath() + "vzt_thumb.jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        }

        [Fact]
        public void ExportButton_ThenTheShareGuiRequest_WritesTheModelAsAProjectScene()
        {
            // Export is pressed before the project is prepared and before pushModel is set.
            // pushModel only has to be in place once the request makes the bridge call back.
            PressExport("/projects/house.pln");
            var args = Projects.PrepareExport("house", "house.pln", new ExportParams { model3d = true, views_within_model = true, positioning = PositioningType.ORIGIN });
            pushModel = PushHouse;

            // RequestExport returns only after the bridge has answered, and PushHouse has run
            // inside that call.
            var reply = RequestExport(ExportArgs.SerializeToBytes(args));

            // On failure, the message carries the full log.
            Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
            // Assert.Single checks that the add-on's export callback was called exactly once for
            // this export.
            var request = LitJson.JsonMapper.ToObject(Assert.Single(exportRequests));
            Assert.True((bool)request["is3dExport"]);
            // Without sheets in the export parameters, the request's sheet list holds "none".
            Assert.Equal("none", (string)request["sheets"][0]);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("house")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                var cad = back.Prj4_GetCads().Single(c => c.id == args.document_cad_id);
                string dbPath = cad.property.FullLocalPathByIndex(cad.link.root.index);
                var def = Projects.ReadSceneDef(Directory.GetFiles(Path.GetDirectoryName(dbPath), "*.vimexp").Single());
                Assert.Contains(def.materials, m => m.name == "Brick");
                Assert.Equal(new[] { "Ground floor", "First floor" }, def.levels.Select(l => l.name));
                using (var db = new SQLiteConnection(dbPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'north wall'"));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM StringsDictionary WHERE Value = 'POINT Light'"));
                }
                // The viewpoint is found by the identifier given as the second string to
                // CreateViewPoints.
                Assert.Equal("Entrance", back.GetViewPoint("vp-entrance").sViewPoint.name);
                Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, File.ReadAllBytes(back.Prj4_GetTrumbUrlOrFilePath()));
            }
        }

        [Fact]
        public void ExportWithRooms_WritesEachRoomTheAddOnPushes()
        {
            PressExport("/projects/rooms.pln");
            var args = Projects.PrepareExport("rooms", "rooms.pln", new ExportParams { model3d = true, rooms = true, positioning = PositioningType.ORIGIN });
            pushModel = () =>
            {
                PushHouse();
                // The room is pushed inside the same callback, after the rest of the house.
                bridge.CreateRoom(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 1, 1, 0 }, new[] { "Id", "R-1", "Name", "Kitchen" });
            };

            var reply = RequestExport(ExportArgs.SerializeToBytes(args));

            Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
        }

        [Fact]
        public void SheetsExport_PrintsEachChosenSheetThroughTheAddOn_AndAddsItToTheProject()
        {
            // The add-on hands over its layout book when the document opens: a root, and a folder with one layout.
            archicad.Host.Run(() => bridge.CreateSheetsArray(new object[] { "<new object>", "-1", "0", "Project", "<new object>", "0", "1", "Plans", "A101 Ground floor", "sh-1" }));
            // The layout book was handed over on the host thread before Export is pressed.
            PressExport("/projects/sheets.pln");
            var args = Projects.PrepareExport("sheets", "sheets.pln", new ExportParams { model3d = true, sheets = true, all_sheets = true, positioning = PositioningType.ORIGIN });
            pushModel = PushHouse;
            var polls = new List<string>();
            // The add-on prints the open layout and its thumbnail into the folders it was given, hands the sheet over and reports it printed.
            sheetPrinted = json =>
            {
                polls.Add(json);
                var where = LitJson.JsonMapper.ToObject(json);
                File.WriteAllBytes(Path.Combine((string)where["sheets_location"], "A101.pdf"), new byte[] { 0x25, 0x50, 0x44, 0x46 });
                File.WriteAllBytes(Path.Combine((string)where["thumbs_location"], "A101.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                bridge.CreateSheet("{\"name\":\"Ground floor\",\"number\":\"A101\",\"guid\":\"sh-1\",\"pfd_path\":\"C:/out/A101.pdf\",\"revision\":\"B\",\"bb_min\":[0,0],\"bb_max\":[0.84,0.59],\"ports\":[]}");
                return 1;
            };

            var reply = RequestExport(ExportArgs.SerializeToBytes(args));

            Assert.True(reply.res == 0, reply.error_message + "\n" + amazon.lib.Log.FullLog(0));
            // With all_sheets set, the request names the layout's guid sh-1 from the sheets array
            // rather than "none".
            Assert.Equal("sh-1", (string)LitJson.JsonMapper.ToObject(Assert.Single(exportRequests))["sheets"][0]);
            Assert.Single(polls);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("sheets")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                // The revision ends up with exactly one sheet, whose number and name come from the
                // CreateSheet JSON.
                var sheet = back.GetListSheets().Single();
                Assert.Equal("A101", sheet.sheet.number);
                Assert.Equal("Ground floor", sheet.sheet.name);
                Assert.True(File.Exists(sheet.LocalPath));
            }
        }

        [Fact]
        public void ExportRequest_WhileAnExportRuns_IsRefused()
        {
            PressExport("/projects/busy.pln");
            var args = Projects.PrepareExport("busy", "busy.pln", new ExportParams { model3d = true, positioning = PositioningType.ORIGIN });
            var second = new Answer<byte[]>();
            // While the add-on is still pushing the model, another export request reaches the bridge.
            pushModel = () =>
            {
                PushHouse();
                // A second OnExport arrives from inside the first export's callback. Waiting on
                // its answer here checks that it is refused with -3 and "Protocol conflict" while
                // the first export is still running.
                bridge.OnExport(null, ExportArgs.SerializeToBytes(args), second.Set, new ralveto.ProgressAsync(null, false));
                var refused = ExportArgs.Deserialize(second.Wait());
                Assert.Equal(-3, refused.res);
                Assert.Equal("Protocol conflict", refused.error_message);
            };

            var reply = RequestExport(ExportArgs.SerializeToBytes(args));

            Assert.NotNull(second.Wait());
            // The refused request does not disturb the first export, which still answers 0.
            Assert.True(reply.res == 0, reply.error_message);
        }

        [Fact]
        public void ExportRequest_ThatCannotBeRead_IsAnsweredWithTheError()
        {
            PressExport("/projects/bad.pln");

            // These bytes do not read as ExportArgs. The bridge answers -3 with a message and
            // never calls the add-on, so exportRequests stays empty.
            var reply = RequestExport(new byte[] { 0x0A, 0x05, 0x01 });

            Assert.Equal(-3, reply.res);
            Assert.False(string.IsNullOrEmpty(reply.error_message));
            Assert.Empty(exportRequests);
        }

        /// <summary>The viewer asks the CAD app over the service (rpcRequestMarker) and waits for its answer.</summary>
        static SMarkerApi RequestMarker(SMarkerApi request)
        {
            // Returns null when the bridge answers with no bytes, and the deserialised reply
            // otherwise.
            var answer = new Answer<byte[]>();
            var master = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
            master.rpcRequestMarker(null, SMarkerApi.SerializeToBytes(request), answer.Set);
            var bytes = answer.Wait();
            return bytes == null ? null : SMarkerApi.Deserialize(bytes);
        }

        [Fact]
        public void IssueShownInTheViewer_IsHandedToTheAddOnToShowInArchicad()
        {
            // The user opens the issue tracker from the add-on's toolbar.
            archicad.Host.Run(() => bridge.BR_IssueTrackerStart(OnMarkerView, OnProjectLocation));
            Service.WaitCommandEnded();
            // The marker's GUID is expected back unchanged in the JSON the add-on is handed.
            var marker = new SMarker { GUID = Guid.NewGuid(), version = 1, camera = new SMarker.CameraTransform { position = new Vector3(1, 2, 3), forward = new Vector3(0, 0, -1), up = new Vector3(0, 1, 0), fov = 45 } };

            var reply = RequestMarker(new SMarkerApi { code = SMarkerApi.Code.MARKER_VIEW, marker = marker });

            Assert.Equal(0, reply.result);
            var shown = LitJson.JsonMapper.ToObject(Assert.Single(shownMarkers));
            Assert.Equal(marker.GUID.ToString(), (string)shown["GUID"]);
        }

        [Fact]
        public void NewIssueFromArchicad_CarriesTheAddOnsViewIntoTheMarker()
        {
            // The JSON names these two files. The screen file's bytes come back as the new
            // marker's snapshot.
            string screen = Path.Combine(folder, "screen.png"), thumb = Path.Combine(folder, "thumb.png");
            File.WriteAllBytes(screen, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(thumb, new byte[] { 4 });
            string json = "{\"thumb\":\"" + thumb + "\",\"screen\":\"" + screen + "\"" +
                ",\"CamPos\":{\"x\":10,\"y\":1.6,\"z\":-5},\"CamDir\":{\"x\":0,\"y\":0,\"z\":1},\"selections\":[\"W-1\"]" +
                ",\"BoundingBox_Max\":{\"x\":4,\"y\":3,\"z\":4},\"BoundingBox_Min\":{\"x\":0,\"y\":0,\"z\":0}}";
            // The user presses the add-on's New issue button; the viewer then asks for the new marker.
            archicad.Host.Run(() => bridge.OnButtonNewIssue(json, OnMarkerView, OnProjectLocation));
            Service.WaitCommandEnded();

            // MARKER_NEW carries no marker. The reply's marker is built from the view the New
            // issue button passed, with selection W-1.
            var reply = RequestMarker(new SMarkerApi { code = SMarkerApi.Code.MARKER_NEW });

            Assert.Equal(0, reply.result);
            Assert.Equal("W-1", reply.marker.selections.Single().authoring_tool_id);
            Assert.Equal(new byte[] { 1, 2, 3 }, reply.marker.snapshot.buffer_original);
            // Matches the z of the CamDir given in the button's JSON.
            Assert.Equal(1.0, reply.marker.camera.forward_bind.z);
        }
    }
}
