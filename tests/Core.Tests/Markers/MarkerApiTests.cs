/*
 * Exercises the process-wide issue list (Marker.api) on local projects, each test in its own
 * temporary folder. The constructor points the marker and misc-files APIs at plain web objects,
 * sets the working folder that holds the marker cache, and signs a user in with the cloud
 * fixture's account. Each test calls Open, which opens or creates a project and hands it to
 * Marker.api, and Close, which flushes the cache before closing, so a later Open reads back what
 * was stored. Dispose closes a project that is still open, disposes the fixture and removes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using Core.Tests.Cloud;
using vim;
using Xunit;

namespace Core.Tests.Markers
{
    /// <summary>C3a: the issue list of a local project through MarkerAPI, and its cache across a reopen.</summary>
    public class MarkerApiTests : IDisposable
    {
        /// <summary>
        /// Disposed in Dispose; its Email and Password are what the constructor signs in with.
        /// </summary>
        readonly CloudFixture cloud = new CloudFixture();
        /// <summary>
        /// A random name per instance gives each test its own empty folder. It is public so
        /// PresetsTests can place files in it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "core-markers-" + Path.GetRandomFileName());
        /// <summary>
        /// Set by Open and cleared by Close; Dispose checks it against null to tell whether a
        /// project is still open.
        /// </summary>
        ralveto.Project project;

        public MarkerApiTests()
        {
            Directory.CreateDirectory(Dir);
            // As the programs do at start-up: the working folder holds the marker cache; no cloud
            // library is configured (Win.Configure), so issues and views stay local.
            Marker.api.SetWebAPI(new MarkerAPI.Web());
            MiscFilesAPI.Instance.SetWebAPI(new MiscFilesAPI.Web());
            // The global config and the cache storage get the same folder, so the cache files land
            // under Dir and are deleted with it.
            ralveto.Utils.GlobalConfig.WorkingFolder = Dir;
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(Dir);
            ResultInfo res;
            // The reply's token and expiration go into the ticket below. A failed login stops the
            // test here, with the result text as the message.
            var data = Web.Request(Web.Methods.userLogin, out res, "email", CloudFixture.Email, "password", CloudFixture.Password);
            Assert.True(res.IsOk, res.ToString());
            // The ticket joins the email, token and expiration with '&' separators and leaves the
            // fields between token and expiration empty.
            UserInfo.CurrentUser = new UserInfo(new Ticket(CloudFixture.Email + "&" + (string)data["token"] + "&&&&" + data["expiration"]), CloudFixture.Email, null);
        }

        /// <summary>Opens (first creates) the project; zip makes it a single-file project.</summary>
        public ralveto.Project Open(bool zip = false)
        {
            // The two file names keep a plain project and a zip project apart in the same folder.
            string path = Path.Combine(Dir, zip ? "issues.zip" : "issues.vim");
            if (!zip)
                project = ralveto.Project.OpenOrCreate(path);
            else
                project = File.Exists(path) ? ralveto.Project.OpenZIP(path) : ralveto.Project.CreateZIP(path);
            // Every reopen in these tests goes through this call, which is where the project's
            // issues are loaded from the cache.
            var ri = Marker.api.OpenProject(project);
            Assert.True(ri.IsOk, ri.ToString());
            return project;
        }

        public void Close()
        {
            // The cache is flushed before CloseProject; the checks made after a reopen depend on
            // finding the written entries on disk.
            Marker.api.FlushCache();
            Marker.api.CloseProject();
            project.Dispose();
            project = null;
        }

        public void Dispose()
        {
            // Close runs only when a test left a project open. Errors from deleting the folder are
            // swallowed, so cleanup itself cannot fail a test.
            if (project != null) Close();
            cloud.Dispose();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        [Fact]
        public void AddChangeCommentReadDelete_AndTheCacheAfterReopen()
        {
            Open();
            var m = SMarkerTests.NewIssue();
            Assert.True(Marker.api.Add(m, SMarkerOperation.Src.Regular));
            List<Marker> all;
            Marker.api.GetAllLoaded(out all);
            Assert.Single(all);

            // The title change, the added comment and the read mark all come after Add, so the
            // reopen below shows that they reached the cache and not only the loaded object.
            m.Title = "Leak in the roof";
            Marker.api.Change(m);
            Marker.api.AddComments(m, new List<Marker.Comment> { new Marker.TextComment("a@x.com", "second") });
            Marker.api.Readed(m);

            Guid guid = m.GUID;
            Close();

            Open();
            // After the reopen the issue comes from the cache with the changed title, the assignee
            // NewIssue set, the text comment, and a diff comment whose fields include Title,
            // recording the rename.
            Marker back = Marker.api.GetLoaded(guid);
            Assert.NotNull(back);
            Assert.Equal("Leak in the roof", back.Title);
            Assert.Equal("b@x.com", back.Assigned);
            Assert.Contains(back.orderComments, c => c is Marker.TextComment && ((Marker.TextComment)c).Text == "second");
            Assert.Contains(back.orderComments, c => c is Marker.DiffComment && (((Marker.DiffComment)c).Fields & Marker.Field.Title) != 0);

            // Delete removes the issue from the loaded list at once; the reopen then checks that
            // the cache entry is gone as well.
            Marker.api.Delete(back);
            Assert.Null(Marker.api.GetLoaded(guid));
            Close();
            Open();
            Assert.Null(Marker.api.GetLoaded(guid));
        }

        [Fact]
        public void Change_MergesOnlyChangedFields_AndAddsTheAssigneeAsWatcher()
        {
            Open();
            var m = SMarkerTests.NewIssue();
            Marker.api.Add(m, SMarkerOperation.Src.Regular);
            int comments = m.orderComments.Count;

            // When no field differs, Change adds no comment.
            Marker.api.Change(m);                                        // nothing differs
            Assert.Equal(comments, m.orderComments.Count);

            m.Assigned = "d@x.com";
            var fields = Marker.Field.None;
            // The handler collects the reported fields; the test sees them only after
            // WorkersQueue.update is pumped below.
            Marker.api.OnMarkerChanged += (changed, f) => fields |= f;
            // Reassigning adds the new assignee to the watchers and keeps the earlier watcher. One
            // diff comment records both Assigned and Watchers, with the old and the new assignee.
            Marker.api.Change(m);
            Assert.Contains("d@x.com", m.Watchers);
            Assert.Contains("c@x.com", m.Watchers);
            var diff = Assert.IsType<Marker.DiffComment>(m.orderComments[m.orderComments.Count - 1]);
            Assert.Equal(Marker.Field.Assigned | Marker.Field.Watchers, diff.Fields);
            Assert.Equal("b@x.com", diff.Prev.Assigned);
            Assert.Equal("d@x.com", diff.New.Assigned);
            WorkersQueue.update();                                       // events reach the main thread
            Assert.NotEqual(Marker.Field.None, fields & Marker.Field.Assigned);

            // The cached copy takes only the changed fields: assigned holds the new value, title
            // stays as created, and t_assigned carries a stamp instead of DateTime.MinValue.
            SMarker stored = Marker.api.getCache().Get(m.GUID);
            Assert.Equal("d@x.com", stored.assigned);
            Assert.Equal("Leak", stored.title);                          // untouched fields stay
            Assert.NotEqual(DateTime.MinValue, stored.t_assigned);
        }

        [Fact]
        public void ARemoteChange_ReachesTheLoadedIssueAndTheCache()
        {
            Open();
            var m = SMarkerTests.NewIssue();
            Marker.api.Add(m, SMarkerOperation.Src.Regular);
            // create copies the loaded issue into its stored form, which then plays the server's
            // copy.
            SMarker server = m.create();                                 // the issue as another user changed it
            server.title = "Leak fixed";
            // The title stamp is a minute after now, which is later than the local title's stamp
            // set at Add.
            server.t_title = DateTime.UtcNow.AddMinutes(1);
            // A remote Change operation updates both the loaded issue and its cache entry, as the
            // two asserts below check.
            Marker.api.RemoteMarkerOperation(new SMarkerOperation { code = SMarkerOperation.Code.Change, in_marker = server });
            Assert.Equal("Leak fixed", Marker.api.GetLoaded(m.GUID).Title);
            Assert.Equal("Leak fixed", Marker.api.getCache().Get(m.GUID).title);
        }

        [Fact]
        public void WithoutAProjectLocation_AVersion0IssuesCameraExportsToBcfUnmoved()
        {
            Open();                                                      // a local project: no location set
            var m = SMarkerTests.NewIssue();                             // camera at (1, 2, 3) looking along +z, in feet
            Marker.api.Add(m, SMarkerOperation.Src.Regular);
            m.Version = 0;
            string outPath = Path.Combine(Dir, "camera.bcfzip");
            // The export writes BCF to a file, and .Result blocks until the task ends.
            var res = Marker.api.NewTaskExportFile().DoAsync(new List<Marker> { m }, asBCF: true, file_name: outPath).Result;
            Assert.True(res.resInfo.IsOk, res.resInfo.ToString());
            var back = new bcf.BCFFile();
            Assert.True(back.Load(outPath));
            // The single topic folder is read back, and the viewpoint that has a perspective
            // camera is picked.
            var camera = new List<bcf.VisualizationInfo>(Assert.Single(back.folders).viewpoints.Values).Find(v => v.PerspectiveCamera != null).PerspectiveCamera;
            // BCF axes are (-x, -z, y) of the viewer's, in metres
            Assert.Equal(-1 * 0.3048, camera.CameraViewPoint.X, 4);
            // Worked through for the camera at (1, 2, 3) feet: X = -1 × 0.3048 = -0.3048, Y = -3 ×
            // 0.3048 = -0.9144, Z = 2 × 0.3048 = 0.6096. With no project location set, nothing
            // else shifts these values.
            Assert.Equal(-3 * 0.3048, camera.CameraViewPoint.Y, 4);
            Assert.Equal(2 * 0.3048, camera.CameraViewPoint.Z, 4);
            // Looking along +z in the viewer becomes -1 on the BCF Y axis.
            Assert.Equal(-1, camera.CameraDirection.Y, 4);
        }

        [Fact]
        public void ACorruptCacheEntryIsSkipped_TheOthersLoad()
        {
            Open();
            Marker a = SMarkerTests.NewIssue(), b = SMarkerTests.NewIssue();
            Marker.api.Add(a, SMarkerOperation.Src.Regular);
            Marker.api.Add(b, SMarkerOperation.Src.Regular);
            Close();

            // Each cache entry is a file named marker whose path contains the issue's guid, which
            // is how the entry belonging to a is found.
            var entries = Directory.GetFiles(Dir, "marker", SearchOption.AllDirectories);
            Assert.Equal(2, entries.Length);
            string bad = Array.Find(entries, e => e.Contains(a.GUID.ToString()));
            // These bytes replace a's entry with content that does not read as an issue.
            File.WriteAllBytes(bad, new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0x13 });

            Open();
            // On reopen the unreadable entry is passed over without OpenProject failing, and b
            // still loads.
            Assert.Null(Marker.api.GetLoaded(a.GUID));
            Assert.NotNull(Marker.api.GetLoaded(b.GUID));
        }
        [Fact]
        public void ExportToFile_ThenImportIntoAnotherProject()
        {
            Open();
            Marker a = SMarkerTests.NewIssue(), b = SMarkerTests.NewIssue();
            b.Tags = new List<string> { "wall" };               // (its title has a history: NewIssue's change comment)
            Marker.api.Add(a, SMarkerOperation.Src.Regular);
            Marker.api.Add(b, SMarkerOperation.Src.Regular);
            a.Title = "Leak in the roof";
            Marker.api.Change(a);

            string file = Path.Combine(Dir, "issues.export");
            // A null list exports the whole project; the import below finds both a and b in the
            // file.
            var task = Marker.api.NewTaskExportFile().DoAsync(null, file_name: file);
            // Polls for up to 500 rounds of 10 ms, about five seconds in all, pumping WorkersQueue
            // each round so that work the export posts back to the main thread can run.
            for (int i = 0; i < 500 && !task.IsCompleted; i++)
            {
                WorkersQueue.update();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(task.IsCompleted);
            Assert.True(task.Result.resInfo.IsOk, task.Result.resInfo.ToString());
            Assert.True(File.Exists(file));
            Close();

            // A second (local) project takes the issues in with their guids, current state and comments.
            project = ralveto.Project.OpenOrCreate(Path.Combine(Dir, "other.vim"));
            // This project is opened directly rather than through Open, so it starts with no
            // issues, as the Empty check shows.
            Assert.True(Marker.api.OpenProject(project).IsOk);
            List<Marker> all;
            Marker.api.GetAllLoaded(out all);
            Assert.Empty(all);
            // Import keeps the guids, so a and b are found by their old GUIDs with a's changed
            // title, its status and comments, and b's tags.
            Marker.api.Import(file);
            Marker.api.GetAllLoaded(out all);
            Assert.Equal(2, all.Count);
            Marker ia = Marker.api.GetLoaded(a.GUID);
            Assert.NotNull(ia);
            Assert.Equal("Leak in the roof", ia.Title);
            Assert.Equal(Marker.StatusEnum.InProgress, ia.Status);
            Assert.Contains(ia.orderComments, c => c is Marker.TextComment && ((Marker.TextComment)c).Text == "first");
            Assert.Equal(new List<string> { "wall" }, Marker.api.GetLoaded(b.GUID).Tags);
            string shot;
            // The import also brings a's snapshot file, whose bytes are compared with the ones the
            // test expects.
            Assert.True(Marker.api.getCache().GetSnapshotFile(Marker.api.getCache().Get(a.GUID), false, out shot), "snapshot copied");
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2 }, File.ReadAllBytes(shot));

            // and keeps them after a reopen
            Close();
            // Reopening other.vim shows that the imported issues were written to its cache.
            project = ralveto.Project.OpenOrCreate(Path.Combine(Dir, "other.vim"));
            Assert.True(Marker.api.OpenProject(project).IsOk);
            Assert.Equal("Leak in the roof", Marker.api.GetLoaded(a.GUID).Title);
        }
    }
}
