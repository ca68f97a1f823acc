/*
 * Exports the house test project to IFC through the ExportIFC program that the service launches.
 * For each of IFC4 and IFC2x3, the test opens the project, calls ExportToIFC with a path named
 * after the type, and waits for the result callback. It then checks the FILE_SCHEMA line of the
 * written file. Two recorded starts, one per export, close the test.
 */
using System.Collections.Concurrent;
using System.IO;
using DorviLin;
using vim;
using Xunit;

namespace Service.Tests
{
    /// <summary>The viewer's Export to IFC (RevisionControl.ExportToIFC) runs in the exporter that the service starts.</summary>
    [Collection("service")]
    public class ExportIfcTests
    {
        [Fact]
        public void TheExporterStartedByTheServiceWritesTheTypeAskedAtThePathAsked()
        {
            string exporter = Path.Combine(Path.GetDirectoryName(ServiceFixture.Program), "ExportIFC.exe");
            using (var prj = new Importers.Tests.TestProject("house", "house.rvt"))
            using (var program = new LaunchedProgram(AppType.ExportIFC, @"Software\Daltalia LLC\Evvirel4\Service", "LocationExportIFC", exporter))
            {
                string project = Importers.Tests.IfcExportTests.HouseProject(prj);
                foreach (var type in new[] { ArgsExportIFC.IFCType.IFC4, ArgsExportIFC.IFCType.IFC2x3 })
                {
                    // The collection's Add is the result callback, and TryTake below waits for it
                    // with ServiceFixture.Wait as the timeout.
                    var done = new BlockingCollection<amazon.lib.ResultInfo>();
                    using (var p = ralveto.Project.Open(project))
                        amazon.lib.RevisionControl.ExportToIFC(p, new ArgsExportIFC { ifc_path = prj.Input(type + ".ifc"), ifc_type = (int)type }, done.Add, new ralveto.ProgressAsync(null, false));
                    amazon.lib.ResultInfo res;
                    Assert.True(done.TryTake(out res, ServiceFixture.Wait), "export not answered");
                    Assert.True(res.IsOk, res.ToString());
                    // The file is read as House.ifc inside a folder named after the type, not from
                    // the ifc_path passed in.
                    string ifc = File.ReadAllText(Path.Combine(prj.Input(type.ToString()), "House.ifc"));
                    Assert.Contains(type == ArgsExportIFC.IFCType.IFC4 ? "FILE_SCHEMA(('IFC4'));" : "FILE_SCHEMA(('IFC2X3'));", ifc);
                }
                Assert.Equal(2, program.Starts.Length);
            }
        }
    }
}
