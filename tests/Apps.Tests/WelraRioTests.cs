/*
 * Runs AppWelraRioMaster as its program does: on a thread of its own that owns a WPF Application
 * and its dispatcher. Export requests reach it through rpcExport. The export helper waits until
 * the master exists (and, when asked, has joined the service), sends the request, and then waits
 * for that thread to end, because the answer shuts the application down. One test registers a
 * shell script as the CAD's Location in the current user's registry and lets WelraRio start it
 * beside a LocalService; the script logs its environment and runs this test assembly in its revit
 * role. The other tests cover a CAD type that is refused and a CAD id with no registered Location.
 */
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
        static ExportArgs export(ExportHandlerArgs request, bool joinService = false)
        {
            AppWelraRioMaster master = null;
            var made = new ManualResetEvent(false);
            var app = new Thread(() =>
            {
                // The Application is created on this thread so that the master and the later
                // shutdown belong to it; Dispatcher.Run blocks until that shutdown.
                new System.Windows.Application();
                master = new AppWelraRioMaster();
                if (joinService)
                {
                    ServiceClient.Singleton.Init(master);
                    // made is set only if the join succeeds, so a failed join shows up as the
                    // 30-second wait below returning false.
                    ServiceClient.Singleton.Begin(60, false, ok => { if (ok) made.Set(); });
                }
                else
                    made.Set();
                Dispatcher.Run();
            });
            app.Start();
            Assert.True(made.WaitOne(30000));
            // Constructing the master must have registered it as MarkersApp.Instance.
            Assert.Same(master, MarkersApp.Instance);

            byte[] answer = null;
            // rpcExport is called from the test thread with a null sender. The callback only
            // stores the bytes, which are read after the app thread has ended.
            master.rpcExport(null, ExportHandlerArgs.SerializeToBytes(request), data => answer = data, new ralveto.ProgressAsync());
            // The answer ends the app (Application.Shutdown), as it ends the automation process.
            Assert.True(app.Join(30000), "the app did not end");
            Assert.NotNull(answer);
            // The service join made here is ended before the answer is decoded.
            if (joinService)
                ServiceClient.Singleton.End();
            return ExportArgs.Deserialize(answer);
        }

        [Fact]
        public void RevitIsStartedAndExportsTheModel()
        {
            // A fresh cad id on each run keeps the registry key and the temp folder from clashing
            // with other runs.
            string cadId = "Revit-" + Guid.NewGuid().ToString("N");
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welrario-" + cadId);
            System.IO.Directory.CreateDirectory(dir);
            string script = System.IO.Path.Combine(dir, "revit.sh");
            string started = System.IO.Path.Combine(dir, "started");
            // On each launch, the script appends EVVIREL_EXPORT_FILE to the started file and then
            // execs this test assembly with the argument revit, which FakeRevit.Main requires.
            System.IO.File.WriteAllText(script, "#!/bin/sh\necho \"$EVVIREL_EXPORT_FILE\" >> \"" + started + "\"\nexec mono \"" + System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Apps.Tests.exe") + "\" revit\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            // The script path is stored as this key's Location value; the finally block removes
            // the key even if the test fails.
            string key = @"Software\Daltalia LLC\Evvirel4\CADs\" + cadId;
            using (var k = Registry.CurrentUser.CreateSubKey(key))
                k.SetValue("Location", script);
            try
            {
                // Limits each export to one sheet, so the two sheets need more than one request to
                // the CAD.
                Environment.SetEnvironmentVariable("EVVIREL_SHEETS_PER_EXPORT", "1");
                using (new LocalService())
                {
                    string model = System.IO.Path.Combine(dir, "House.rvt");
                    ExportArgs answer = export(new ExportHandlerArgs
                    {
                        cad_host_app_id = (int)HostApp.Id.Revit,
                        cad_id = cadId,
                        cad_file_path = model,
                        exportArgs = new ExportArgs { branch_folder = dir, export_params = new ExportParams { model3d = true, sheets = true } }
                    }, joinService: true);
                    Assert.Equal((int)amazon.lib.Result.OK, answer.res);
                    // Revit was started once (free memory is plenty for the second batch) with the model in
                    // its night-export environment; the export state file says the 3D model is done.
                    Assert.Equal(model, LitJson.JsonMapper.ToObject<ExportNightEnv>(Assert.Single(System.IO.File.ReadAllLines(started))).path);
                    Assert.True(new vimexp.ExportStateFile(dir).model3d_completed);
                }
            }
            finally
            {
                // Cleanup clears the environment variable, then the registry key, then the folder
                // that holds the script and the state file.
                Environment.SetEnvironmentVariable("EVVIREL_SHEETS_PER_EXPORT", null);
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ExportFromAnotherCadIsRefused()
        {
            // This test joins no service and registers no key; a host id other than Revit is
            // answered with Failed and an error naming the CAD type, compared ignoring case.
            ExportArgs answer = export(new ExportHandlerArgs { cad_host_app_id = (int)HostApp.Id.Autocad, cad_id = "AutoCAD2024", cad_file_path = "/tmp/a.dwg", exportArgs = new ExportArgs() });
            Assert.Equal((int)amazon.lib.Result.Failed, answer.res);
            Assert.Equal("Not supported handled cad: Autocad", answer.error_message, ignoreCase: true);
        }

        [Fact]
        public void RevitThatIsNotInstalledEndsTheExport()
        {
            string cadId = "Revit-" + Guid.NewGuid().ToString("N");
            // This random cad id has no registry key, so the Location lookup fails. The answer
            // carries Error, a message that quotes the id, and a user message that mentions Revit.
            ExportArgs answer = export(new ExportHandlerArgs { cad_host_app_id = (int)HostApp.Id.Revit, cad_id = cadId, cad_file_path = "/tmp/house.rvt", exportArgs = new ExportArgs { export_params = new ExportParams() } });
            Assert.Equal((int)amazon.lib.Result.Error, answer.res);
            Assert.Equal("Location for cad_id='" + cadId + "' not found", answer.error_message);
            Assert.Contains("Revit", answer.user_message);
        }
    }
}
