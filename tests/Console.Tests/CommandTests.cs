/*
 * Tests that run each console command through a ConsoleFixture shared by the class, against a
 * project each test makes under a random folder name. The run helper expects exit code 0 and
 * "Done!" in the output. Tests that check listings or exit codes call env.Run directly. After a
 * command, the tests read the project back through TestProject and check where issues and
 * viewpoints are bound.
 */
using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Xunit;

namespace BelteRel.Tests
{
    /// <summary>Each command of the console run as its user runs it, on a project the test makes.</summary>
    public class CommandTests : IClassFixture<ConsoleFixture>
    {
        /// <summary>
        /// Shared by all tests in the class, so a test that changes sign-in or locks a project must
        /// undo it before returning.
        /// </summary>
        readonly ConsoleFixture env;
        // a project of this test's own in the console's working folder
        readonly string folder = "P" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public CommandTests(ConsoleFixture env)
        {
            this.env = env;
        }

        (int code, string output) run(params string[] args)
        {
            // Fails with the full output as the message when the exit code is not 0, or when the
            // output lacks "Done!".
            var r = env.Run(args);
            Assert.True(r.code == 0, r.output);
            Assert.Contains("Done!", r.output);
            return r;
        }

        [Fact]
        public void Projects_ListsLocalAndCloudProjectsByTitle_HidingArchivedOnes()
        {
            TestProject.Make(folder);
            env.Archive(env.Cloud.AddProject("Attic", ConsoleFixture.Email));

            var r = env.Run("projects");

            Assert.True(r.code == 0, r.output);
            // IndexOf returns -1 when a name is missing, so the check below needs both projects to
            // be listed, with the cloud project first.
            int cloud = r.output.IndexOf("'Harbour'"), local = r.output.IndexOf(folder + " ");
            Assert.True(cloud > 0 && local > cloud, r.output);
            Assert.Contains("'The " + folder + "'", r.output);
            Assert.DoesNotContain("Attic", r.output);
        }

        [Fact]
        public void Issues_AreWrittenToTheSpreadsheetByTheShareGUI()
        {
            TestProject.Make(folder);
            string xlsx = Path.Combine(env.Home, folder + ".xlsx");

            var r = env.Run("issues", "--project", folder, "--export", "xlsx", "--outfile", xlsx);

            Assert.True(r.code == 0, r.output);
            using (var package = new ExcelPackage(new FileInfo(xlsx)))
            {
                var sheet = package.Workbook.Worksheets["Human-readable"];
                // Rows 2 to the last used row (for a last row of 4: rows 2, 3 and 4); column 6
                // holds the title. Empty cells are skipped, and the titles are sorted because
                // their order in the sheet is not fixed.
                var titles = Enumerable.Range(2, sheet.Dimension.End.Row - 1).Select(row => sheet.Cells[row, 6].Value).Where(v => v != null);
                Assert.Equal(new object[] { "on 101", "on 201", "on 302" }, titles.OrderBy(t => t).ToArray());
            }
            // the ShareGUI started for the job has ended with it
            env.WaitFor(() => env.Apps(DorviLin.AppType.ShareGUI) == 0);
        }

        [Fact]
        public void ForceIssuesBind_BindsEveryIssueToTheModelsLastRevision()
        {
            TestProject.Make(folder);
            // After the command, every issue must be bound to 201, whatever it was bound to
            // before.
            run("force_issues_bind", "--project", folder, "--model", "house.rvt");
            Assert.All(TestProject.Issues(folder).Values, m => Assert.Equal(201UL, m.Bind()));
        }

        [Fact]
        public void RepositionToShared_MovesTheIssuesFromTheBasePoint()
        {
            TestProject.Make(folder);
            // 100 ft north, 50 ft east, 10 ft up, turned by 90 degrees (viewer axes: x east, y up, z south)
            run("reposition_to_shared", "--project", folder, "--pbp_position", "100", "50", "10", "90");
            var p = TestProject.Issues(folder)["on 101"].Camera.Position;
            // Rounded to three decimals so float error from the rotation does not break the exact
            // comparison.
            Assert.Equal(new[] { 20f, 30f, -90f }, new[] { p.x, p.y, p.z }.Select(v => (float)Math.Round(v, 3)).ToArray());
        }

        [Fact]
        public void FixViewpoints_RebindsAStaleViewpointToTheNewestNodeOfItsModel()
        {
            TestProject.Make(folder);
            run("fix_viewpoints", "--project", folder);
            Assert.Equal(new[] { 201UL }, TestProject.ViewpointBinds(folder));
        }

        [Fact]
        public void FixIssueBinding_RebindsStaleIssuesToTheLatestRevisionOfTheSameRvt()
        {
            TestProject.Make(folder);
            run("fix_issue_binding", "--project", folder);
            var issues = TestProject.Issues(folder);
            // A stale issue moves to 201, while one already on 302 keeps its binding.
            Assert.Equal(201UL, issues["on 101"].Bind());
            Assert.Equal(302UL, issues["on 302"].Bind());
        }

        [Fact]
        public void ChangeIssueBindingToRevit_MovesIssuesOffNavisworksNodes()
        {
            TestProject.Make(folder);
            run("change_issue_binding_to_revit", "--project", folder);
            var issues = TestProject.Issues(folder);
            // Here the binding moves the other way from fix_issue_binding: on 302 moves to 201,
            // while on 101 stays put.
            Assert.Equal(201UL, issues["on 302"].Bind());
            Assert.Equal(101UL, issues["on 101"].Bind());
        }

        [Fact]
        public void UnknownProject_Exits7_LockedProject_Exits8_NotSignedIn_Exits6()
        {
            TestProject.Make(folder);
            Assert.Equal(7, env.Run("fix_viewpoints", "--project", "Nowhere").code);

            // The lock is released in finally, so a failed assertion does not leave the project
            // locked for other tests.
            var held = env.Lock(folder);
            try
            {
                var r = env.Run("fix_viewpoints", "--project", folder);
                Assert.True(r.code == 8, r.output);
            }
            finally
            {
                held.CancelRequest();
            }

            Assert.Equal(0, env.Online("rpcRequestOnlineLogout").res);
            try
            {
                Assert.Equal(6, env.Run("projects").code);
            }
            finally
            {
                // Signing back in runs even when the assertion fails, so later tests on the shared
                // fixture still find a signed-in user.
                Assert.Equal(0, env.Online("rpcRequestOnlineLogin", ConsoleFixture.Email, ConsoleFixture.Password).res);
            }
        }
    }
}
