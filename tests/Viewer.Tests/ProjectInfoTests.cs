/*
 * Checks the projects gallery's info popup: the cache size it reports for a downloaded cloud
 * project, and what its "Clear cache" removes. The shared helper starts a local cloud server with
 * one user and two projects, points the web client at it and signs in. It opens each project from
 * the gallery so both are downloaded into the working folder, adds an unrelated file there, and
 * waits until the gallery lists the first project as cached. It then runs the given test with the
 * two project folders. Its finally block stops the viewer, clears the user, disposes the server,
 * and deletes the folders and the extra file.
 */
using System;
using System.IO;
using System.Linq;
using ui.screens.gallery.mvc;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>A projects gallery item's info (ProjectInfoPopup): the cache size and "Clear cache" of two cloud projects downloaded into the working folder.</summary>
    public class ProjectInfoTests
    {
        static void withTwoDownloaded(Action<ProjectsGalleryController, string, string> test)
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            // AddProject returns the project's id, which the tests then use as its folder name
            // under the working folder.
            string dock = server.AddProject("Dock", "ann@example.test"), harbor = server.AddProject("Harbor", "ann@example.test");
            server.Start();
            amazon.lib.Web.EvvirelDomain = server.Url;
            config.StartupSettings.RunDorviLin = false;
            string working = null;
            try
            {
                ViewerJobsTests.StartViewer();
                working = ralveto.Utils.GlobalConfig.WorkingFolder;
                // Any existing folder for either id is deleted, so each run downloads both
                // projects afresh.
                foreach (var id in new[] { dock, harbor })
                    if (Directory.Exists(Path.Combine(working, id))) Directory.Delete(Path.Combine(working, id), true);
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                var gallery = aux.Singleton<ProjectsScreen>.Instance.Controller;
                var features = aux.Singleton<application.logic.FeaturesController>.Instance;
                // The projects are opened one after the other; the gallery screen is shown again
                // before each, and its list must be visible and loaded.
                foreach (var title in new[] { "Dock", "Harbor" })
                {
                    features.ChangeCurrentState(application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN);
                    ViewerJobsTests.FramesUntil(() => gallery.IsVisible && !gallery.IsLoading, "gallery");
                    Assert.True(gallery.Open(gallery.Projects.First(p => p.name == title)));
                    // The download counts as done once the progress screen stops and the loaded
                    // project has this title.
                    ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance?.Title == title, title);
                }
                // A file that belongs to no project, used to check that clearing one project's
                // cache leaves it alone.
                File.WriteAllText(Path.Combine(working, "notes.txt"), "the user's own file");
                features.ChangeCurrentState(application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN);
                // The gallery must report the first project as cached before the popup is asked
                // for its size.
                ViewerJobsTests.FramesUntil(() => gallery.IsVisible && !gallery.IsLoading && RevisionControl.GetProjectsListItem(new ralveto.ProjectReference(dock, null))?.HasCache == true, "projects list");
                test(gallery, Path.Combine(working, dock), Path.Combine(working, harbor));
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                // If the viewer never started, working stays null and the paths fall back under
                // the server folder.
                foreach (var path in new[] { dir, Path.Combine(working ?? dir, dock), Path.Combine(working ?? dir, harbor) })
                    try { Directory.Delete(path, true); } catch (IOException) { }
                try { File.Delete(Path.Combine(working ?? dir, "notes.txt")); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Adds up the lengths of every file under the folder and its subfolders; the popup's size
        /// must match this figure.
        /// </summary>
        static long size(string folder)
        {
            return new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        static ProjectInfoPopup info(ProjectsGalleryController gallery, string title)
        {
            Assert.True(gallery.Info(gallery.Projects.First(p => p.name == title)));
            // The size is worked out in the background, so the popup is read only after that
            // process ends.
            ViewerJobsTests.FramesUntil(() => !ProjectInfoPopup.Instance.IsGettingSizeProcessActive, "cache size");
            return ProjectInfoPopup.Instance;
        }

        [Fact]
        public void TheCacheSizeShownIsThatOfTheProjectsOwnFiles()
        {
            withTwoDownloaded((gallery, dock, harbor) =>
            {
                // Each project's reported size is compared with its own folder alone, so a size
                // that also counted the other project or the extra file would fail.
                Assert.Equal(size(dock), info(gallery, "Dock").DataSize);
                Assert.Equal(size(harbor), info(gallery, "Harbor").DataSize);
            });
        }

        [Fact]
        public void ClearCacheRemovesThatProjectsLocalCopyOnly()
        {
            withTwoDownloaded((gallery, dock, harbor) =>
            {
                long kept = size(harbor);
                var popup = info(gallery, "Dock");
                Assert.True(popup.DataSize > 0);
                // The popup's "Clear cache" button.
                ((Action)typeof(ProjectInfoPopup).GetField("_deleteDataCallback", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(popup))();
                ViewerJobsTests.FramesUntil(() => !popup.IsGettingSizeProcessActive, "cache size");
                // After clearing, the size is worked out again and must be zero, and the project
                // folder itself must be gone.
                Assert.Equal(0, popup.DataSize);
                Assert.False(Directory.Exists(dock));
                // The other project's files and the extra file in the working folder must be
                // untouched.
                Assert.Equal(kept, size(harbor));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dock), "notes.txt")));
            });
        }
    }
}
