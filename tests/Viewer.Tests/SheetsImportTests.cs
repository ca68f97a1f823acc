/*
 * Imports PDF files as sheets through SheetsImport, with the open dialog's answer set by an
 * environment variable, and checks the gallery afterwards. The test makes a project with sheet
 * A-101, moves it into a main revision and reopens it. A two-page PDF is then added as new sheets,
 * a one-page PDF replaces A-101 as a new revision, and a text file is refused with an error
 * message. The gallery is checked twice, before and after the project is reopened from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using application.logic;
using ralveto;
using Xunit;

namespace Viewer.Tests
{
    public class SheetsImportTests
    {
        /// <summary>A PDF of pages of the given sizes (points) and labels.</summary>
        static string Pdf(string dir, string name, params string[] pages)
        {
            string path = Path.Combine(dir, name);
            // Each page spec is "width height|label", and its label becomes an entry keyed by page
            // index. For example, "1191 842|A-502 - Details" at index 1 gives "1 << /P (A-502 -
            // Details) >>".
            var labels = pages.Select((p, i) => i + " << /P (" + p.Split('|')[1] + ") >>");
            // Object 1 is the catalog, so page i is object i + 2, with a media box of the spec's
            // size.
            File.WriteAllText(path, "%PDF-1.4\n1 0 obj << /Type /Catalog /PageLabels << /Nums [" + string.Join(" ", labels) + "] >> >> endobj\n"
                + string.Concat(pages.Select((p, i) => (i + 2) + " 0 obj << /Type /Page /MediaBox [0 0 " + p.Split('|')[0] + "] >> endobj\n")));
            return path;
        }

        /// <summary>The files the open dialog answers with, then SheetsImport as the full view's update button (or the gallery's import) starts it.</summary>
        static void Import(string file, Project.Sheet toReplace)
        {
            // This variable stands in for the dialog's answer. It is cleared in finally so that
            // later tests do not inherit it.
            Environment.SetEnvironmentVariable("EVVIREL_DIALOG_OPEN", file);
            // With toReplace null the file's pages become new sheets. With a sheet passed, the
            // file becomes that sheet's new revision.
            SheetsImport.Instance.SelectFilesFromFileSystemAndImport(new List<string>(), toReplace);
        }

        [Fact]
        public void ImportedPagesBecomeSheetsOrTheReplacedSheetsNewRevision()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "Site", "Site" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".vimproj");
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                ViewerJobsTests.StartViewer();
                var project = Project.OpenOrCreate(path);
                Assert.NotNull(project.initProjectV4("Site"));
                project.UpdateViewerRevizionBranch(false);
                project.Prj4_selectViewerRevision();
                var a101 = SheetIssueTests.AddSheet(project, dir, "A-101");
                // A 2 x 1.5 ft sheet with one viewport, as an export writes it.
                Assert.True(a101.UpdateSSheet(new vim.SSheet("A-101", 1)
                {
                    outline = new vim.BoundingBox2 { minPt = new vim.Vector2d { x = 0, y = 0 }, maxPt = new vim.Vector2d { x = 2, y = 1.5 } },
                    viewPorts = new List<vim.SViewPort> { new vim.SViewPort { Id = "vp", boxMin = new vim.Vector3(0.5f, 0.25f, 0), boxMax = new vim.Vector3(1.5f, 1.25f, 0), cropBoxScale = 96 } },
                }));
                // A-101 in the project's main revision, as a synced project holds it.
                var main = new ralveto.db.ProjectRev { uuid = Guid.NewGuid().ToString("N"), branch_type = ralveto.db.ProjectBranchType.main, number = 0, project_version = "v4.00" };
                // Every DocumentContent row is pointed at the new revision's id. The project is
                // then disposed and reopened so that it reads the change.
                project.sqliteConnection.Insert(main);
                project.sqliteConnection.Execute("UPDATE DocumentContent SET project_revision_id = ?", main.id);
                project.Dispose();
                LoadedProject.Instance = project = Project.OpenOrCreate(path);
                a101 = project.GetListSheets().Single();
                var screen = aux.Singleton<SheetsImportScreen>.Instance;
                var features = aux.Singleton<FeaturesController>.Instance;

                // Two pages: A-501 at 2384 x 1684 points and A-502 at 1191 x 842. The screen must
                // show each name cut before " - ", and the second page's size.
                Import(Pdf(dir, "Site plans.pdf", "2384 1684|A-501 - Site plan", "1191 842|A-502 - Details"), null);
                Assert.Equal(ScreensEnum.SHEETS_IMPORT_SCREEN, features.CurrentState);
                Assert.Equal(new[] { "A-501", "A-502" }, screen.Controller.Models.Select(m => m.sheetName));
                Assert.Equal(new UnityEngine.Vector2(1191, 842), screen.Controller.Models[1].sheetSize);
                // Confirming on the import screen returns the viewer to the sheets gallery.
                screen.Controller.Import();
                Assert.Equal(ScreensEnum.SHEETS_GALLERY_SCREEN, features.CurrentState);

                // This page has an empty label, so the only B in the input is in the file name,
                // and the later GetRevision check expects B.
                Import(Pdf(dir, "A-101 - Ground floor [B].pdf", "1728 1296|"), a101);
                screen.Controller.Import();
                // A file that is no document is refused (the error box's message).
                File.WriteAllText(Path.Combine(dir, "minutes.txt"), "Minutes of the site meeting");
                string error = null;
                Action<string, string> shown = (message, title) => error = message;
                aux.Trace.ErrorReceiver += shown;
                Import(Path.Combine(dir, "minutes.txt"), null);
                aux.Trace.ErrorReceiver -= shown;
                Assert.Equal("Can't open minutes.txt", error);
                // The refused file opens no import screen, so the viewer stays on the gallery.
                Assert.Equal(ScreensEnum.SHEETS_GALLERY_SCREEN, features.CurrentState);

                for (int open = 0; open < 2; open++)
                {
                    if (open == 1)
                    {
                        LoadedProject.Instance = null;
                        project.Dispose();
                        LoadedProject.Instance = project = Project.OpenOrCreate(path);
                    }
                    var gallery = aux.Singleton<ui.screens.gallery.mvc.SheetsScreen>.Instance.Controller;
                    gallery.Rebuild();
                    // In the order A-101, A-501, A-502. The page numbers 0, 0, 1 show that the two
                    // new sheets share one file, with A-502 as its second page.
                    Assert.Equal(new[] { "A-101", "A-501", "A-502" }, gallery.Sheets.Select(s => aux.DocumentHelper.GetFullName(s)));
                    Assert.Equal(new[] { 0, 0, 1 }, gallery.Sheets.Select(s => s.PageNumber));
                    // Every sheet has both of its local files on disk, the replaced one included.
                    Assert.True(gallery.Sheets.All(s => s.Body.IsLocalExistByIndex(0) && s.Body.IsLocalExistByIndex(1)));
                    var replaced = gallery.Sheets[0];
                    // The replaced sheet counts two revisions, the original and the import, and
                    // keeps the viewport written at the start.
                    Assert.Equal(2, replaced.Revisions().Count);
                    Assert.Equal("B", replaced.sheet.GetRevision());
                    Assert.Single(replaced.sheet.viewPorts);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVVIREL_DIALOG_OPEN", null);
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
