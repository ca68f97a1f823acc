/*
 * Tests how the service starts the viewer, ShareGUI and CAD programs. Each LaunchedProgram is
 * given a registry key and an optional value name, and records every start, which is split on | to
 * check what was passed. The launch helper calls a share method under the ServiceServer lock and
 * waits for its callback. Tests end the apps they start by aborting their peer. The exit test
 * swaps in its own ServiceServer.Exit and ActionOnConnected handler, then restores them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using DorviLin;
using Xunit;

namespace Service.Tests
{
    /// <summary>S4: the service starts the Viewer, ShareGUI and CAD programs from the paths in the registry.</summary>
    [Collection("service")]
    public class LaunchTests
    {
        readonly ServiceFixture service;

        public LaunchTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>Runs a launch as the service's main thread does; the app that joined from it, or null.</summary>
        static AppServer launch(Action<AppShareMasterServer, Action<AppServer>> start)
        {
            // The lock covers only the call itself, while the callback may arrive later. A timeout
            // fails the test, and a callback given null returns null.
            var done = new ManualResetEvent(false);
            AppServer launched = null;
            lock (ServiceServer.Singleton)
                start(ServiceServer.Singleton.appShare, app => { launched = app; done.Set(); });
            Assert.True(done.WaitOne(ServiceFixture.Wait), "launch not answered");
            return launched;
        }

        [Fact]
        public void TheViewerIsStartedWithItsProjectAndKnownWhenItJoins()
        {
            using (var viewer = new LaunchedProgram(AppType.Viewer, @"Software\Daltalia LLC\Evvirel4\Viewer"))
            {
                var project = new ralveto.ProjectReference("bucket-1", "/p/alpha.vimproj", null);
                var app = launch((share, joined) => share.LaunchViewer(project, "mode=view", joined));
                Assert.IsType<AppViewerMirrorServer>(app);
                var start = viewer.Starts[0].Split('|');
                Assert.Equal("bucketName=bucket-1 fileToOpenUrl=file:///p/alpha.vimproj mode=view", start[2]);
                app.peer.abort();
            }
        }

        [Fact]
        public void ACadProgramGetsItsFileInAVariableAndIsClosedByTheService()
        {
            using (var cad = new LaunchedProgram(AppType.Revit, @"Software\Daltalia LLC\Evvirel4\CADs\Revit"))
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            {
                // The true flag goes with three strings: the program's script, the file to open,
                // and the name of the variable meant to carry that file.
                var arg = new MsgArg { asBool = new MsgArgBool { val = true }, asStrings = new MsgStrings { list = { cad.Script, "/m/tower.rvt", "EVVIREL_CAD_FILE" } } };
                RPC.Result result;
                var data = Rpc.RequestBytes(service.Me, service.Me.appShare, "rpcRequestLaunchCad", arg.SerializeToBytes(), out result);
                var app = ServiceServer.Singleton.router.peers[MsgArgInt.Deserialize(data).val].app;
                Assert.IsType<AppCadMirrorServer>(app);
                // Field 1 holds the variable's value, the file, while field 2, the command-line
                // arguments, is empty.
                Assert.Equal("/m/tower.rvt", cad.Starts[0].Split('|')[1]);
                Assert.Equal("", cad.Starts[0].Split('|')[2]);

                // The client-side mirror is fetched before the close, so its IsConnected can be
                // watched afterwards.
                var mirror = ServiceFixture.WaitFor(() => ServiceClient.Singleton.GetApp(app.PeerID));
                lock (ServiceServer.Singleton)
                    ServiceServer.Singleton.appShare.CloseAppProcess(app);
                Assert.True(SpinWait.SpinUntil(() => !mirror.IsConnected, ServiceFixture.Wait));

                // The next program does not inherit the CAD's variable.
                int guiPeer = Rpc.Request(service.Me, service.Me.appShare, "rpcRequestUploaderStart", null).asInt.val;
                Assert.IsType<AppShareGUIMirrorServer>(ServiceServer.Singleton.router.peers[guiPeer].app);
                Assert.Equal("", gui.Starts[0].Split('|')[1]);
                ServiceServer.Singleton.router.peers[guiPeer].abort();
            }
        }

        [Fact]
        public void AnAppEndsTheServiceWhichStartsTheViewerFirst()
        {
            // The original Exit is kept for restoring at the end. Meanwhile each exit code is
            // added to the collection instead.
            var exit = ServiceServer.Singleton.Exit;
            var exited = new BlockingCollection<int>();
            ServiceServer.Singleton.Exit = exited.Add;
            var joined = new BlockingCollection<AppClient>();
            // The handler ignores this test's own client and any app that is not a viewer.
            Action<AppClient> onJoin = app => { if (app != service.Me && app.config.type == AppType.Viewer) joined.Add(app); };
            lock (ServiceClient.Singleton)
                service.Me.ActionOnConnected += onJoin;
            using (var viewer = new LaunchedProgram(AppType.Viewer, @"Software\Daltalia LLC\Evvirel4\Viewer"))
            {
                service.Me.appShare.rpc.action("rpcOnExitServiceAndStartViewer", null, service.Me.appShare, false);
                int code;
                Assert.True(exited.TryTake(out code, ServiceFixture.Wait));
                // The service exits with code -1 and then starts the viewer with empty arguments.
                Assert.Equal(-1, code);
                AppClient app;
                Assert.True(joined.TryTake(out app, ServiceFixture.Wait));
                Assert.Equal("", viewer.Starts[0].Split('|')[2]);
                ServiceServer.Singleton.router.peers[app.PeerID].abort();
            }
            lock (ServiceClient.Singleton)
                service.Me.ActionOnConnected -= onJoin;
            ServiceServer.Singleton.Exit = exit;
        }

        /// <summary>A due night export: the ShareGUI's scheduler has the service start the task's CAD with its model (ImportSheduler.launchCad).</summary>
        [Fact]
        public void TheShareGuiHasTheServiceStartTheCadOfANightExport()
        {
            AppMirrorClient gui;
            using (var cad = new LaunchedProgram(AppType.Revit, @"Software\Daltalia LLC\Evvirel4\CADs\Revit"))
            using (var process = service.StartApp(AppType.ShareGUI, out gui))
            {
                // The path is quoted because it contains a space, and it arrives in the arguments
                // field without the quotes.
                var launch = new MsgArg { asStrings = new MsgStrings { list = { cad.Script, "\"/m/night tower.rvt\"" } } };
                RPC.Result result;
                // The relay carries the method name in asString and the serialized launch
                // arguments in asBinary.
                var data = Rpc.RequestBytes(gui, gui, "rpcRequestRelay", new MsgArg { asString = "rpcRequestLaunchCad", asBinary = launch.SerializeToBytes() }.SerializeToBytes(), out result);
                var app = (AppCadMirrorServer)ServiceServer.Singleton.router.peers[MsgArgInt.Deserialize(data).val].app;
                Assert.Equal("/m/night tower.rvt", cad.Starts[0].Split('|')[2]);
                // The test polls until the CAD mirror reports the model as its active document.
                Assert.True(SpinWait.SpinUntil(() => app.documentActive == "/m/night tower.rvt", ServiceFixture.Wait));
                app.peer.abort();
                process.Kill();
            }
        }

        [Fact]
        public void AProgramWithNoPathIsReportedAtOnce()
        {
            // With no program path, LaunchCad calls back with null instead of starting anything.
            Assert.Null(launch((share, joined) => share.LaunchCad(null, null, null, false, joined)));
        }
    }
}
