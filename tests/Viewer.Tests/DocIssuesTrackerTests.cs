using System;
using System.Collections.Generic;
using System.IO;
using ralveto;
using vim;
using Xunit;

namespace Viewer.Tests
{
    public class DocIssuesTrackerTests
    {
        /// <summary>
        /// The issues filter's linked documents (zenrovex.DocIssuesTracker, which AttachedDocsCoreFilter lists): an issue
        /// linked to a Box file is listed under it, and no longer once the issue tracker deletes it (Markers2.DeleteMarkers).
        /// </summary>
        [Fact]
        public void ADeletedIssueLeavesTheDocumentItWasLinkedTo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "Docs", "Docs" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".vimproj");
            config.StartupSettings.RunDorviLin = false;
            UserInfo.CurrentUser = new UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                ViewerJobsTests.StartViewer();
                var project = Project.OpenOrCreate(path);
                Assert.NotNull(project.initProjectV4("Docs"));
                project.UpdateViewerRevizionBranch(false);
                project.Prj4_selectViewerRevision();
                LoadedProject.Instance = project;
                // An issue (as a CAD's new issue is made) linked to a Box file, then the tracker as the filters panel makes it.
                var door = DorviLin.ViewerMaster.CreateExternalIssue(new SMarker { GUID = Guid.NewGuid(), version = 1, title = "Door" });
                door.data.AddZENROVEXLink(project, Project.ZENROVEXLink.ProviderBox, "f-1", "Spec.pdf", null);
                var tracker = new zenrovex.DocIssuesTracker();
                Assert.Same(door, Assert.Single(Assert.Single(tracker.Doc2Issues.Values).issues));

                Markers2.Instance.DeleteMarkers(new List<MarkerComponent> { door });
                Assert.Empty(tracker.Doc2Issues);
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
