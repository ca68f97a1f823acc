/*
 * Checks that a local project's scenes come out as IFC files, in two ways. First, the exporter
 * program runs as its own mono process with a project and an output path, and writes IFC2X3.
 * Second, Program.OnExport is called in this process with an ArgsExportIFC request, which can ask
 * for IFC4 and filters scenes through a visibility tree. HouseProject builds the same one-scene
 * project for both, and the assertions search the STEP text with regular expressions.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Core.Tests.Scenes;
using vim;
using Xunit;

namespace Importers.Tests
{
    /// <summary>001: the scenes of a local project (its .vimed archives and property databases) written as IFC files.</summary>
    public class IfcExportTests
    {
        /// <summary>
        /// A project whose viewer revision holds one exported scene, "house.rvt" (two walls on "Level 1"), and
        /// its archive; the scene is shown as "House" (its display name, which the exporting host sets).
        /// </summary>
        internal static string HouseProject(TestProject prj)
        {
            // Exports the house scene, then adds its archive body, with units 0, to the project's
            // arguments.
            var house = ExportTests.ExportHouse(prj.Args);
            ReaderTests.AddBody(prj.Args, ReaderTests.Archive(house, units: 0));
            string path = ralveto.ProjectReference.MakeFilePath(prj.Args.project_folder_name);
            using (var p = ralveto.Project.Open(path))
            {
                p.Prj4_selectViewerRevision();
                var cad = p.Prj4_GetCads().Single();
                // Setting display_name changes only the loaded link. The UPDATE below writes the
                // serialized link back to its DocumentContent row so that the exporter, which
                // opens the project from disk, sees "House".
                cad.link.root.display_name = "House";
                p.sqliteConnection.Execute("UPDATE DocumentContent SET location = ? WHERE id = ?", LinkLocation.SerializeToBytes(cad.link), cad.LinkId);
            }
            return path;
        }

        /// <summary>
        /// Matches "=NAME(", so a search for IFCBUILDING does not count IFCBUILDINGSTOREY, and each
        /// hit is one entity instance.
        /// </summary>
        static int Count(string ifc, string entity) => Regex.Matches(ifc, "=" + entity + "\\(").Count;

        [Fact]
        public void TheProgramWritesEachSceneOfTheProjectAsAnIfc2x3File()
        {
            using (var prj = new TestProject("house", "house.rvt"))
            {
                string project = HouseProject(prj);
                string output = prj.Input("out.ifc");
                // The assembly's CodeBase URI becomes a local path; the project is passed as its
                // path plus ".vimproj", and the output as out.ifc.
                var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}.vimproj\" \"{2}\"", new System.Uri(typeof(Evvirel.Program).Assembly.CodeBase).LocalPath, project, output))
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                // MONO_IOMAP=all lets mono match file paths case-insensitively.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (var exporter = Process.Start(start))
                {
                    // The collected output becomes the failure message if the exit code is not
                    // zero.
                    string log = exporter.StandardOutput.ReadToEnd() + exporter.StandardError.ReadToEnd();
                    Assert.True(exporter.WaitForExit(120000));
                    Assert.True(exporter.ExitCode == 0, log);
                }

                // One file per scene, in a folder named after the output file, the file named after the scene.
                string ifc = File.ReadAllText(Path.Combine(prj.Input("out"), "House.ifc"));
                Assert.StartsWith("ISO-10303-21;", ifc);
                Assert.Contains("FILE_SCHEMA(('IFC2X3'));", ifc);
                Assert.Equal(1, Count(ifc, "IFCPROJECT"));
                // The building must carry a 22-character GlobalId, the name House, house.rvt in a
                // later text field, and .ELEMENT. composition.
                Assert.Matches("=IFCBUILDING\\('[^']{22}',#\\d+,'House',\\$,\\$,#\\d+,\\$,'house.rvt',.ELEMENT.", ifc);
                // The elevation may be written as 3500. or, after rounding, as a value such as
                // 3499.999.
                Assert.Matches("=IFCBUILDINGSTOREY\\(.*'Level 1'.*,(3499\\.9+\\d*|3500\\.)\\);", ifc); // 3.5 m in the file's millimetres
                Assert.Equal(2, Count(ifc, "IFCBUILDINGELEMENTPROXY"));
                Assert.Contains("'Wall 1'", ifc);
                Assert.Contains("=IFCPROPERTYSINGLEVALUE('Category',$,IFCLABEL('Walls'),$);", ifc);
                // The mesh (one triangle, shared by both walls) as a faceted brep, its metre in millimetres.
                Assert.Equal(1, Count(ifc, "IFCFACETEDBREP"));
                // A mesh vertex at 1 m becomes 1000 mm, again allowing a rounding just below.
                Assert.Matches("=IFCCARTESIANPOINT\\(\\((999\\.9+\\d*|1000\\.),0\\.,0\\.\\)\\);", ifc);
                Assert.Contains("=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);", ifc);
            }
        }

        [Fact]
        public void AnExportRequestWritesTheWhitelistedScenesAsIfc4AndAnswers()
        {
            using (var prj = new TestProject("house", "house.rvt"))
            {
                string project = HouseProject(prj);
                // The project holds exactly one scene, and its id keys the filter below.
                ulong scene = vimed.Reader.GetScenesList(project).Keys.Single();
                // Builds a root with one invisible-properties group, which holds a single entry
                // for this scene carrying the given flags.
                VisGroup Filter(VisGroup.Flags flags) => new VisGroup { childs = new List<VisGroup> { new VisGroup { type = VisGroup.GroupType.VISIBILITY_INVISIBLE_PROPETIES,
                    childs = new List<VisGroup> { new VisGroup { flags = flags, unique = scene } } } } };
                ArgsExportIFC Export(ArgsExportIFC args)
                {
                    ArgsExportIFC answer = null;
                    // The answer is read as soon as OnExport returns, so the test relies on the
                    // callback having run by then.
                    Evvirel.Program.OnExport(ArgsExportIFC.SerializeToBytes(args), data => answer = ArgsExportIFC.Deserialize(data), new ralveto.ProgressAsync(null, false));
                    return answer;
                }

                var res = Export(new ArgsExportIFC { project_path = project, ifc_path = prj.Input("listed.ifc"), ifc_type = (int)ArgsExportIFC.IFCType.IFC4, visibilityRoot = Filter(VisGroup.Flags.WhiteList) });
                Assert.Equal(0, res.res);
                string ifc = File.ReadAllText(Path.Combine(prj.Input("listed"), "House.ifc"));
                Assert.Contains("FILE_SCHEMA(('IFC4'));", ifc);
                Assert.Matches("=IFCBUILDINGSTOREY\\(.*,(3499\\.9+\\d*|3500\\.)\\);", ifc);
                // In IFC4 the shared mesh must appear once, as a triangulated face set rather than
                // a faceted brep.
                Assert.Equal(1, Count(ifc, "IFCTRIANGULATEDFACESET"));
                Assert.Equal(2, Count(ifc, "IFCBUILDINGELEMENTPROXY"));

                // A blacklisted scene is left out; a request that cannot be read is answered with -3.
                Assert.Equal(0, Export(new ArgsExportIFC { project_path = project, ifc_path = prj.Input("unlisted.ifc"), visibilityRoot = Filter(VisGroup.Flags.Visible) }).res);
                // The unlisted folder exists but holds no file, since the only scene was filtered
                // out.
                Assert.Empty(Directory.GetFiles(prj.Input("unlisted")));
                var bad = default(ArgsExportIFC);
                // Bytes that do not read as ArgsExportIFC.
                Evvirel.Program.OnExport(new byte[] { 0x0A, 0x7F }, data => bad = ArgsExportIFC.Deserialize(data), new ralveto.ProgressAsync(null, false));
                Assert.Equal(-3, bad.res);
            }
        }
    }
}
