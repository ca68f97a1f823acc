/*
 * Checks that the viewer's cloud jobs reach, or arrive from, a second computer played in the same
 * process. Each test either starts a CloudServer.Server in a fresh temp folder and points
 * amazon.lib.Web.EvvirelDomain at it, or uses CloudCalls, then drives the viewer with
 * ViewerJobsTests.StartViewer and FramesUntil. The other side is played by repointing static
 * state: the working folders, LoadedProject.Instance, vim.UserInfo.CurrentUser and the open
 * project of the marker and misc files APIs, which is why the finally blocks write these back.
 * Every wait plays frames, since answers are handed over while EngineLoop.Frame runs; RoomClient
 * gives the other side its notification room, Listing collects a gallery folder's titles, and
 * answer turns a callback request into a returned value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorviLin;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The viewer's cloud jobs seen from another computer (the core library, as tests/Core.Tests' computers).</summary>
    public class ViewerCloudTests
    {
        /// <summary>The other computer's client of the notification rooms (its issue and file lists need its room).</summary>
        internal sealed class RoomClient : amazon.lib.Notifier.NetworkBaseClient
        {
            /// <summary>
            /// Returns a plain NetworkUser built from the given fields; nothing else is overridden,
            /// so all other behaviour of this room client is the base class's.
            /// </summary>
            public override amazon.lib.Notifier.NetworkUser CreateUser(string userId, string firstName, string lastName, string avatarUrl, string eMail)
            {
                return new amazon.lib.Notifier.NetworkUser(userId, firstName, lastName, avatarUrl, eMail);
            }
        }

        /// <summary>
        /// The viewer uploads an issue and, through a settings change and a sync, a thumbnail;
        /// then, with the viewer stopped, the core library syncs its own copy into a second folder
        /// and finds the issue's title and one screenshot there.
        /// </summary>
        [Fact]
        public void AnIssueAndTheThumbnailSavedInTheViewerReachAnotherComputer()
        {
            // A GUID in "N" form (32 hex digits, no dashes) gives each run its own folder; the
            // finally block deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            string id = server.AddProject("Tower", "ann@example.test");
            server.Start();
            // The domain is a static setting, so every later web call in this process goes to the
            // in-process server.
            amazon.lib.Web.EvvirelDomain = server.Url;
            // The viewer runs without the local service here; the finally block sets it back to
            // true, the value ViewerJobsTests' first test asserts.
            config.StartupSettings.RunDorviLin = false;
            ralveto.Project copy = null;
            // These three static folders are saved because the second half repoints them at the
            // other computer's folder.
            string working = ralveto.Utils.GlobalConfig.WorkingFolder, markers = vim.MarkerAPI.Cache.FolderStorage.folder_path, files = vim.MiscFilesAPI.Cache.FolderStorage.folder_path;
            try
            {
                ViewerJobsTests.StartViewer();
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                // Open only reports whether the open started; loading ends in later frames, so the
                // next wait needs both a stopped progress screen and a loaded project.
                Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", new ralveto.ProjectReference(id, Path.Combine(dir, "a", id + ".vimproj"), null)));
                ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
                // The wait ends only once the viewer's own notification client reports ready,
                // before the issue is created.
                ViewerJobsTests.FramesUntil(() => amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady, "notification room");

                // A new issue (as a CAD's is made) goes up; the settings' thumbnail goes with the next sync.
                var issue = ViewerMaster.CreateExternalIssue(new vim.SMarker { GUID = Guid.NewGuid(), version = 1, title = "Leak" });
                // Both conditions are needed: the issue marked posted and no upload left in the
                // marker API.
                ViewerJobsTests.FramesUntil(() => issue.data.isPosted && !vim.Marker.api.IsUploading(), "issue upload");
                string png = Path.Combine(dir, "thumb.png");
                // A blank 4x4 texture encoded as PNG makes a valid thumbnail file without any test
                // asset.
                File.WriteAllBytes(png, new UnityEngine.Texture2D(4, 4).EncodeToPNG());
                // ApplyChanges returns an async process; its Result is checked after completion
                // and its text is the failure message.
                threading.IAsyncProcess change = new ProjectSettingsModel(LoadedProject.Instance) { ThumbnailFilePath = png }.ApplyChanges();
                ViewerJobsTests.FramesUntil(() => change.IsCompleted);
                Assert.True(change.Result.IsOk, change.Result.ToString());
                aux.Singleton<ProjectOpener>.Instance.SyncLoadedProject();
                // The sync is over only when the progress screen has stopped and the opener is no
                // longer busy.
                ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !aux.Singleton<ProjectOpener>.Instance.Buzy, "sync");
                // The viewer's objects are destroyed before the other computer's calls run; the
                // finally block calls StopViewer again.
                ViewerJobsTests.StopViewer();

                // The other computer: its own copy and issue cache, in the project's room.
                string other = Path.Combine(dir, "b");
                Directory.CreateDirectory(other);
                // All three stores are repointed so the other computer keeps its copy and caches
                // under "b", apart from the viewer's "a".
                ralveto.Utils.GlobalConfig.WorkingFolder = other;
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(other);
                vim.MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(other);
                // Created after the viewer stopped; it is pumped by calling Update inside each
                // wait predicate below.
                var room = new RoomClient();
                bool synced = false;
                // The callback keeps the project in the outer copy variable so the finally block
                // can dispose it even if a later assert fails.
                amazon.lib.RevisionControl.SyncV4(null, new ralveto.ProjectReference(id, Path.Combine(other, id + ".vimproj"), null), -1, false,
                    (p, res, updated) => { copy = p; synced = true; }, new ralveto.ProgressAsync());
                // room.Update runs on every frame of the wait, before the flag is read.
                ViewerJobsTests.FramesUntil(() => { room.Update(); return synced; }, "copy");
                // The copy becomes the open project and both APIs open on it before the room wait;
                // the lists below are read from these APIs.
                vim.UserInfo.ProjectOpen(copy);
                Assert.True(vim.Marker.api.OpenProject(copy).IsOk);
                vim.MiscFilesAPI.Instance.OpenProject(copy);
                ViewerJobsTests.FramesUntil(() => { room.Update(); return room.IsReady; }, "room");
                amazon.lib.ResultInfo? listed = null;
                // SyncList reports progress; only the call at 100 records its result, so listed
                // stays null until the list is complete.
                vim.Marker.api.SyncList((res, progress) => { if (progress == 100) listed = res; });
                ViewerJobsTests.FramesUntil(() => { room.Update(); return listed != null; }, "issue list");
                Assert.True(listed.Value.IsOk, listed.ToString());
                Assert.Equal("Leak", vim.Marker.api.GetLoaded(issue.data.GUID).Title);
                int shots = -1;
                // shots starts at -1 and becomes 0 on completion or on any non-Ok result, so a
                // failed sync also ends the wait and the Single assertion reports it.
                vim.MiscFilesAPI.Instance.SyncList(ralveto.Project.FileType.Screenshot, (res, progress) => { if (progress == 100 || res != amazon.lib.Result.Ok) shots = 0; });
                ViewerJobsTests.FramesUntil(() => { room.Update(); return shots == 0; }, "screenshots");
                Assert.Single(vim.MiscFilesAPI.Instance.GetAllLoaded(ralveto.Project.FileType.Screenshot));
            }
            finally
            {
                // Cleanup runs in dependency order: the APIs close and the open project is cleared
                // before the copy is disposed, then folders, service flag, viewer, user and server
                // are reset.
                vim.Marker.api.CloseProject();
                vim.MiscFilesAPI.Instance.CloseProject();
                vim.UserInfo.ProjectOpen(null);
                // copy is still null when the sync never answered.
                if (copy != null) copy.Dispose();
                ralveto.Utils.GlobalConfig.WorkingFolder = working;
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;
                vim.MiscFilesAPI.Cache.FolderStorage.folder_path = files;
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                // A failed delete of the temp folder does not fail the test.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// The viewer invites a second user at level 1 and moves them to level 3; then that user
        /// signs in with raw web requests and reads the project's header, checking the access level
        /// and the edit3d permission.
        /// </summary>
        [Fact]
        public void AMemberMovedToAnotherRoleInTheViewerHasThatRolesRightsOnAnotherComputer()
        {
            // CloudCalls supplies the server, its folder and the signed-in e-mail; disposing it at
            // the end of the using block is its cleanup.
            using (var cloud = new CloudCalls())
            {
                cloud.Server.AddUser("bob@example.test", "pw-2");
                string id = cloud.Server.AddProject("Tower", CloudCalls.Email);
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync(CloudCalls.Email, "pw", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                // answer waits for SyncV4's callback and returns its project, synced into folder
                // "a".
                var tower = answer<ralveto.Project>(done => amazon.lib.RevisionControl.SyncV4(null, new ralveto.ProjectReference(id, Path.Combine(cloud.Dir, "a", id + ".vimproj"), null), -1, false, (p, res, updated) => done(p), new ralveto.ProgressAsync()));
                try
                {
                    // The project is made the loaded one directly, without ProjectOpener; the
                    // finally block clears it before disposing it.
                    LoadedProject.Instance = tower;
                    var team = project.settings.ProjectTeamManager.Instance;
                    // Builds a descriptor from a role header numbered n and named after it:
                    // level(3) gives header (3, "level 3").
                    Func<int, project.settings.IRightLevelDescriptor> level = n => new project.settings.RightLevelDescriptor(new amazon.lib.RevisionControl.EdAccessRoleHeader(n, "level " + n));
                    // ShareProjectScreen2: the invitation as a guest, then the member's new level (editor).
                    threading.IAsyncProcess invite = team.Invite(new[] { "bob@example.test" }, level(1));
                    // Change below looks the member up in TeamMap, so the wait also needs the
                    // invited e-mail present there.
                    ViewerJobsTests.FramesUntil(() => invite.IsCompleted && team.TeamMap.ContainsKey("bob@example.test"), "invitation");
                    threading.IAsyncProcess change = team.Change(team.TeamMap["bob@example.test"], level(3));
                    ViewerJobsTests.FramesUntil(() => change.IsCompleted);
                    Assert.True(change.Result.IsOk, change.Result.ToString());

                    // Bob signs in on another computer: the project's header there.
                    amazon.lib.ResultInfo res;
                    // The raw userLogin answer carries a token and expiration; the ticket string
                    // is assembled as e-mail, "&", token, "&&&&", expiration, the same shape as
                    // the tickets ViewerJobsTests builds.
                    var data = amazon.lib.Web.Request(amazon.lib.Web.Methods.userLogin, out res, "email", "bob@example.test", "password", "pw-2");
                    vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("bob@example.test&" + (string)data["token"] + "&&&&" + data["expiration"]), "bob@example.test", null);
                    // projectGet now runs as the second user, because CurrentUser was just
                    // replaced.
                    var header = amazon.lib.Web.Request(amazon.lib.Web.Methods.projectGet, out res, amazon.lib.Web.PROJECT_ID_TAG, id);
                    // 50 is the same access value the last test gives a role-3 member directly in
                    // the server's state.
                    Assert.Equal(50, (int)header["accessLevel"]);
                    Assert.Equal(7, (int)header["permissions"]["edit3d"]);
                }
                finally
                {
                    // Cleared first so the static no longer holds the project being disposed.
                    LoadedProject.Instance = null;
                    tower.Dispose();
                }
            }
        }

        /// <summary>The documents gallery's items panel: what a folder's loader hands it.</summary>
        internal sealed class Listing : zenrovex.maingallery.IMainGalleryItemsLoader
        {
            /// <summary>
            /// Stays null until a loader callback fires; Of waits on exactly that.
            /// </summary>
            public System.Collections.Generic.List<string> Items;
            public void HandleLoadingStarted(zenrovex.maingallery.PathSource pathSource) { }
            public void HandleItemsLoaded(System.Collections.Generic.List<zenrovex.maingallery.IMainGalleryItemModel> items, string folderName, bool isOffline, bool isWaitingForAdditionalData)
            {
                // Only titles are kept and the offline and waiting flags are ignored, so the first
                // hand-off ends the wait even if more data is announced.
                Items = items.Select(i => i.Title).ToList();
            }
            /// <summary>
            /// An error becomes a one-item list "error: text", so the wait ends on failure too and
            /// the Equal assertion shows the text.
            /// </summary>
            public void HandleLoadError(string errorText, string errorActionText = null) { Items = new System.Collections.Generic.List<string> { "error: " + errorText }; }

            /// <summary>
            /// Hands a new Listing to the folder's loader and plays frames until it has items or an
            /// error.
            /// </summary>
            public static System.Collections.Generic.List<string> Of(zenrovex.maingallery.BaseOpenData folder)
            {
                var listing = new Listing();
                folder.LoadIn(listing);
                ViewerJobsTests.FramesUntil(() => listing.Items != null, "folder");
                return listing.Items;
            }
        }

        /// <summary>
        /// Runs a callback-style request and blocks by playing frames until the callback fires,
        /// e.g. answer&lt;ralveto.Project&gt;(done =&gt; SyncV4(..., (p, res, updated) =&gt;
        /// done(p), ...)) returns p; after 20 s FramesUntil fails the test instead of returning
        /// default(T).
        /// </summary>
        static T answer<T>(Action<Action<T>> request)
        {
            bool done = false;
            T result = default(T);
            // If the request calls back at once, done is already true and FramesUntil returns
            // without playing a frame.
            request(r => { result = r; done = true; });
            ViewerJobsTests.FramesUntil(() => done);
            return result;
        }

        /// <summary>
        /// Another computer links the project to a Box folder and a Forge project; the viewer,
        /// joined to the local service, then lists each linked folder's contents and gives the
        /// project's lock back.
        /// </summary>
        [Fact]
        public void TheBoxAndForgeGalleriesListTheFoldersLinkedOnAnotherComputer()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            string id = server.AddProject("Tower", "ann@example.test");
            // The server links both services to the user; Box gets "Docs" holding one file, Forge
            // gets project "Site A" with folder "Plans".
            server.ConnectService("ann@example.test", "box");
            server.ConnectService("ann@example.test", "forge");
            Directory.CreateDirectory(Path.Combine(server.BoxDir, "Docs"));
            File.WriteAllText(Path.Combine(server.BoxDir, "Docs", "spec.txt"), "box spec");
            Directory.CreateDirectory(Path.Combine(server.DataDir, "forge", "Site A", "Plans"));
            server.Start();
            amazon.lib.Web.EvvirelDomain = server.Url;
            // The service runs in its own process with the same home folder and the server's
            // address; RunDorviLin stays true in this test.
            Process service = ViewerJobsTests.StartService(dir, server.Url);
            try
            {
                // Signed in through the service, whose sign-in the viewer mirrors.
                ViewerJobsTests.StartViewer();
                // appShare becomes non-null once the viewer has joined the service.
                ViewerJobsTests.FramesUntil(() => ViewerMaster.instance.appShare != null, "service");
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                // Login completion alone is not enough: the gallery loads below need both services
                // signed in too.
                ViewerJobsTests.FramesUntil(() => login.IsCompleted && amazon.lib.Box.IsLoggedIn && amazon.lib.Forge.IsLoggedIn, "sign-in");

                // Another computer links the project to a Box folder and a Forge project (the core library's calls).
                var other = answer<ralveto.Project>(done => amazon.lib.RevisionControl.SyncV4(null, new ralveto.ProjectReference(id, Path.Combine(dir, "b", id + ".vimproj"), null), -1, false, (p, res, updated) => done(p), new ralveto.ProgressAsync()));
                // The synced copy is made the open project for the attach calls that follow.
                vim.UserInfo.ProjectOpen(other);
                // Listing Box folder "0" must give exactly one entry, the "Docs" folder.
                var docs = answer<amazon.lib.Box.Folder>(done => amazon.lib.Box.RequestFolderInfo(other, "0", (p, res, f) => done(f))).item_collection.entries.Single();
                Assert.True(answer<amazon.lib.ResultInfo>(done => amazon.lib.Box.RequestAttachCurrentProjectToBox(new vim.ProjectExternalLinks.Shortcut { name = "Docs", path_id = docs.id }, done)).IsOk);
                // One hub and one project are expected, the server's "Site A".
                var hub = answer<amazon.lib.Forge.AnswerHubs>(done => amazon.lib.Forge.RequestHubs((res, a) => done(a))).hubs.Single();
                var site = answer<amazon.lib.Forge.AnswerProjects>(done => amazon.lib.Forge.RequestProjects(hub.id, (res, a) => done(a))).projects.Single();
                Assert.True(answer<amazon.lib.ResultInfo>(done => amazon.lib.Forge.RequestAttachCurrentProjectToForge(hub, site, done)).IsOk);
                // The other side's copy is closed and disposed before the viewer opens the same
                // project.
                vim.UserInfo.ProjectOpen(null);
                other.Dispose();

                // The viewer opens the project; its galleries' home lists the linked folders' contents.
                Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", new ralveto.ProjectReference(id, Path.Combine(dir, "a", id + ".vimproj"), null)));
                ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
                // Exactly one Box shortcut is expected, the linked "Docs".
                var shortcut = Assert.Single(BoxHelper.GetShortcuts());
                Assert.Equal(new[] { "spec.txt" }, Listing.Of(zenrovex.maingallery.BoxOpenData.GetForShortcut(shortcut, null, null, null)));
                // The Forge top folders load through a callback; the single one is then listed and
                // must hold "Plans".
                var top = answer<System.Collections.Generic.List<amazon.lib.Forge.FolderInfo>>(done => new zenrovex.util.ForgeTopFoldersLoader().Load(done));
                Assert.Equal(new[] { "Plans" }, Listing.Of(zenrovex.maingallery.ForgeOpenData.GetForFolder(Assert.Single(top).id)));
                // The project's lock in the service is given back before the player quits (the next player's open finds it free).
                ViewerMaster.instance.LoadedProjectUnLock();
                // The wait ends when the service no longer reports the viewer as the project's
                // lock host.
                ViewerJobsTests.FramesUntil(() => !ViewerMaster.instance.appShare.IsLockHost("LockHostProject", id), "unlock");
            }
            finally
            {
                vim.UserInfo.ProjectOpen(null);
                // OnAppQuit runs before the viewer's objects are destroyed.
                ViewerMaster.OnAppQuit();
                ViewerJobsTests.StopViewer();
                ViewerJobsTests.StopService(service);
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Another computer raises an issue in its own copy; a viewer started afterwards opens the
        /// project and must come to list that issue.
        /// </summary>
        [Fact]
        public void AnIssueRaisedOnAnotherComputerIsListedOnceTheViewerIsInTheProjectsRoom()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            string id = server.AddProject("Tower", "ann@example.test");
            server.Start();
            amazon.lib.Web.EvvirelDomain = server.Url;
            config.StartupSettings.RunDorviLin = false;
            // Only two folders are saved: this test does not repoint the misc files store.
            string working = ralveto.Utils.GlobalConfig.WorkingFolder, markers = vim.MarkerAPI.Cache.FolderStorage.folder_path;
            try
            {
                // The other computer raises the issue in its copy, in the project's room.
                string other = Path.Combine(dir, "b");
                Directory.CreateDirectory(other);
                ralveto.Utils.GlobalConfig.WorkingFolder = other;
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(other);
                // The other side uses a started viewer for the engine its login needs, though it
                // never opens the project through the opener.
                ViewerJobsTests.StartViewer();
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                var room = new RoomClient();
                // Every wait of the other side pumps the room on each frame before its check.
                Action<Func<bool>> until = done => ViewerJobsTests.FramesUntil(() => { room.Update(); return done(); });
                ralveto.Project copy = null;
                amazon.lib.ResultInfo? synced = null;
                amazon.lib.RevisionControl.SyncV4(null, new ralveto.ProjectReference(id, Path.Combine(other, id + ".vimproj"), null), -1, false, (p, res, updated) => { copy = p; synced = res; }, new ralveto.ProgressAsync());
                until(() => synced != null);
                // copy stays null when the sync failed; the message then shows the sync's result.
                Assert.True(copy != null, synced.ToString());
                vim.UserInfo.ProjectOpen(copy);
                Assert.True(vim.Marker.api.OpenProject(copy).IsOk);
                until(() => { room.Update(); return room.IsReady; });
                var raised = new vim.Marker("ann@example.test", null, new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective, new vim.Vector3(1, 2, 3), new vim.Vector3(0, 0, 1), new vim.Vector3(0, 1, 0), 60, 1), null, null, null, null, null, null) { Title = "Crack" };
                // Add reports whether the issue was accepted; the upload itself is waited for
                // below.
                Assert.True(vim.Marker.api.Add(raised, vim.SMarkerOperation.Src.Regular));
                until(() => raised.isPosted && !vim.Marker.api.IsUploading());
                vim.Marker.api.CloseProject();
                vim.UserInfo.ProjectOpen(null);
                copy.Dispose();
                // Restored here so the new viewer uses the original folders; the finally block
                // restores them again in case an assert fails earlier.
                ralveto.Utils.GlobalConfig.WorkingFolder = working;
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;

                // A viewer (started anew: its own network client) opens the project: the issue list, synced as it
                // loads, is synced again once it is in the room.
                ViewerJobsTests.StartViewer();
                // The new viewer signs in again before it opens the project.
                login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", new ralveto.ProjectReference(id, Path.Combine(dir, "a", id + ".vimproj"), null)));
                ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
                // The issue is found by the GUID the other computer gave it.
                ViewerJobsTests.FramesUntil(() => vim.Marker.api.GetLoaded(raised.GUID) != null, "the other computer's issue");
            }
            finally
            {
                ralveto.Utils.GlobalConfig.WorkingFolder = working;
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;
                vim.UserInfo.ProjectOpen(null);
                config.StartupSettings.RunDorviLin = true;
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// A member's rights drop between two syncs; the next sync must stop on a question and end
        /// as Cancel only when the question is answered.
        /// </summary>
        [Fact]
        public void ASyncAfterTheUsersRightsChangedWaitsForTheAnswerToItsQuestion()
        {
            using (var cloud = new CloudCalls())
            {
                cloud.Server.AddUser("bob@example.test", "pw-2");
                string id = cloud.Server.AddProject("Tower", "bob@example.test");
                // Ann an editor of Bob's project, as his invitation makes her (the server's team).
                var state = (CloudServer.State)typeof(CloudServer.Server).GetField("state", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cloud.Server);
                // Member id 100 with role 3 and access 50; both are lowered below.
                var ann = new CloudServer.Member { id = 100, email = CloudCalls.Email, role = 3, access = 50 };
                state.projects[id].team.Add(ann);
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync(CloudCalls.Email, "pw", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                try
                {
                    Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", new ralveto.ProjectReference(id, Path.Combine(cloud.Dir, "a", id + ".vimproj"), null)));
                    ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
                    string png = Path.Combine(cloud.Dir, "thumb.png");
                    File.WriteAllBytes(png, new UnityEngine.Texture2D(4, 4).EncodeToPNG());
                    // As in the first test, a thumbnail change is applied before the sync.
                    threading.IAsyncProcess change = new ProjectSettingsModel(LoadedProject.Instance) { ThumbnailFilePath = png }.ApplyChanges();
                    ViewerJobsTests.FramesUntil(() => change.IsCompleted);
                    Assert.True(change.Result.IsOk, change.Result.ToString());

                    // Bob makes Ann a guest (projectTeamRoleEdit), then she syncs: the sync asks her first.
                    ann.role = 1;
                    ann.access = 10;
                    aux.Singleton<ProjectOpener>.Instance.SyncLoadedProject();
                    // The question shows as the progress screen's information text.
                    ViewerJobsTests.FramesUntil(() => ui.screens.ProgressScreen.Information == aux.UserText.SyncRightChanges, "question");
                    // Thirty frames with 10 ms sleeps give an unwaiting sync time to go on; the
                    // assert then proves the progress screen still runs.
                    for (int frame = 0; frame < 30; frame++)
                    {
                        UnityEngine.EngineLoop.Frame();
                        System.Threading.Thread.Sleep(10);
                    }
                    Assert.True(ui.screens.ProgressScreen.Instance.IsRunning, "the sync went on unanswered: " + aux.Singleton<ProjectOpener>.Instance.OperationResult);
                    // Answers the question with Cancel, as the user's choice would.
                    aux.Trace.EmulateUserAction(MessageBoxWindow.UserDecisionEnum.Cancel);
                    ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && !aux.Singleton<ProjectOpener>.Instance.Buzy, "sync");
                    Assert.Equal(amazon.lib.Result.Cancel, aux.Singleton<ProjectOpener>.Instance.OperationResult.res);
                }
                finally
                {
                    // Only the static is cleared; the project was opened by ProjectOpener and is
                    // not disposed here.
                    LoadedProject.Instance = null;
                }
            }
        }
    }
}
