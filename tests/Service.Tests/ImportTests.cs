/*
 * Tests the service's import request. The import helper sends rpcRequestImport with a file path
 * from this test's client to its share app; the reply's int carries a result code and its string a
 * message. The first test maps extensions to importer location names with none registered. The
 * second registers an FBX importer and a ShareGUI, then announces an open viewer project. The
 * third starts the import scheduler and watches the ShareGUI launch again until its program is
 * gone.
 */
using System.Threading;
using DorviLin;
using Xunit;

namespace Service.Tests
{
    /// <summary>S5: files the viewer asks to import go to their importer; the import scheduler runs again when it asks.</summary>
    [Collection("service")]
    public class ImportTests
    {
        readonly ServiceFixture service;

        public ImportTests(ServiceFixture service)
        {
            this.service = service;
        }

        MsgArg import(string file)
        {
            return Rpc.Request(service.Me, service.Me.appShare, "rpcRequestImport", new MsgArg { asString = file });
        }

        [Fact]
        public void AFileGoesToTheImporterOfItsType()
        {
            // An extension that no importer claims gives an Error code and the message "Unknown
            // import type".
            var unknown = import("/m/model.xyz");
            Assert.Equal((int)amazon.lib.Result.Error, unknown.asInt.val);
            Assert.Equal("Unknown import type", unknown.asString);
            // MODEL.IFC and .ifczip both resolve to ImportIFC, so the extension match ignores
            // case.
            Assert.Equal("Location ImportIFC not found", import("/m/MODEL.IFC").asString);
            Assert.Equal("Location ImportIFC not found", import("/m/model.ifczip").asString);
            Assert.Equal("Location ImportOBJ not found", import("/m/model.obj").asString);
            Assert.Equal("Location ImportFBX not found", import("/m/model.fbx").asString);
        }

        [Fact]
        public void AnImportStartsTheImporterAndHandsItsDocumentToTheShareGuiForTheViewersProject()
        {
            using (var importer = new LaunchedProgram(AppType.ImportFBX, @"Software\Daltalia LLC\Evvirel4\CADs\ImportFBX"))
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            {
                // Without a project open in the viewer, there is nothing to import into.
                Assert.Equal("Viewer close project", import("/m/tower.fbx").asString);

                // The broadcast announces that a viewer has project /p/alpha in bucket b1 open,
                // which lets the next import proceed.
                service.Me.PostBroadcast(new MsgViewer { code = MsgViewer.Code.CurProjectOpen, projectRef = new ProjectRef { bucketName = "b1", filePath = "/p/alpha" } }.SerializeToBytes());
                var answer = import("/m/tower.fbx");
                Assert.Equal((int)amazon.lib.Result.Ok, answer.asInt.val);
                // The importer's second recorded start has the imported file as its third | field.
                Assert.Equal("/m/tower.fbx", importer.Starts[1].Split('|')[2]);
                Assert.Equal(2, gui.Starts.Length);
            }
            ServiceFixture.Drop<AppShareGUIMirrorServer>();
            ServiceFixture.Drop<AppCadMirrorServer>();
        }

        [Fact]
        public void TheSchedulerIsStartedAgainAtTheTimeItAnswers()
        {
            var stopped = new ManualResetEvent(false);
            // The handler signals once the log reports that the scheduler could not be launched.
            System.Action<string> onLog = line => { if (line.Contains("Error launching ImportSheduler")) stopped.Set(); };
            SLog.OnMsg += onLog;
            using (var gui = new LaunchedProgram(AppType.ShareGUI, @"Software\Daltalia LLC\Evvirel4\Service", "LocationGUI"))
            {
                // The call runs under the server lock, as it would on the service's main thread.
                lock (ServiceServer.Singleton)
                    ServiceServer.Singleton.appShare.launchImportSheduler(false);
                // The ShareGUI answers "next run in four seconds": the service starts it again then.
                Assert.True(SpinWait.SpinUntil(() => gui.Starts.Length >= 2, ServiceFixture.Wait));
                // The two starts differ in their first field, so they are separate launches.
                Assert.NotEqual(gui.Starts[0].Split('|')[0], gui.Starts[1].Split('|')[0]);
            }
            // Without its program the next run cannot start, and the loop ends there.
            Assert.True(stopped.WaitOne(ServiceFixture.Wait));
            // The handler is removed so that logs from later tests do not reach it.
            SLog.OnMsg -= onLog;
            ServiceFixture.Drop<AppShareGUIMirrorServer>();
        }
    }
}
