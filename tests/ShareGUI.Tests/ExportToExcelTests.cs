/*
 * Exports the issues of a local project to an .xlsx through the ShareGUI's export request, then
 * reads the file back with EPPlus to check its sheets. Each test first calls makeProject. It opens
 * or creates Tower in the Jobs working folder, adds two issues built by issue and closes the
 * project again, so the export finds the issues stored. export serializes the UpdaterArgs and
 * passes them to rpcRequestExportToExcel. It then pumps the main-thread queue until the callback
 * has set the answer, and deserializes that answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using BribeRo;
using DorviLin;
using OfficeOpenXml;
using vim;
using Xunit;

namespace ShareGUI.Tests
{
    /// <summary>
    /// Issues to a spreadsheet (rpcRequestExportToExcel), as the console's issues --export xlsx
    /// asks the ShareGUI: a local project's issues written to an .xlsx, read back with EPPlus.
    /// </summary>
    public class ExportToExcelTests : Jobs
    {
        /// <summary>
        /// Every issue gets the same two tags and one text comment, so each exported row can be
        /// checked for the joined tags and for the comment text.
        /// </summary>
        static Marker issue(string title, Marker.StatusEnum status, string assigned)
        {
            var m = new Marker("ann@example.test", null, null, null, null, null, null, null, null);
            m.Title = title;
            m.Status = status;
            m.Assigned = assigned;
            m.Tags = new List<string> { "roof", "level 2" };
            m.addComments(new List<Marker.Comment> { new Marker.TextComment("bob@example.test", "see the drain") });
            return m;
        }

        /// <summary>Makes the project Tower in the working folder with two issues; their guids.</summary>
        List<Guid> makeProject()
        {
            var guids = new List<Guid>();
            using (var project = ralveto.Project.OpenOrCreate(ralveto.ProjectReference.MakeFilePath("Tower")))
            {
                var ri = Marker.api.OpenProject(project);
                Assert.True(ri.IsOk, ri.ToString());
                // Leak is added first and Crack second, so guids[1] is the guid of Crack.
                foreach (var m in new[] { issue("Leak", Marker.StatusEnum.InProgress, "bob@example.test"), issue("Crack", Marker.StatusEnum.Closed, null) })
                {
                    Assert.True(Marker.api.Add(m, SMarkerOperation.Src.Regular));
                    guids.Add(m.GUID);
                }
                // The cache is flushed and the project closed before the using block ends, so the
                // export opens Tower itself and reads the stored issues.
                Marker.api.FlushCache();
                Marker.api.CloseProject();
            }
            return guids;
        }

        /// <summary>
        /// Only the callback sets answer, and it runs when Pump updates the queue. Pump gives up
        /// after 500 rounds of 10 ms, about five seconds, and fails the test if no answer came.
        /// </summary>
        UpdaterArgs export(UpdaterArgs args)
        {
            byte[] answer = null;
            Gui.rpcRequestExportToExcel(null, UpdaterArgs.SerializeToBytes(args), data => answer = data);
            Pump(() => answer != null);
            return UpdaterArgs.Deserialize(answer);
        }

        [Fact]
        public void IssuesOfALocalProject_AreWrittenToTheSpreadsheet()
        {
            var guids = makeProject();
            string xlsx = Path.Combine(Dir, "issues.xlsx");

            // A result of 0 is success; otherwise result_info becomes the assertion's message.
            var res = export(new UpdaterArgs { folder = "Tower", path = xlsx, cr_name = "Tower" });
            Assert.True(res.result == 0, res.result_info);

            using (var package = new ExcelPackage(new FileInfo(xlsx)))
            {
                var sheet = package.Workbook.Worksheets["Human-readable"];
                Assert.Equal("ID", sheet.Cells[1, 1].Value);
                Assert.Equal("Title", sheet.Cells[1, 6].Value);
                var titles = new List<object>();
                var comments = new List<object>();
                // Row 1 holds the headers. Empty cells are skipped, so only rows that carry a
                // title or a comment add to the lists.
                for (int row = 2; row <= sheet.Dimension.End.Row; ++row)
                {
                    if (sheet.Cells[row, 6].Value != null)
                        titles.Add(sheet.Cells[row, 6].Value);
                    if (sheet.Cells[row, 8].Value != null)
                        comments.Add(sheet.Cells[row, 8].Value);
                }
                // Sorted by id, then title (local issues have none yet).
                Assert.Equal(new object[] { "Crack", "Leak" }, titles.ToArray());
                Assert.Contains("see the drain", comments);

                var raw = package.Workbook.Worksheets["Raw Data"];
                // Row 2 of Raw Data is Crack, the first by title. The guid text is compared
                // ignoring case, so only the guid's value has to match.
                Assert.Equal(guids[1].ToString(), raw.Cells[2, 1].Text, StringComparer.OrdinalIgnoreCase);
                Assert.Equal("Closed", raw.Cells[2, 5].Value);
                Assert.Equal("roof, level 2", raw.Cells[2, 12].Value);
                Assert.Equal("Tower", package.Workbook.Worksheets["Info"].Cells[5, 2].Value);
            }
        }

        [Fact]
        public void OnlyTheNamedIssues_AndAFileThatCannotBeWrittenAnswersAnError()
        {
            var guids = makeProject();
            string xlsx = Path.Combine(Dir, "one.xlsx");
            // names holds only Crack's guid, so Raw Data gets a single issue row: the title in
            // column 7 of row 2 and nothing in row 3.
            var res = export(new UpdaterArgs { folder = "Tower", path = xlsx, cr_name = "Tower", names = new List<string> { guids[1].ToString() } });
            Assert.Equal(0, res.result);
            using (var package = new ExcelPackage(new FileInfo(xlsx)))
            {
                var raw = package.Workbook.Worksheets["Raw Data"];
                Assert.Equal("Crack", raw.Cells[2, 7].Value);
                Assert.Null(raw.Cells[3, 7].Value);
            }

            // None of this path's folders are created, so writing fails and the answer is
            // Result.Failed with a message.
            res = export(new UpdaterArgs { folder = "Tower", path = Path.Combine(Dir, "no", "such", "dir", "x.xlsx"), cr_name = "Tower" });
            Assert.Equal((int)Result.Failed, res.result);
            Assert.False(string.IsNullOrEmpty(res.result_info));
        }
    }
}
