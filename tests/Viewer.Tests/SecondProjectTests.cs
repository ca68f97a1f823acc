/*
 * Runs the viewer against a local cloud server that holds two projects, and checks that opening
 * them one after the other gives each its own title and sheet. A second local copy of each
 * project, under the b folder, commits a sheet through sync. The viewer then opens each project
 * into the a folder, so its sheet can only arrive through the server. The finally block puts back
 * the global settings changed for the run: the client's domain, the local-service switch and the
 * current user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviLin;
using Xunit;

namespace Viewer.Tests
{
    public class SecondProjectTests
    {
        /// <summary>
        /// Syncs and blocks until the callback runs, pumping frames with FramesUntil. The project
        /// returned is whatever the callback handed over, or null if it gave none. Passing null for
        /// open syncs from the reference alone, as the first loop does for a new copy.
        /// </summary>
        internal static ralveto.Project sync(ralveto.ProjectReference reference, ralveto.Project open)
        {
            ralveto.Project project = null;
            bool done = false;
            amazon.lib.RevisionControl.SyncV4(open, reference, -1, false, (p, res, updated) => { project = p; done = true; }, new ralveto.ProgressAsync());
            ViewerJobsTests.FramesUntil(() => done, "sync");
            return project;
        }

        [Fact]
        public void TwoCloudProjectsOpenOneAfterTheOtherEachWithItsOwnSheets()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            string[] titles = { "FIRST", "SECOND" };
            string[] ids = titles.Select(t => server.AddProject(t, "ann@example.test")).ToArray();
            server.Start();
            // Points the client's web calls at the local server, so everything after this, login
            // included, goes there.
            amazon.lib.Web.EvvirelDomain = server.Url;
            config.StartupSettings.RunDorviLin = false;
            try
            {
                ViewerJobsTests.StartViewer();
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                // Another computer commits a sheet of its own into each project.
                for (int i = 0; i < 2; i++)
                {
                    var copy = sync(new ralveto.ProjectReference(ids[i], Path.Combine(dir, "b", ids[i] + ".vimproj"), null), null);
                    copy.Prj4_SelectRevisonById(copy.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
                    string pdf = Path.Combine(dir, titles[i] + ".pdf");
                    File.WriteAllText(pdf, "%PDF-1.4 " + titles[i]);
                    File.WriteAllBytes(pdf + ".png", new byte[] { 137, 80, 78, 71 });
                    Assert.NotNull(copy.AddSheet(new List<string> { titles[i] + "-101" }, pdf + ".png", pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, null, 0, null));
                    // Pushes the new sheet back to the server, then disposes the copy, which is
                    // not used again.
                    sync(copy.GetProjectReference(), copy).Dispose();
                }

                // The viewer opens one, then the other (each waits for its own sync and download).
                var opener = aux.Singleton<ProjectOpener>.Instance;
                for (int i = 0; i < 2; i++)
                {
                    Assert.True(opener.Open(titles[i], new ralveto.ProjectReference(ids[i], Path.Combine(dir, "a", ids[i] + ".vimproj"), null)));
                    // Open returns at once, so this waits for both the progress screen and the
                    // opener to go idle before the asserts read the loaded project.
                    ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !opener.Buzy, "project");
                    Assert.Equal(titles[i], LoadedProject.Instance?.Title);
                    Assert.Equal(titles[i] + "-101", Assert.Single(LoadedProject.Instance.GetListSheets()).path.Single());
                }
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                // Deleting can fail while files are still held. IOException is ignored so that
                // cleanup does not replace the test's own result.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
