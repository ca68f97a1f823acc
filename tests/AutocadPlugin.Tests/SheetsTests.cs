/*
 * Tests that the plug-in publishes drawing sheets to PDF in a project revision, using the shared
 * Host fixture. Each test prepares a project revision with Host.PrepareExport and builds and opens
 * drawings on AutoCAD's thread through Drawing. It then runs an export command with Host.ExportBy,
 * reopens the project at that revision, and checks each sheet file by its first five characters
 * through SheetFile.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using vim;
using Xunit;

namespace AutocadPlugin.Tests
{
    /// <summary>The sheets: layouts of the open drawing and sheets of a sheet set published to PDF into the project.</summary>
    [Collection("autocad")]
    public class SheetsTests
    {
        readonly Host host;
        public SheetsTests(Host host) { this.host = host; }

        /// <summary>A drawing with the layouts Layout1 and the given ones, saved under name and opened.</summary>
        internal static Document Drawing(string name, params string[] layouts)
        {
            // Must run on AutoCAD's thread, so callers wrap it in host.Run.
            var doc = Application.DocumentManager.Add(null);
            foreach (var layout in layouts)
                LayoutManager.Current.CreateLayout(layout);
            string path = Path.Combine(Host.Current.WorkingFolder, name);
            // The drawing is saved under WorkingFolder, discarded and reopened from disk, so the
            // returned document is backed by that file and carries its name.
            doc.Database.SaveAs(path, DwgVersion.Current);
            doc.CloseAndDiscard();
            return Application.DocumentManager.Open(path, false);
        }

        static string SheetFile(ralveto.Project project, string guid)
        {
            // Fails the test when the revision has no sheet under guid; otherwise the first five
            // characters of its local file are returned, which for a PDF are "%PDF-".
            var sheet = project.GetSheet(guid);
            Assert.NotNull(sheet);
            return File.ReadAllText(sheet.LocalPath).Substring(0, 5);
        }

        [Fact]
        public void ExportCommand_PublishesTheChosenLayoutsAsProjectSheets()
        {
            // Chosen layouts travel as the decimal text of Hash.Int of their names, so of Layout1,
            // Plan and Section only Plan is chosen.
            var args = host.PrepareExport("plans", "plans.dwg", new ExportParams
            {
                sheets = true,
                string_sheets = new List<string> { ((int)Hash.Int("Plan")).ToString() },
            });
            host.Run(() => Drawing("plans.dwg", "Plan", "Section"));

            var answer = host.ExportBy("EvvirelExport4", args);

            Assert.Equal(0, answer.res);
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("plans")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                // Sheet keys here are the drawing's base name followed by the layout name: plans
                // plus Plan gives plansPlan.
                Assert.Equal("%PDF-", SheetFile(back, "plansPlan"));
                // Section was not chosen, so no sheet may exist for it.
                Assert.Null(back.GetSheet("plansSection"));
            }
        }

        /// <summary>
        /// NightSchedule4 asks the service for a night export; the night export reopens the sheet set
        /// the sheets were chosen from (its path in file_descrip) and publishes its sheet, whose drawing
        /// is opened for it and closed again.
        /// </summary>
        [Fact]
        public void NightExport_ReopensTheSheetSetAndPublishesItsSheets()
        {
            string set = Path.Combine(host.WorkingFolder, "project.dst");
            string site = Path.Combine(host.WorkingFolder, "site.dwg");
            // A one-sheet set whose sheet has handle 2A on Layout1 of site.dwg; the export finds
            // the set through the SHEETSET_0 entry of file_descrip.
            File.WriteAllText(set, "<SheetSet name='Project'><Subset name='Site'><Sheet name='Site plan' number='101' handle='2A' layout='Layout1' file='" + site + "'/></Subset></SheetSet>");
            var args = host.PrepareExport("night", "base.dwg", new ExportParams
            {
                sheets = true,
                string_sheets = new List<string> { ((int)Hash.Int("2A")).ToString() },
                file_descrip = new ObjectDescripData { descriptions = new List<EntryStringString> { new EntryStringString { key = "SHEETSET_0", value = set } } },
            });
            // PrepareExport does not set is_night, so it is set afterwards.
            args.is_night = true;
            host.Run(() =>
            {
                // site.dwg must exist on disk for the sheet set; base.dwg is opened last so it is
                // the active document.
                Drawing("site.dwg");
                Drawing("base.dwg");
            });

            var answer = host.ExportBy("NightSchedule4", args);

            Assert.Equal(0, answer.res);
            // The night command's export request reaches the service with a true flag.
            Assert.True(host.WaitHeard("rpcRequestExport").asBool.val);
            // The sheet's drawing, opened for the export, must be closed again, leaving base.dwg
            // active.
            Assert.Equal("base.dwg", host.Run(() => Path.GetFileName(Application.DocumentManager.MdiActiveDocument.Name)));
            using (var back = ralveto.Project.Open(ralveto.ProjectReference.MakeFilePath("night")))
            {
                back.Prj4_SelectRevisonById(args.project_revision_id);
                // Sheets from a sheet set are keyed by their handle.
                Assert.Equal("%PDF-", SheetFile(back, "2A"));
            }
        }
    }
}
