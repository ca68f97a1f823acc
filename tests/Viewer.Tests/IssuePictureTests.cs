/*
 * Checks that an issue made through the viewer with a snapshot picture survives a flush, close and
 * reopen of the issue library, and that its picture can still be fetched at its recorded size. The
 * test points the issue cache at a fresh temp folder, signs in a test user and starts the viewer
 * without its background service. It then creates and loads a new project before making the issue.
 * The finally block undoes each of these global changes, so later tests in the same process find
 * the earlier folder, flag and user again.
 */
using System;
using System.IO;
using System.Linq;
using DorviLin;
using Xunit;

namespace Viewer.Tests
{
    public class IssuePictureTests
    {
        [Fact]
        public void AnIssueMadeInTheViewerKeepsItsPictureAfterAReopen()
        {
            // A GUID-named temp folder keeps runs from sharing an issue cache; it is deleted at
            // the end.
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            // Saved so the finally block can put the global cache folder back.
            string markers = vim.MarkerAPI.Cache.FolderStorage.folder_path;
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(dir);
                ViewerJobsTests.StartViewer();
                var project = ralveto.Project.OpenOrCreate(Path.Combine(dir, "Pier", "Pier.vimproj"));
                Assert.NotNull(project.initProjectV4("Pier"));
                project.UpdateViewerRevizionBranch(false);
                project.Prj4_selectViewerRevision();
                LoadedProject.Instance = project;

                // ViewerHost's issue job: a new issue with its picture, made through Markers2 (CreateMarkupComment).
                var shot = new UnityEngine.Texture2D(4, 4);
                var issue = ViewerMaster.CreateExternalIssue(new vim.SMarker { GUID = Guid.NewGuid(), version = 1, title = "Leak",
                    snapshot = new vim.SMarker.Snapshot { filename = "snapshot.png", buffer_original = shot.EncodeToPNG(), buffer_small = shot.EncodeToPNG() } });
                // The flush comes before the close, so the reopen reads the new issue back from
                // the cache folder.
                vim.Marker.api.FlushCache();
                vim.Marker.api.CloseProject();
                Assert.True(vim.Marker.api.OpenProject(project).IsOk);

                var reopened = vim.Marker.api.GetLoaded(issue.data.GUID);
                // Single() fails if the reopened issue has no markup comment or has more than one.
                var comment = reopened.orderComments.OfType<vim.Marker.MarkupsComment>().Single();
                // The stored name lacks the ".png" extension that the snapshot's filename had.
                Assert.Equal("snapshot", comment.Filename);
                string path = null;
                // The callback runs later with the local path, so the next line pumps frames until
                // it arrives.
                vim.Marker.api.RequestAttachment(reopened, comment, false, (res, p) => path = p);
                ViewerJobsTests.FramesUntil(() => path != null, "picture");
                // The file on disk must have the size recorded on the comment.
                Assert.Equal(comment.Size, new FileInfo(path).Length);
            }
            finally
            {
                vim.Marker.api.CloseProject();
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                // A folder that can't be deleted is left behind rather than failing the test.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
