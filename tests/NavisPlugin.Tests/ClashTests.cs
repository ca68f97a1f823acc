/*
 * Tests of the plugin's clash handling, run against a Navisworks model built in memory. Model
 * builds two overlapping items from two source files and runs one hard test between them, so the
 * test holds exactly one result. Ask sends a clash request through the shared host and decodes the
 * answer. The first test lists, fetches in full and writes back a changed issue. The second drives
 * the ShareGUI-side export chain: lock, send the clash parts, mark done, and poll a queue until
 * its callback fires. The third checks that unknown results are left out.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using vim;
using BribeRo;
using ClashTest = Autodesk.Navisworks.Api.Clash.ClashTest;
using Xunit;

namespace NavisPlugin.Tests
{
    /// <summary>The clash job: the ShareGUI's clash requests answered from the model's clash tests, and issue changes written back.</summary>
    [Collection("navis")]
    public class ClashTests
    {
        /// <summary>
        /// This is the shared host of the "navis" collection, so the tests share one session and
        /// MainDocument is rebuilt by each call of Model.
        /// </summary>
        readonly Host host;
        public ClashTests(Host host) { this.host = host; }

        /// <summary>Two models (a Revit one with a duct, an IFC one with a beam) whose items overlap, and a hard test between them, run.</summary>
        internal static ClashTest Model()
        {
            // Replacing MainDocument drops whatever an earlier test built.
            var doc = new Document { FileName = "/tmp/site.nwf", Title = "site" };
            Application.MainDocument = doc;
            var hvac = new ModelItem { DisplayName = "hvac.rvt" };
            var duct = hvac.Add(new ModelItem { DisplayName = "Duct", ClassDisplayName = "Duct" });
            duct.SetGeometry(Box(0, 0, 0, 4, 1, 1));
            duct.PropertyCategories.Add("LcRevitId").Add("LcOaNat64AttributeValue", VariantData.FromInt32(4711));
            duct.PropertyCategories.Add("Element").Add("Category", "Ducts");
            doc.Models.Add(new Model("/models/hvac.rvt", hvac) { Creator = "LcNwcLoaderPlugin:lcldrevit" });
            var str = new ModelItem { DisplayName = "structure.ifc" };
            var beam = str.Add(new ModelItem { DisplayName = "Beam" });
            // The duct spans x 0..4, y 0..1, z 0..1 and the beam spans x 1..3, y −1..1, z
            // 0.5..2.5, so they overlap in x 1..3, y 0..1, z 0.5..1 and the test finds one clash.
            beam.SetGeometry(Box(1, -1, 0.5, 2, 2, 2));
            beam.PropertyCategories.Add("IFC").Add("GLOBALID", "2O2Fr$t4X7Zf8NOew3FLOH");
            doc.Models.Add(new Model("/models/structure.ifc", str) { Creator = "LcIfcLoader:lcldifc" });
            var grid = new GridSystem();
            // The level at elevation 0 is what the full answer reports as the item's level.
            grid.Levels.Add(new GridLevel("Level 1", 0));
            doc.Grids.Systems.Add(grid);
            var test = new ClashTest { DisplayName = "Ducts vs Beams" };
            test.SelectionA.Add(hvac);
            test.SelectionB.Add(str);
            doc.Clash.TestsData.Tests.Add(test);
            doc.Clash.TestsData.TestsRunTest(test);
            return test;
        }

        /// <summary>The 12 triangles of a box from (x,y,z) of size (dx,dy,dz).</summary>
        static double[] Box(double x, double y, double z, double dx, double dy, double dz)
        {
            // Corners 0–3 are the bottom face at z and corners 4–7 the top at z + dz, in the same
            // order.
            var p = new[] { new[] { x, y, z }, new[] { x + dx, y, z }, new[] { x + dx, y + dy, z }, new[] { x, y + dy, z },
                new[] { x, y, z + dz }, new[] { x + dx, y, z + dz }, new[] { x + dx, y + dy, z + dz }, new[] { x, y + dy, z + dz } };
            // There are 36 indices, three per triangle, and two triangles for each of the six
            // faces.
            int[] f = { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
            // Each index yields its corner's three coordinates, so the array holds 108 doubles.
            return f.SelectMany(i => p[i]).ToArray();
        }

        SMarkerApi Ask(SMarkerApi request)
        {
            // The request is serialized, sent as rpcRequestClashes, and the reply decoded as an
            // SMarkerApi.
            return SMarkerApi.Deserialize(host.Ask("rpcRequestClashes", SMarkerApi.SerializeToBytes(request)));
        }

        [Fact]
        public void ClashRequests_ListTheResults_GiveThemInFull_AndWriteIssueChangesBack()
        {
            // Model runs the test, so its single child is the duct–beam result.
            var test = host.Run(() => Model());
            var result = (ClashResult)test.Children.Single();

            // The clash button asks the ShareGUI to open its clash window.
            Assert.Equal(0, host.Press("ID_Tab_1_Panel_1_Button_4"));
            host.WaitHeard("rpcRequestExportClashes");

            // The preview lists the tests and one marker per result, carrying the result's and the
            // test's GUIDs and its status.
            var list = Ask(new SMarkerApi { code = SMarkerApi.Code.GetHtmlClashesPreview });
            Assert.Equal(0, list.result);
            Assert.Equal("Ducts vs Beams", list.clash_tests.Single().name);
            var marker = list.markers.Single();
            Assert.Equal(result.Guid.ToString(), marker.clash.guid);
            Assert.Equal(test.Guid.ToString(), marker.clash.test_guid);
            Assert.Equal((int)ClashResultStatus.New, marker.clash.navisworks_status);

            // The full request takes the preview's markers back and fills in the items, sources,
            // ids, categories and level.
            var full = Ask(new SMarkerApi { code = SMarkerApi.Code.ClashesGetFull, markers = list.markers, clash_box_scale = 1 });
            var item = full.markers.Single().clash.items.Single();
            Assert.Equal("hvac.rvt", item.src0);
            Assert.Equal("structure.ifc", item.src1);
            Assert.Equal("4711", item.authoring_tool_id0);
            Assert.Equal("2O2Fr$t4X7Zf8NOew3FLOH", item.authoring_tool_id1);
            Assert.Equal("Ducts", item.category0);
            Assert.Equal("Level 1", item.level);
            // The item details also come back as comment text.
            Assert.Contains(full.markers.Single().comments, c => c.text.Contains("Item 1:\n    Name: Duct") && c.text.Contains("Level: Level 1"));

            // The issue was resolved and commented in the viewer: Navisworks' result follows.
            var changed = full.markers.Single();
            // The marker is changed in status, assignee and comments, then sent back with
            // FinalizeImportExport so the plugin applies it to the Navisworks result.
            changed.clash.navisworks_status = (int)Marker.Clash.NavisworksClashStatus.Resolved;
            changed.clash.assigned = "anna";
            changed.comments = new System.Collections.Generic.List<SMarker.Comment> { new SMarker.Comment { author = "anna", text = "moved the duct" } };
            var upd = Ask(new SMarkerApi { code = SMarkerApi.Code.FinalizeImportExport, markers = new System.Collections.Generic.List<SMarker> { changed }, clash_tests = full.clash_tests });
            Assert.Equal(0, upd.result);
            Assert.Equal(ClashResultStatus.Resolved, result.Status);
            Assert.Equal("anna", result.AssignedTo);
            Assert.Equal("moved the duct", result.Comments.Single().Body);
        }

        /// <summary>
        /// The ShareGUI's clash export (doExportClashes, through ClashExport): the project's issue
        /// changes go to Navisworks in a part, written into the clash results, between the lock
        /// state's start and end, each answered, so the next clash request is served.
        /// </summary>
        [Fact]
        public void ClashExport_WritesTheIssueChangesIntoTheResults_AndEndsTheLock()
        {
            var test = host.Run(() => Model());
            var result = (ClashResult)test.Children.Single();
            // The issue starts from the preview's marker, so its GUIDs match the clash result.
            var issue = Ask(new SMarkerApi { code = SMarkerApi.Code.GetHtmlClashesPreview }).markers.Single();
            issue.clash.navisworks_status = (int)Marker.Clash.NavisworksClashStatus.Approved;
            issue.clash.assigned = "bob";
            // Marker storage, the cloud projects path and the current user are all set up here,
            // because the export chain below depends on each of them.
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(host.WorkingFolder);
            amazon.lib.RevisionControl.cloudProjectsPath = host.WorkingFolder;
            UserInfo.CurrentUser = new UserInfo(new amazon.lib.Ticket("bob@example.test&token&&&&2099-01-01T00:00:00Z"), "bob@example.test", null);
            using (var prj = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("clashes")))
            {
                Assert.NotNull(prj.initProjectV4("clashes"));
                // −2 means that no answer has come yet; the done callback replaces it with the
                // result code.
                int state = -2;
                // The calls must nest in this order: the markers request opens the data, SetLock
                // starts the lock state, and the parts and SetStateDone are sent inside its
                // callback.
                prj.RequestMarkersData_KeepOpenAndCall((res, resInfo, api, prs) =>
                    host.Mirror.DoCadMirror_SendToEvvirel_SetLock(prj, res, resInfo, prs, (res2, resInfo2, prs2) =>
                    {
                        Marker.api.addImportClashOp(new SMarkerOperation { code = SMarkerOperation.Code.Add, in_marker = issue });
                        Marker.api.AddComments(Marker.api.GetLoaded(issue.GUID), new System.Collections.Generic.List<Marker.Comment> { new Marker.TextComment("bob", "ok as built") });
                        // The change log must hold the add and the comment; if it were empty,
                        // nothing would be sent to Navisworks.
                        var ops = new SMarkerOperations { operations = Marker.api.getCache().getLogChanges().ToList() };
                        Assert.NotEmpty(ops.operations);
                        host.Mirror.DoCadMirror_SendToEvvirel_UpdateClashesParts(SMarkerOperations.SerializeToBytes(ops));
                        // Disposing the api in the done callback closes the data that
                        // KeepOpenAndCall kept open.
                        host.Mirror.DoCadMirror_SendToEvvirel_SetStateDone(resInfo2, (r, viewer, p) => { state = r; api.Dispose(); });
                    }));
                // Callbacks only run when WorkersQueue is updated, so the test pumps it for up to
                // 1000 × 10 ms, about 10 s.
                for (int i = 0; i < 1000 && state == -2; ++i)
                {
                    WorkersQueue.update();
                    System.Threading.Thread.Sleep(10);
                }
                Assert.Equal(0, state);
            }
            Assert.Equal(ClashResultStatus.Approved, result.Status);
            Assert.Equal("bob", result.AssignedTo);
            Assert.Equal("ok as built", result.Comments.Single().Body);
            // A clash request that is answered again shows that the lock state has ended.
            Assert.Equal(0, Ask(new SMarkerApi { code = SMarkerApi.Code.ClashesGetShort }).result);
        }

        /// <summary>
        /// A marker whose GUID matches no result in the model yields no markers, whether the answer
        /// holds null or an empty list.
        /// </summary>
        [Fact]
        public void FullRequest_LeavesOutResultsTheModelDoesNotHold()
        {
            host.Run(() => Model());
            var full = Ask(new SMarkerApi { code = SMarkerApi.Code.ClashesGetFull, markers = new System.Collections.Generic.List<SMarker> { new SMarker { clash = new SMarker.Clash { guid = Guid.NewGuid().ToString() } } } });
            Assert.Equal(0, full.result);
            Assert.True(full.markers == null || full.markers.Count == 0);
        }
    }
}
