using System;
using System.Threading;
using System.Windows.Threading;
using DorviLin;
using Microsoft.Win32;
using vim;
using Xunit;

namespace Apps.Tests
{
    /// <summary>
    /// WelraRio (027) as its program runs it: the master made on the thread of the app's dispatcher
    /// (with the app), an export asked through Core's AppCadMasterClient.rpcExport, the answer and
    /// the app's end.
    /// </summary>
    public class WelraRioTests
    {
        /// <summary>Runs an export request; returns its answer once the app has ended.</summary>
        static ExportArgs export(ExportHandlerArgs request)
        {
            AppWelraRioMaster master = null;
            var made = new ManualResetEvent(false);
            var app = new Thread(() =>
            {
                new System.Windows.Application();
                master = new AppWelraRioMaster();
                made.Set();
                Dispatcher.Run();
            });
            app.Start();
            Assert.True(made.WaitOne(30000));
            Assert.Same(master, MarkersApp.Instance);

            byte[] answer = null;
            master.rpcExport(null, ExportHandlerArgs.SerializeToBytes(request), data => answer = data, new ralveto.ProgressAsync());
            // The answer ends the app (Application.Shutdown), as it ends the automation process.
            Assert.True(app.Join(30000), "the app did not end");
            Assert.NotNull(answer);
            return ExportArgs.Deserialize(answer);
        }

        [Fact]
        public void ExportFromAnotherCadIsRefused()
        {
            ExportArgs answer = export(new ExportHandlerArgs { cad_host_app_id = (int)HostApp.Id.Autocad, cad_id = "AutoCAD2024", cad_file_path = "/tmp/a.dwg", exportArgs = new ExportArgs() });
            Assert.Equal((int)amazon.lib.Result.Failed, answer.res);
            Assert.Equal("Not supported handled cad: Autocad", answer.error_message, ignoreCase: true);
        }

        [Fact]
        public void RevitThatIsNotInstalledEndsTheExport()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N");
            ExportArgs answer = export(new ExportHandlerArgs { cad_host_app_id = (int)HostApp.Id.Revit, cad_id = cadId, cad_file_path = "/tmp/house.rvt", exportArgs = new ExportArgs { export_params = new ExportParams() } });
            Assert.Equal((int)amazon.lib.Result.Error, answer.res);
            Assert.Equal("Location for cad_id='" + cadId + "' not found", answer.error_message);
            Assert.Contains("Revit", answer.user_message);
        }
    }
}
