/*
 * Checks the project menu's save as and "Download for field" on a loaded project. withCloudProject
 * starts a local cloud server with one user and one project and points the web client at it. It
 * gives this computer its own working folder and issue cache under folder "a" in the server's temp
 * folder. Through openWithTwoSheets, a second copy commits two PDF sheets before the viewer opens
 * the project. The tests then save the loaded project under a new name or download its full cache,
 * and check the files left on disk. A separate test runs save as on a local project. Each finally
 * block restores the global folders, flag and user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorviLin;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The project menu's save as and "Download for field" (ProjectHelper's calls) on the loaded project.</summary>
    public class SaveAsTests
    {
        /// <summary>Another computer commits two sheets into the cloud project, then the viewer (signed in) opens it.</summary>
        static void openWithTwoSheets(string dir, string id)
        {
            // The viewer's sign-in is awaited before anything else talks to the server.
            threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
            ViewerJobsTests.FramesUntil(() => login.IsCompleted);
            // The second copy lives under "b", apart from the viewer's folder "a", and plays the
            // other computer.
            var copy = SecondProjectTests.sync(new ralveto.ProjectReference(id, Path.Combine(dir, "b", id + ".vimproj"), null), null);
            // The copy first selects the latest viewer-branch revision, so the sheets are added on
            // top of it.
            copy.Prj4_SelectRevisonById(copy.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
            foreach (string sheet in new[] { "A-101", "A-102" })
            {
                // Each sheet gets a small PDF and an image file beside it; AddSheet takes both
                // paths.
                string pdf = Path.Combine(dir, sheet + ".pdf");
                File.WriteAllText(pdf, "%PDF-1.4 " + sheet);
                File.WriteAllBytes(pdf + ".png", new byte[] { 137, 80, 78, 71 });
                Assert.NotNull(copy.AddSheet(new List<string> { sheet }, pdf + ".png", pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, null, 0, null));
            }
            // Syncing again sends the two sheets to the server, and the copy is then disposed.
            SecondProjectTests.sync(copy.GetProjectReference(), copy).Dispose();
            // The viewer opens the project from its own folder "a", so it has to pull the two
            // sheets from the server.
            Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", new ralveto.ProjectReference(id, Path.Combine(dir, "a", id + ".vimproj"), null)));
            ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
            // The tests also wait for the notification connection to be ready before working on
            // the project.
            ViewerJobsTests.FramesUntil(() => amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady, "notification room");
        }

        static void withCloudProject(Action<string, string> run)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            string id = server.AddProject("Tower", "ann@example.test");
            server.Start();
            amazon.lib.Web.EvvirelDomain = server.Url;
            config.StartupSettings.RunDorviLin = false;
            // Both globals are captured before the viewer starts, so the finally block can put
            // them back.
            string working = ralveto.Utils.GlobalConfig.WorkingFolder, markers = vim.MarkerAPI.Cache.FolderStorage.folder_path;
            try
            {
                ViewerJobsTests.StartViewer();
                // This computer's own working folder and issue cache.
                ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(dir, "a");
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(Path.Combine(dir, "a"));
                openWithTwoSheets(dir, id);
                run(dir, id);
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                ralveto.Utils.GlobalConfig.WorkingFolder = working;
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>What ShowSaveAsDialog's answer runs with the name typed.</summary>
        static void saveAs(string title)
        {
            var opener = aux.Singleton<ProjectOpener>.Instance;
            Assert.True(opener.Dublicate(title, null, false, true, new CommonSkipContext()));
            // Save as runs in the background: frames are pumped until the progress screen and the
            // opener are both idle, and only then is the result checked.
            ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !opener.Buzy, "save as");
            Assert.True(opener.OperationResult.IsOk, opener.OperationResult.ToString());
        }

        [Fact]
        public void SaveAsOfACloudProjectMakesANewProjectWithBothSheets()
        {
            withCloudProject((dir, id) =>
            {
                saveAs("Tower copy");
                var copy = LoadedProject.Instance;
                Assert.Equal("Tower copy", copy.Title);
                // Save as of a cloud project gives a local project that holds both sheet PDFs.
                Assert.True(copy.IsLocal);
                Assert.Equal(2, Directory.GetFiles(Path.Combine(copy.Prj4_FolderPath(), ".sheets", ".pdfs")).Length);
                // The sheet names are sorted before comparing, so the order GetListSheets returns
                // them in doesn't matter.
                Assert.Equal(new[] { "A-101", "A-102" }, copy.GetListSheets().Select(s => s.path.Single()).OrderBy(s => s));
            });
        }

        [Fact]
        public void DownloadForFieldLeavesEveryContentFileInTheLocalCopyAndItsDate()
        {
            withCloudProject((dir, id) =>
            {
                // The project menu's "Download for field" on the loaded project.
                aux.ProjectHelper.LoadFullCache(LoadedProject.Instance.GetProjectReference(), LoadedProject.Instance.Title);
                var opener = aux.Singleton<ProjectOpener>.Instance;
                ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !opener.Buzy, "download for field");
                var project = LoadedProject.Instance;
                // A successful result and a full-cache date that is no longer the default show the
                // download ran; both sheet PDFs must then be in the local folder.
                Assert.True(opener.OperationResult.IsSucceeded, opener.OperationResult.ToString());
                Assert.NotEqual(default(DateTime), project.LastDateLoadFullCache);
                Assert.Equal(2, Directory.GetFiles(Path.Combine(project.Prj4_FolderPath(), ".sheets", ".pdfs")).Length);
            });
        }

        [Fact]
        public void SaveAsOfALocalProjectMakesTheCopy()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            string working = ralveto.Utils.GlobalConfig.WorkingFolder, markers = vim.MarkerAPI.Cache.FolderStorage.folder_path;
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                ViewerJobsTests.StartViewer();
                // A local project outside the viewer's working folder, loaded as the open leaves it.
                ralveto.Utils.GlobalConfig.WorkingFolder = Path.Combine(dir, "work");
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(Path.Combine(dir, "work"));
                // The project file sits directly in the temp folder, outside "work".
                string path = Path.Combine(dir, "Harbor.vimproj");
                var project = ralveto.Project.OpenOrCreate(path);
                Assert.NotNull(project.initProjectV4("Harbor"));
                project.UpdateViewerRevizionBranch(false);
                project.Prj4_selectViewerRevision();
                // Setting LoadedProject directly leaves the project the way opening it would.
                LoadedProject.Instance = project;
                saveAs("Harbor copy");
                var copy = LoadedProject.Instance;
                Assert.Equal("Harbor copy", copy.Title);
                // The copy gets a file path different from the source's, and its folder must hold
                // a ".db" file.
                Assert.NotEqual(path, copy.GetProjectReference().FilePath);
                Assert.True(File.Exists(Path.Combine(copy.Prj4_FolderPath(), ".db")));
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                ralveto.Utils.GlobalConfig.WorkingFolder = working;
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;
                vim.UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
