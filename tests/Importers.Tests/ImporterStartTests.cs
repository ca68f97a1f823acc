/*
 * Starts each importer program as its own Mono process with a file path and checks, against a
 * shared service fixture, that it joins, loads the file, imports it on the export request and
 * exits with code 0. ImporterService is created once for the class through IClassFixture and
 * registers the three importer app types; its Unload does nothing. The theory finds the repository
 * root by walking up from the test assembly to the folder holding Evvirel.slnx. The imported face
 * count is read back from the project after the process has ended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DorviLin;
using Xunit;

namespace Importers.Tests
{
    /// <summary>
    /// The importers as the service starts them (README's command: the program under Mono with the file): the
    /// program joins the service, the ShareGUI's export request imports the file into the project scene, and
    /// the program ends.
    /// </summary>
    public class ImporterService : HostPlugins.Tests.Service
    {
        public ImporterService() : base(AppType.ImportOBJ, AppType.ImportIFC, AppType.ImportFBX) { }
        protected override void Unload() { }
    }

    public class ImporterStartTests : IClassFixture<ImporterService>
    {
        readonly ImporterService service;
        public ImporterStartTests(ImporterService service) { this.service = service; }

        [Theory]
        [InlineData("ImportOBJ", "roof.obj", "v 0 0 0\nv 4 0 0\nv 4 0 3\nv 2 0 5\nv 0 0 3\nf 1 2 3 4 5\n", 3ul)]
        [InlineData("ImportIFC", "wall.ifc", IfcImportTests.Wall, 12ul)]
        [InlineData("ImportFBX", "cube.fbx", FbxImportTests.Cube, 12ul)]
        public void TheProgramStartedWithAFileJoinsTheServiceAndImportsIt(string program, string file, string content, ulong faces)
        {
            using (var prj = new TestProject("started", file))
            {
                // The fixture is shared by all cases, so clearing Mirror keeps an earlier case's
                // posted file from satisfying the wait below.
                service.Mirror = null;
                File.WriteAllText(prj.Input(file), content);
                string root = Path.GetDirectoryName(new Uri(typeof(ImporterStartTests).Assembly.CodeBase).LocalPath);
                while (!File.Exists(Path.Combine(root, "Evvirel.slnx")))
                    root = Path.GetDirectoryName(root);
                var start = new ProcessStartInfo("mono", $"\"{Path.Combine(root, "src", program, "bin", "Debug", program + ".exe")}\" \"{prj.Input(file)}\"") { UseShellExecute = false };
                start.EnvironmentVariables["HOME"] = prj.Folder;
                using (var importer = Process.Start(start))
                try
                {
                    // The service hands the file over once the importer told it has loaded it.
                    Assert.True(SpinWait.SpinUntil(() => service.Mirror?.Posted?.file_name == prj.Input(file) || importer.HasExited, HostPlugins.Tests.Service.Wait) && !importer.HasExited, program + " did not load the file");
                    prj.Args.project_folder_name = Path.Combine(prj.Folder, "started");
                    Assert.Equal(0, service.Export(prj.Args).res);
                    // The importer must end on its own within 60 seconds of the export answer and
                    // with exit code 0.
                    Assert.True(importer.WaitForExit(60000));
                    Assert.Equal(0, importer.ExitCode);
                }
                finally
                {
                    // Runs even when an assertion fails, so no importer process is left running
                    // after the test.
                    if (!importer.HasExited)
                        importer.Kill();
                }
                // Read only after the process has exited and the project is no longer being
                // written.
                Assert.Equal(faces, prj.Read((back, cad) => cad.link.root.stats.faces));
            }
        }
    }
}
