using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using amazon.lib;
using amazon.lib.WebStorage;
using ralveto;
using vim;
using Xunit;

namespace Core.Tests.Cloud
{
    /// <summary>
    /// The cloud jobs through RevisionControl against the local cloud server: the answers come on
    /// the main-thread queue, which the test runs (vim.WorkersQueue.update) like an app's loop.
    /// </summary>
    public class CloudJobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test. Each test therefore has a cloud server of its
        /// own and disposes it in Dispose.
        /// </summary>
        readonly CloudFixture cloud = new CloudFixture();

        /// <summary>What a desktop program does at start: its host and the library's storage and cloud sync.</summary>
        public CloudJobTests()
        {
            // HostApp is static: only the first instance in the process sets it, and later
            // instances keep that setting.
            if (HostApp.id == HostApp.Id.Unknown)
                HostApp.set(HostApp.Runtime.PC, HostApp.Id.Console, false);
            Win.Configure();
        }

        public void Dispose()
        {
            cloud.Dispose();
        }

        /// <summary>Starts a call and runs the main-thread queue until it answers.</summary>
        static T call<T>(Action<Action<T>> start)
        {
            // The callback may run inside start itself; then done is already true and the queue is
            // never pumped. Otherwise the queue runs every 5 ms until the answer comes. A call
            // still unanswered after 30 seconds fails the test.
            bool done = false;
            T result = default(T);
            start(r => { result = r; done = true; });
            var sw = Stopwatch.StartNew();
            while (!done)
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "no answer");
                WorkersQueue.update();
                System.Threading.Thread.Sleep(5);
            }
            return result;
        }

        /// <summary>
        /// The same loop as call, for a state reached through the queue without a callback.
        /// </summary>
        static void pumpUntil(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "condition not reached");
                WorkersQueue.update();
                System.Threading.Thread.Sleep(5);
            }
        }

        static ResultInfo signIn(string email, string password)
        {
            return call<ResultInfo>(done => RevisionControl.RequestLogin(email, password.ToCharArray(), null, false, (region, res) => done(res)));
        }

        [Fact]
        public void SignInChecksTicketsAndSignsOut()
        {
            // A wrong password gets INCORRECT_AUTH and leaves nobody signed in.
            Assert.Equal(Result.INCORRECT_AUTH, signIn(CloudFixture.Email, "wrong").res);
            Assert.False(UserInfo.IsLogin);

            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            Assert.Equal(CloudFixture.Email, UserInfo.CurrentUserEMail);
            // The user's state becomes OK only later on the queue, after the sign-in answer.
            pumpUntil(() => UserInfo.CurrentUser.State == UserInfo.UserState.OK);
            Assert.NotNull(UserInfo.CurrentUser.ServerStorage);

            // The same ticket again is the current one; an expired ticket is refused before any call.
            ResultInfo res;
            var value = UserInfo.CurrentTicket.Value;
            Assert.Same(UserInfo.CurrentTicket, RevisionControl.CreateTicket(value, CloudFixture.Email, UserInfo.CurrentUser.ServerRegion, out res));
            // Keeps the first five '&'-separated fields of the current ticket and puts the ticks
            // of a day ago after them. "a&b&c&d&e&f" becomes "a&b&c&d&e&<ticks>".
            var expired = string.Join("&", value.Split('&').Take(5)) + "&" + DateTime.UtcNow.AddDays(-1).Ticks;
            Assert.Null(RevisionControl.CreateTicket(expired, CloudFixture.Email, new ServerNode(), out res));
            Assert.Equal(Result.OLD_TICKET, res.res);

            // Licences are never granted by this service.
            Assert.Equal(Result.UserRoleDenied, call<Result>(done => RevisionControl.UpdateUserLicensesAsync(done)));

            bool loggedOut = false;
            RevisionControl.OnCurrentUserLogout += error => loggedOut = true;
            Assert.True(call<ResultInfo>(done => RevisionControl.RequestLogout(done)).IsOk);
            Assert.True(loggedOut);
            Assert.Null(UserInfo.CurrentUser);
            // Once signed out, the server refuses the old ticket value.
            Assert.Equal(Result.OLD_TICKET, amazon.lib.Web.CheckTicket(value));
        }

        [Fact]
        public void TwoFactorSignInFinishesWithTheMailedCode()
        {
            cloud.Server.AddUser("bob@example.test", "pw-2", twoFactor: true);
            // The first step signs nobody in. It returns the key for the second step and the
            // method the code is sent by.
            var first = call<Tuple<string, string, ResultInfo>>(done =>
                RevisionControl.RequestLogin2fa("bob@example.test", "pw-2".ToCharArray(), null, false, (r, key, method, res) => done(Tuple.Create(key, method, res))));
            Assert.Equal(Result.TwoFactorRequired, first.Item3.res);
            Assert.NotNull(first.Item1);
            Assert.Equal("email", first.Item2);
            Assert.False(UserInfo.IsLogin);

            // A wrong code is refused, and the same key still works for the mailed code after it.
            Assert.NotEqual(Result.Ok, call<ResultInfo>(done => RevisionControl.Request2fa("bob@example.test", null, false, first.Item1, "000000", "email", done)).res);
            var code = cloud.Server.LastMailedCode("bob@example.test");
            Assert.True(call<ResultInfo>(done => RevisionControl.Request2fa("bob@example.test", null, false, first.Item1, code, "email", done)).IsOk);
            Assert.Equal("bob@example.test", UserInfo.CurrentUserEMail);
        }

        [Fact]
        public void ProjectsAreListedEditedAndTheirTeamsManaged()
        {
            cloud.Server.AddUser("carl@example.test", "pw-3");
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);

            // Page 1 of up to 20 projects. The signed-in user has exactly one, which Single
            // checks.
            var list = call<Tuple<ResultInfo, ICollection<ProjectInfo>>>(done =>
                RevisionControl.RequestListProjects(1, 20, true, (res, l, total) => done(Tuple.Create(res, l))));
            Assert.True(list.Item1.IsOk);
            var info = list.Item2.Single();
            Assert.Equal("Tower", info.name);
            Assert.Equal(cloud.ProjectId, info.bucketName);

            var reference = new ProjectReference(cloud.ProjectId, null);
            // The edit goes to the server, and GetProjectInfo reads the new name back.
            Assert.Equal(Result.Ok, call<Result>(done => RevisionControl.Request_ProjectEditField(reference, "title", "Tower B", done)));
            BelbevikProjectInfo header;
            Assert.True(RevisionControl.GetProjectInfo(reference, out header).IsOk);
            Assert.Equal("Tower B", header.Name);

            // One address of a known user and one unknown address, both with role 3. Only the
            // known one is checked in the team.
            var invite = call<Tuple<ResultInfo, RevisionControl.ProjectTeamRoleInviteResult>>(done =>
                RevisionControl.Request_ProjectTeamRoleInvite(reference, new List<string> { "carl@example.test", "new@example.test" }, 3, (res, r) => done(Tuple.Create(res, r))));
            Assert.True(invite.Item1.IsOk);
            var team = call<List<Project.TeamUser>>(done => RevisionControl.Request_ProjectTeam(reference, (res, r, t) => done(t)));
            Assert.Contains(team, u => u.EMail == "carl@example.test");
        }

        /// <summary>Points the cloud projects of "this computer" at a folder of its own.</summary>
        string useComputer(string name)
        {
            // Both the global working folder and the cloud projects path point at this folder, so
            // project paths built after this call use this computer.
            var dir = System.IO.Path.Combine(cloud.Dir, name);
            System.IO.Directory.CreateDirectory(dir);
            ralveto.Utils.GlobalConfig.WorkingFolder = dir;
            RevisionControl.cloudProjectsPath = dir;
            return dir;
        }

        /// <summary>The project's reference on the computer in use (its copy in that computer's working folder).</summary>
        ProjectReference here()
        {
            // Built from the computer in use, so it must be called after useComputer.
            return new ProjectReference(cloud.ProjectId, ProjectReference.MakeFilePath("P_" + cloud.ProjectId));
        }

        static Project sync(ProjectReference reference, Project open)
        {
            // The project comes from the callback and may not be the one passed in, so callers
            // keep the returned one.
            var r = call<Tuple<Project, ResultInfo>>(done => RevisionControl.SyncV4(open, reference, -1, false, (p, res, updated) => done(Tuple.Create(p, res)), new ProgressAsync()));
            Assert.True(r.Item2.IsOk, r.Item2.ToString());
            return r.Item1;
        }

        [Fact]
        public void ARevisionCommittedOnOneComputerIsDownloadedOnAnother()
        {
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            useComputer("b");
            // B has a copy before the commit, so its later sync updates an existing copy.
            sync(here(), null).Dispose(); // B holds a copy before A commits
            var dirA = useComputer("a");
            var project = sync(here(), null);
            Assert.NotNull(project);

            // A sheet added in the editable (viewer) branch goes up with the next sync.
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
            string pdf = System.IO.Path.Combine(dirA, "A101.pdf"), png = System.IO.Path.Combine(dirA, "A101.png");
            System.IO.File.WriteAllText(pdf, "%PDF-1.4 ground floor");
            System.IO.File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71 });
            Assert.NotNull(project.AddSheet(new List<string> { "Sheets", "A101" }, png, pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, "ground floor", 0, "B"));
            project = sync(project.GetProjectReference(), project);
            project.Dispose();

            useComputer("b");
            var copy = sync(here(), null);
            try
            {
                // The sheet arrives in the main branch on the other computer.
                copy.Prj4_SelectRevisonById(copy.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.main));
                var sheet = copy.GetListSheets().Single();
                Assert.Equal(new[] { "Sheets", "A101" }, sheet.path);
                // The sync brings the sheet's record but not its file; the file is fetched on
                // request.
                Assert.False(sheet.Body.IsLocalExist(Project.ContentSubtype.Sheet));
                var got = call<Tuple<ResultInfo, string>>(done => RevisionControl.Prj4_RequestContent(sheet.Body, Project.ContentSubtype.Sheet, (res, path) => done(Tuple.Create(res, path))));
                Assert.True(got.Item1.IsOk, got.Item1.ToString());
                Assert.Equal("%PDF-1.4 ground floor", System.IO.File.ReadAllText(got.Item2));
            }
            finally
            {
                copy.Dispose();
            }
        }

        [Fact]
        public void ARevisionGoesUpAndComesDownThroughTheS3Store()
        {
            // The S3 store is started before signing in, so the commit's content goes there.
            cloud.Server.StartS3();
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            var dirA = useComputer("a");
            var project = sync(here(), null);
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
            string pdf = System.IO.Path.Combine(dirA, "A101.pdf"), png = System.IO.Path.Combine(dirA, "A101.png");
            System.IO.File.WriteAllText(pdf, "%PDF-1.4 by S3");
            System.IO.File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71 });
            Assert.NotNull(project.AddSheet(new List<string> { "A101" }, png, pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, null, 0, null));
            sync(project.GetProjectReference(), project).Dispose();
            // Something must have been written under the project's folder of the S3 store.
            Assert.NotEmpty(System.IO.Directory.GetFiles(System.IO.Path.Combine(cloud.Server.DataDir, "s3", "projects", cloud.ProjectId), "*", System.IO.SearchOption.AllDirectories));

            useComputer("b");
            var copy = sync(here(), null);
            try
            {
                var body = copy.GetListSheets().Single().Body;
                var got = call<Tuple<ResultInfo, string>>(done => RevisionControl.Prj4_RequestContent(body, Project.ContentSubtype.Sheet, (res, path) => done(Tuple.Create(res, path))));
                Assert.True(got.Item1.IsOk, got.Item1.ToString());
                Assert.Equal("%PDF-1.4 by S3", System.IO.File.ReadAllText(got.Item2));
            }
            finally
            {
                copy.Dispose();
            }
        }

        [Fact]
        public void AThumbnailCommittedOnOneComputerIsListedAsAScreenshotOnAnotherAndFetched()
        {
            var room = new RoomClient();
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            useComputer("a");
            var project = sync(here(), null);
            project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
            var jpeg = new byte[] { 255, 216, 255, 217 };
            Assert.Equal(Result.Ok, call<Result>(done => RevisionControl.Request_EditThumbnail(new System.IO.MemoryStream(jpeg), "image/jpeg", project, done)));
            sync(project.GetProjectReference(), project).Dispose();

            // The screenshot cache has its own working folder, set here to computer b's.
            MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(useComputer("b"));
            var copy = sync(here(), null);
            try
            {
                UserInfo.ProjectOpen(copy);
                MiscFilesAPI.Instance.OpenProject(copy);
                // The list is synced only once the room is ready.
                pumpUntil(() => { room.Update(); return room.IsReady; });
                // done is called when the progress reaches 100, or on the first error.
                Assert.Equal(Result.Ok, call<Result>(done => MiscFilesAPI.Instance.SyncList(Project.FileType.Screenshot, (res, progress) => { if (progress == 100 || res != Result.Ok) done(res); })));
                var shot = MiscFilesAPI.Instance.GetAllLoaded(Project.FileType.Screenshot).Single();
                var got = call<Tuple<Result, string>>(done => MiscFilesAPI.Instance.RequestItem(shot, MiscFilesAPI.ItemSubtype.Image, (res, path, item) => done(Tuple.Create(res, path))));
                Assert.Equal(Result.Ok, got.Item1);
                Assert.Equal(jpeg, System.IO.File.ReadAllBytes(got.Item2));
            }
            finally
            {
                MiscFilesAPI.Instance.CloseProject();
                UserInfo.ProjectOpen(null);
                copy.Dispose();
            }
        }

        static int serverRevision(ProjectReference reference)
        {
            // The header is cached; clearing the cache makes the number come from the server.
            RevisionControl.ClearProjectInfoCache();
            BelbevikProjectInfo header;
            Assert.True(RevisionControl.GetProjectInfo(reference, out header).IsOk);
            return header.revision.number;
        }

        /// <summary>Revisions begun on the server and not committed (what it keeps in state.json).</summary>
        int openRevisions()
        {
            try
            {
                // Returns -1 when the file cannot be read. A missing project or key throws
                // instead.
                var state = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(cloud.Server.DataDir, "state.json")));
                return state["projects"][cloud.ProjectId]["revisions"].Count(r => !(bool)r["committed"]);
            }
            catch (System.IO.IOException)
            {
                return -1;
            }
        }

        [Fact]
        public void ACommitWhoseUploadFailsOrThatIsOvertakenLeavesTheServerAsItWasAndTheNextSyncSendsIt()
        {
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            var dir = useComputer("a");
            var reference = here();
            var project = sync(reference, null);
            try
            {
                project.Prj4_SelectRevisonById(project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
                string pdf = System.IO.Path.Combine(dir, "A101.pdf"), png = System.IO.Path.Combine(dir, "A101.png");
                System.IO.File.WriteAllText(pdf, "%PDF-1.4");
                System.IO.File.WriteAllBytes(png, new byte[] { 137, 80, 78, 71 });
                Assert.NotNull(project.AddSheet(new List<string> { "A101" }, png, pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, null, 0, null));

                // The project's storage cannot be written (a file stands where its folder was).
                var storage = System.IO.Path.Combine(cloud.Server.StorageDir, cloud.ProjectId);
                // A file in place of the folder makes the upload fail, so the server's revision
                // stays at 1.
                System.IO.Directory.Delete(storage, true);
                System.IO.File.WriteAllText(storage, "");
                var failed = call<Tuple<Project, ResultInfo>>(done => RevisionControl.SyncV4(project, reference, -1, false, (p, res, updated) => done(Tuple.Create(p, res)), new ProgressAsync()));
                Assert.False(failed.Item2.IsOk);
                Assert.Equal(1, serverRevision(reference));

                System.IO.File.Delete(storage);
                System.IO.Directory.CreateDirectory(storage);
                // A failed sync may give no project, so the one in hand is used.
                project = sync(reference, failed.Item1 ?? project);
                Assert.Equal(2, serverRevision(reference));

                // Another computer commits while this one's revision is going up (seen from the
                // progress, told on the transfer's thread): the server refuses this one as a conflict.
                Assert.NotNull(project.AddSheet(new List<string> { "A102" }, png, pdf, ralveto.db.DocumentContentSubType.sheet_pdf, 1, null, 0, null));
                // Revisions open before this sync. A larger count seen in the progress callback
                // means this sync has begun its own.
                int open = openRevisions();
                bool overtaken = false;
                var progress = new ProgressAsync(p =>
                {
                    // Runs once: the other revision is begun and committed straight through the
                    // web API while this sync is uploading.
                    if (overtaken || openRevisions() <= open) return;
                    overtaken = true;
                    ResultInfo r;
                    var other = Guid.NewGuid().ToString("N");
                    amazon.lib.Web.Request(amazon.lib.Web.Methods.projectAddRevision, out r, amazon.lib.Web.PROJECT_ID_TAG, cloud.ProjectId, "uuid", other, "project_version", "v4.00");
                    amazon.lib.Web.Request(amazon.lib.Web.Methods.projectCommitRevision, out r, amazon.lib.Web.PROJECT_ID_TAG, other);
                }, false);
                var refused = call<Tuple<Project, ResultInfo>>(done => RevisionControl.SyncV4(project, reference, -1, false, (p, res, updated) => done(Tuple.Create(p, res)), progress));
                Assert.True(overtaken);
                Assert.Equal(Result.ChangedOnStorage, refused.Item2.res);
                // 3 is the other computer's commit. The refused revision is not counted, and the
                // next sync sends it as 4.
                Assert.Equal(3, serverRevision(reference));
                project = sync(reference, refused.Item1 ?? project);
                Assert.Equal(4, serverRevision(reference));
            }
            finally
            {
                project.Dispose();
            }
        }

        /// <summary>The host's client of the notification rooms (the console's and the service's are 018's NetworkClient).</summary>
        sealed class RoomClient : amazon.lib.Notifier.NetworkBaseClient
        {
            public override amazon.lib.Notifier.NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
            {
                return new amazon.lib.Notifier.NetworkUser(userId, firstName, lastName, avatarUrl, eMail);
            }
        }

        [Fact]
        public void AViewpointSavedOnOneComputerIsListedOnAnother()
        {
            var room = new RoomClient();
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            {
                MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(useComputer("a"));
                var project = sync(here(), null);
                UserInfo.ProjectOpen(project);
                // Opened by reference, not by the project instance.
                MiscFilesAPI.Instance.OpenProject(project.GetProjectReference(), null);
                var view = new SViewPoint
                {
                    name = "Entrance",
                    camera = new CameraTransform { position = new Vector3(1, 2, 3), forward = new Vector3(0, 0, 1), up = new Vector3(0, 1, 0), fov = 50 },
                    viewType = SViewPoint.ViewType.view3d,
                };
                Assert.Equal(Result.Ok, call<Result>(done => MiscFilesAPI.Instance.AddView(view, (res, item) => done(res))));
                MiscFilesAPI.Instance.CloseProject();
                UserInfo.ProjectOpen(null);
                // Closed before switching computers, so computer b opens its own copy.
                project.Dispose();

                // The other computer lists the project's views once it is in the project's room.
                MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(useComputer("b"));
                var copy = sync(here(), null);
                UserInfo.ProjectOpen(copy);
                MiscFilesAPI.Instance.OpenProject(copy.GetProjectReference(), null);
                // As with the screenshots, the view list is synced only once the room is ready.
                pumpUntil(() => { room.Update(); return room.IsReady; });
                Assert.Equal(Result.Ok, call<Result>(done => MiscFilesAPI.Instance.SyncList(Project.FileType.Views, (res, progress) => { if (progress == 100 || res != Result.Ok) done(res); })));
                var listed = MiscFilesAPI.Instance.GetAllLoaded(Project.FileType.Views).Select(i => MiscFilesAPI.Instance.GetView(i)).Single();
                Assert.Equal("Entrance", listed.name);
                // The guid the view got on computer a is kept on b.
                Assert.Equal(view.guid, listed.guid);
                MiscFilesAPI.Instance.CloseProject();
                UserInfo.ProjectOpen(null);
                copy.Dispose();
            }
        }

        [Fact]
        public void ATrackCommittedOnOneComputerIsListedOnAnotherWithItsDurationAndFetched()
        {
            var room = new RoomClient();
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            useComputer("a");
            var a = sync(here(), null);
            MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(useComputer("b"));
            var b = sync(here(), null);
            try
            {
                // A camera path recorded on the first computer goes up with its next commit.
                const string walk = "{\"cameraStream\":[{\"timer\":0.0,\"x\":1},{\"timer\":4.0,\"x\":2}]}";
                // The last timer is 4.0, the duration the listing must give.
                a.Prj4_SelectRevisonById(a.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.VIEWER));
                Assert.True(a.Prj4_AddTrack("Walk", new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(walk)), new System.IO.MemoryStream(new byte[] { 137, 80, 78, 71 }), new System.IO.MemoryStream(new byte[] { 73, 68, 51 })));
                // The last useComputer call selected b, so a's folder is selected again for a's
                // sync.
                useComputer("a");
                a = sync(a.GetProjectReference(), a);

                // The other computer, without updating its copy, lists the project's tracks from the server and fetches one.
                useComputer("b");
                UserInfo.ProjectOpen(b);
                MiscFilesAPI.Instance.OpenProject(b);
                pumpUntil(() => { room.Update(); return room.IsReady; });
                Assert.Equal(Result.Ok, call<Result>(done => MiscFilesAPI.Instance.SyncList(Project.FileType.Track, (res, progress) => { if (progress == 100 || res != Result.Ok) done(res); })));
                var track = MiscFilesAPI.Instance.GetAllLoaded(Project.FileType.Track).Single();
                Assert.Equal(4, track.durationMS);                  // the listing gives whole seconds (first commit: no conversion)
                Assert.True(track.hasSound);
                var got = call<Tuple<Result, string>>(done => MiscFilesAPI.Instance.RequestItem(track, MiscFilesAPI.ItemSubtype.Track, (res, path, item) => done(Tuple.Create(res, path))));
                Assert.Equal(Result.Ok, got.Item1);
                Assert.Equal(walk, System.IO.File.ReadAllText(got.Item2));
            }
            finally
            {
                MiscFilesAPI.Instance.CloseProject();
                UserInfo.ProjectOpen(null);
                a.Dispose();
                b.Dispose();
            }
        }

        /// <summary>Computer <paramref name="name"/> has its copy of the project open, with its issue list, in the project's room.</summary>
        void openIssues(string name, Project project, RoomClient room)
        {
            // The issue cache's working folder is separate from the other caches' and follows the
            // computer too.
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(useComputer(name));
            UserInfo.ProjectOpen(project);
            Assert.True(Marker.api.OpenProject(project).IsOk);
            pumpUntil(() => { room.Update(); return room.IsReady; });
        }

        static ResultInfo syncIssues()
        {
            // Answers when the progress reaches 100; a result reported before that is not taken.
            return call<ResultInfo>(done => Marker.api.SyncList((res, progress) => { if (progress == 100) done(res); }));
        }

        [Fact]
        public void AnIssueRaisedOnOneComputerReachesAnotherWithItsCommentsChangesAndDeletion()
        {
            var room = new RoomClient();
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            useComputer("a");
            var a = sync(here(), null);
            useComputer("b");
            var b = sync(here(), null);
            try
            {
                openIssues("a", a, room);
                // No bind and no snapshot: an issue with only a camera.
                var raised = new Marker(CloudFixture.Email, null, new Marker.CameraTransform(Marker.CameraTransform.CameraType.Perspective, new Vector3(1, 2, 3), new Vector3(0, 0, 1), new Vector3(0, 1, 0), 60, 1), null, null, null, null, null, null);
                raised.Title = "Crack in the slab";
                raised.Tags = new List<string> { "slab" };
                Assert.True(Marker.api.Add(raised, SMarkerOperation.Src.Regular));
                Marker.api.AddComments(raised, new List<Marker.Comment> { new Marker.TextComment(CloudFixture.Email, "seen on level 2") });
                // The upload starts on the queue: wait for the marker to be posted, not only for an idle queue.
                pumpUntil(() => raised.isPosted && !Marker.api.IsUploading());
                Assert.Equal(1, raised.Id);                          // the server's number
                // Closed so the next openIssues can open b's copy.
                Marker.api.CloseProject();

                // The other computer lists it, fetches its comments and closes it.
                openIssues("b", b, room);
                Assert.True(syncIssues().IsOk);
                // The GUID is the same on both computers; the server's Id is not used to find the
                // issue.
                var listed = Marker.api.GetLoaded(raised.GUID);
                Assert.Equal("Crack in the slab", listed.Title);
                Assert.Equal(new List<string> { "slab" }, listed.Tags);
                Assert.True(call<ResultInfo>(done => Marker.api.SyncComments(listed, (res, progress, m) => { if (progress == 100) done(res); })).IsOk);
                Assert.Contains(listed.orderComments, c => c is Marker.TextComment && ((Marker.TextComment)c).Text == "seen on level 2");
                listed.Status = Marker.StatusEnum.Closed;
                // Change uploads on the queue; the change is sent once nothing is uploading.
                Marker.api.Change(listed);
                pumpUntil(() => !Marker.api.IsUploading());
                Marker.api.CloseProject();

                // The first computer's next sync brings the change; its deletion reaches the other one.
                openIssues("a", a, room);
                Assert.True(syncIssues().IsOk);
                Assert.Equal(Marker.StatusEnum.Closed, Marker.api.GetLoaded(raised.GUID).Status);
                // Deleted on a, so b's next sync must drop it.
                Marker.api.Delete(Marker.api.GetLoaded(raised.GUID));
                pumpUntil(() => !Marker.api.IsUploading());
                Marker.api.CloseProject();
                openIssues("b", b, room);
                Assert.True(syncIssues().IsOk);
                Assert.Null(Marker.api.GetLoaded(raised.GUID));
            }
            finally
            {
                // Closed again in finally, so a failure leaves no issue list open.
                Marker.api.CloseProject();
                UserInfo.ProjectOpen(null);
                a.Dispose();
                b.Dispose();
            }
        }

        [Fact]
        public void AnIssuesPictureAndACommentsAttachmentReachAnotherComputerWithTheirFiles()
        {
            var room = new RoomClient();
            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            useComputer("a");
            var a = sync(here(), null);
            useComputer("b");
            var b = sync(here(), null);
            try
            {
                openIssues("a", a, room);
                byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2 }, notes = System.Text.Encoding.UTF8.GetBytes("crack width 2 mm");
                // No bind and no camera: the issue carries only its picture.
                var raised = new Marker(CloudFixture.Email, null, null, new Marker.Snapshot("view.png", new System.IO.MemoryStream(png), null, 0), null, null, null, null, null);
                Assert.True(Marker.api.Add(raised, SMarkerOperation.Src.Regular));
                Marker.api.AddComments(raised, new List<Marker.Comment> { new Marker.AttachmentComment(CloudFixture.Email, "text/plain", notes.Length, "notes.txt", new System.IO.MemoryStream(notes), null, false) });
                pumpUntil(() => raised.isPosted && !Marker.api.IsUploading());
                Assert.Equal("view.png", raised.snapshot.Filename);    // the uploading computer keeps its picture's name
                Marker.api.CloseProject();

                openIssues("b", b, room);
                Assert.True(syncIssues().IsOk);
                var listed = Marker.api.GetLoaded(raised.GUID);
                // The picture is fetched on request after the list sync, and its bytes must match
                // those uploaded.
                var shot = call<Tuple<ResultInfo, string>>(done => Marker.api.RequestSnapshot(listed, false, (res, path, name, type) => done(Tuple.Create(res, path))));
                Assert.True(shot.Item1.IsOk, shot.Item1.ToString());
                Assert.Equal(png, System.IO.File.ReadAllBytes(shot.Item2));
                Assert.True(call<ResultInfo>(done => Marker.api.SyncComments(listed, (res, progress, m) => { if (progress == 100) done(res); })).IsOk);
                // Single requires exactly one attachment comment.
                var attachment = listed.orderComments.OfType<Marker.AttachmentComment>().Single();
                Assert.Equal("text/plain", attachment.MimeType);
                var file = call<Tuple<ResultInfo, string>>(done => Marker.api.RequestAttachment(listed, attachment, false, (res, path) => done(Tuple.Create(res, path))));
                Assert.True(file.Item1.IsOk, file.Item1.ToString());
                Assert.Equal(notes, System.IO.File.ReadAllBytes(file.Item2));
            }
            finally
            {
                Marker.api.CloseProject();
                UserInfo.ProjectOpen(null);
                a.Dispose();
                b.Dispose();
            }
        }

        [Fact]
        public void BoxAndForgeFilesAreLinkedToTheProjectAndDownloaded()
        {
            // Both services are connected for the user on the local server before signing in.
            // Their logins are then awaited on the queue.
            cloud.Server.ConnectService(CloudFixture.Email, "box");
            cloud.Server.ConnectService(CloudFixture.Email, "forge");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(cloud.Server.BoxDir, "Docs"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(cloud.Server.BoxDir, "Docs", "spec.txt"), "box spec");
            var plans = System.IO.Path.Combine(cloud.Server.DataDir, "forge", "Site A", "Plans");
            System.IO.Directory.CreateDirectory(plans);
            System.IO.File.WriteAllText(System.IO.Path.Combine(plans, "plan.dwg"), "forge plan");

            Assert.True(signIn(CloudFixture.Email, CloudFixture.Password).IsOk);
            pumpUntil(() => Box.IsLoggedIn && Forge.IsLoggedIn);
            useComputer("a");
            var project = sync(here(), null);
            UserInfo.ProjectOpen(project);
            try
            {
                // Box: the project gets a shortcut to a folder, whose file is fetched into the project's cache.
                var root = call<Box.Folder>(done => Box.RequestFolderInfo(project, "0", (p, res, f) => done(f)));
                var docs = root.item_collection.entries.Single(e => e.name == "Docs");
                Assert.True(call<ResultInfo>(done => Box.RequestAttachCurrentProjectToBox(new ProjectExternalLinks.Shortcut { name = "Docs", path_id = docs.id }, done)).IsOk);
                // The shortcut is kept in the project's params.
                Assert.Equal(docs.id, project.Params.ExternalLinks.box.shortcuts.Single().path_id);
                var spec = call<Box.Folder>(done => Box.RequestFolderInfo(project, docs.id, (p, res, f) => done(f))).item_collection.entries.Single();
                var boxFile = call<Tuple<ResultInfo, string>>(done => Box.RequestFileDownload(project, spec.id, null, (p, res, path, file, version, ext) => done(Tuple.Create(res, path))));
                Assert.True(boxFile.Item1.IsOk, boxFile.Item1.ToString());
                Assert.Equal("box spec", System.IO.File.ReadAllText(boxFile.Item2));

                // Forge: the project is attached to a hub's project, browsed down to a file's version and that version fetched.
                var hub = call<Forge.AnswerHubs>(done => Forge.RequestHubs((res, a) => done(a))).hubs.Single();
                // Picks "Site A" among the projects of the single hub.
                var site = call<Forge.AnswerProjects>(done => Forge.RequestProjects(hub.id, (res, a) => done(a))).projects.Single(x => x.name == "Site A");
                Assert.True(call<ResultInfo>(done => Forge.RequestAttachCurrentProjectToForge(hub, site, done)).IsOk);
                var top = call<Forge.AnswerTopFolders>(done => Forge.RequestTopFolders(project, (p, res, a) => done(a))).folders.Single();
                var plansFolder = call<Forge.AnswerFolderContents>(done => Forge.RequestFolderContents(project, top.id, (p, res, a) => done(a))).folders.Single(f => f.name == "Plans");
                var item = call<Forge.AnswerFolderContents>(done => Forge.RequestFolderContents(project, plansFolder.id, (p, res, a) => done(a))).items.Single();
                Assert.Equal("plan.dwg", item.name);
                // The Forge file is fetched by its version, not by its item.
                var forgeFile = call<Tuple<ResultInfo, string>>(done => Forge.RequestFileDownload(project, item.version, (p, res, path, ext) => done(Tuple.Create(res, path))));
                Assert.True(forgeFile.Item1.IsOk, forgeFile.Item1.ToString());
                Assert.Equal("forge plan", System.IO.File.ReadAllText(forgeFile.Item2));
            }
            finally
            {
                UserInfo.ProjectOpen(null);
                project.Dispose();
            }
        }
    }
}
