/*
 * xUnit tests against the shared ServiceFixture. Each test starts an app process or a
 * LaunchedProgram, sends RPCs through the service, and checks the replies or what the service's
 * router holds. StartApp returns the process and gives the joined app's client through an out
 * parameter. Tests that start an app kill its process before they end, and tests that bring up a
 * ShareGUI call ServiceFixture.Drop for its mirror server type afterwards. The last test holds a
 * lock from this side, so the viewer's request for it stays pending until the viewer is killed.
 */
using DorviLin;
using Xunit;

namespace Service.Tests
{
    /// <summary>S1: apps join the service with their type, and RPC calls reach the other app and answer.</summary>
    [Collection("service")]
    public class ConnectTests
    {
        readonly ServiceFixture service;

        /// <summary>
        /// xUnit passes in the fixture. Classes in the same collection share one instance and do
        /// not run in parallel with each other.
        /// </summary>
        public ConnectTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void AnAppJoinsWithItsTypeAndCallsReachIt()
        {
            AppMirrorClient cad;
            using (var process = service.StartApp(AppType.Revit, out cad))
            {
                // The Revit app appears as a CAD mirror on both sides: as an AppCadMirrorClient
                // here, and as an AppCadMirrorServer under its PeerID in the service's router.
                // This test's own client sees the share app with type Share.
                Assert.IsType<AppCadMirrorClient>(cad);
                Assert.IsType<AppCadMirrorServer>(ServiceServer.Singleton.router.peers[cad.PeerID].app);
                Assert.IsType<AppShareMirrorClient>(service.Me.appShare);
                Assert.Equal(AppType.Share, service.Me.appShare.config.type);

                // The call goes from the app's client to itself, and the answer carries "Revit:"
                // in front of the text sent.
                Assert.Equal("Revit:hello", Rpc.Request(cad, cad, "rpcRequestEcho", new MsgArg { asString = "hello" }).asString);

                RPC.Result result;
                // An unknown method gives a null reply and reports NotFound through the out
                // result.
                Assert.Null(Rpc.Request(cad, cad, "rpcRequestNoSuchThing", null, out result));
                Assert.Equal(RPC.Result.NotFound, result);
                process.Kill();
            }
        }

        [Fact]
        public void ACadAppsExportRequestReachesTheShareGuiWithTheAppNamed()
        {
            AppMirrorClient cad;
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            using (var process = service.StartApp(AppType.Revit, out cad))
            {
                // The ShareGUI answers with the app the service named as asking.
                Assert.Equal(cad.PeerID, Rpc.Request(cad, cad, "rpcRequestRelay", new MsgArg { asString = "rpcRequestExport" }).asInt.val);
                // A single recorded start shows that the relayed export launched the ShareGUI
                // exactly once.
                Assert.Equal(1, gui.Starts.Length);
                process.Kill();
            }
            ServiceFixture.Drop<AppShareGUIMirrorServer>();
        }

        [Fact]
        public void ACadAppsPreviewGeneratorIsAShareGuiSetUpForIt()
        {
            AppMirrorClient cad;
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            using (var process = service.StartApp(AppType.Revit, out cad))
            {
                RPC.Result result;
                // The reply comes back as raw bytes, which decode to the generator's peer id; that
                // id is looked up on the client side through WaitFor.
                var data = Rpc.RequestBytes(cad, cad, "rpcRequestRelay", new MsgArg { asString = "rpcRequestPreviewGenerator" }.SerializeToBytes(), out result);
                var generator = ServiceFixture.WaitFor(() => ServiceClient.Singleton.GetApp(MsgArgInt.Deserialize(data).val));
                Assert.Equal(AppType.ShareGUI, generator.config.type);
                // The generator's rpcWaitPreview answers with the CAD app's peer id, which shows
                // it was set up for that app.
                Assert.Equal(cad.PeerID, MsgArgInt.Deserialize(Rpc.RequestBytes(generator, generator, "rpcWaitPreview", null, out result)).val);
                process.Kill();
            }
            ServiceFixture.Drop<AppShareGUIMirrorServer>();
        }

        [Fact]
        public void AViewerAppHasTheShareGuiWriteItsIssueSpreadsheet()
        {
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            {
                // The output file sits beside the launched program's script, and its text is
                // compared below.
                var outFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(gui.Script), "issues.xlsx");
                var done = new System.Threading.ManualResetEvent(false);
                amazon.lib.ResultInfo result = default(amazon.lib.ResultInfo);
                // The callback runs on another thread, so the result is stored and the event is
                // signalled; the test then waits with ServiceFixture.Wait as its timeout.
                service.Me.RequestExportToExcel(new ralveto.ProjectReference("b7", ralveto.ProjectReference.MakeFilePath("Tower"), null), "Tower", new System.Collections.Generic.List<string> { "g1", "g2" }, outFile,
                    res => { result = res; done.Set(); });
                Assert.True(done.WaitOne(ServiceFixture.Wait));
                Assert.True(result.IsOk, result.ToString());
                // The program writes the fields it received: bucket, file path, name, and the
                // group ids joined with commas.
                Assert.Equal("b7|Tower|Tower|g1,g2", System.IO.File.ReadAllText(outFile));
            }
            ServiceFixture.Drop<AppShareGUIMirrorServer>();
        }

        [Fact]
        public void AnAppThatDropsLeavesTheOthersAndItsPendingCallsFail()
        {
            AppMirrorClient viewer;
            var process = service.StartApp(AppType.Viewer, out viewer);
            // The app holds no lock and waits for one held here: its answer never comes.
            var locked = new System.Threading.ManualResetEvent(false);
            var asked = new System.Threading.ManualResetEvent(false);
            // The second callback signals that this side holds the lock. The third fires when a
            // peer asks for it, and only the viewer's peer sets asked.
            var held = service.Me.appShare.rpc.requestLock("rpcLockHostProject", new MsgArg { asString = "/tmp/drop" }.SerializeToBytes(),
                (p, peer) => { }, p => locked.Set(), (p, peer) => { if (peer == viewer.PeerID) asked.Set(); }, res => { });
            Assert.True(locked.WaitOne(ServiceFixture.Wait));
            var pending = new System.Threading.ManualResetEvent(false);
            RPC.Result result = RPC.Result.Ok;
            viewer.rpc.request("rpcRequestLock", new MsgArg { asString = "/tmp/drop" }.SerializeToBytes(), (r, data) => { result = r; pending.Set(); });
            // Waiting for the viewer's ask ensures its request is pending before the process is
            // killed.
            Assert.True(asked.WaitOne(ServiceFixture.Wait));
            process.Kill();
            Assert.True(pending.WaitOne(ServiceFixture.Wait));
            // The pending call ends as Disconnected, the client no longer knows the app, and its
            // mirror reports itself disconnected.
            Assert.Equal(RPC.Result.Disconnected, result);
            Assert.Null(ServiceClient.Singleton.GetApp(viewer.PeerID));
            Assert.False(viewer.IsConnected);
            // Cancelling releases the lock on /tmp/drop, so later tests in the shared fixture do
            // not find it held.
            held.CancelRequest();
        }
    }
}
