/*
 * Drives the viewer against the local cloud server with integrations linked. LinkedProject seeds
 * the server with a user, a project, connected Box, Forge and Procore accounts, and their files.
 * It then starts and signs in the viewer, opens the project and waits for the notification room.
 * Finally it links one folder or project from each service through the connect screens' calls. The
 * tests create an RFI from an issue and read its link from a second working copy. They also list
 * the gallery's home shortcuts, download a Box file linked to a sheet revision and run the Procore
 * sign-in window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using amazon.lib;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer signed in as ann, whose Box, Forge and Procore accounts are connected in the cloud replacement,
    /// with the project Tower open and linked to the Box folder Docs, the Forge project Site A and the Procore project Acme/Harbor.
    /// </summary>
    public sealed class LinkedProject : IDisposable
    {
        /// <summary>
        /// Unique per fixture through the Guid, so runs never share server data or project copies;
        /// Dispose deletes it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "linked-" + Guid.NewGuid().ToString("N"));
        public readonly CloudServer.Server Server;
        public readonly string Id;

        public LinkedProject()
        {
            Server = new CloudServer.Server(Dir);
            Server.AddUser("ann@example.test", "pw-1");
            Id = Server.AddProject("Tower", "ann@example.test");
            foreach (var service in new[] { "box", "forge", "procore" })
                Server.ConnectService("ann@example.test", service);
            // Seeds the Box folder Docs with spec.txt, the Forge project Site A with Plans, and
            // the Procore company Acme with project Harbor holding Drawings/A-101.pdf.
            // Directory.CreateDirectory returns the folder, whose FullName places the file. The
            // tests assert these names later.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Server.BoxDir, "Docs")).FullName, "spec.txt"), "box spec");
            Directory.CreateDirectory(Path.Combine(Server.DataDir, "forge", "Site A", "Plans"));
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Server.ProcoreDir, "Acme", "Harbor", "Drawings")).FullName, "A-101.pdf"), "sheet");
            // The server must be started before its Url is handed to Web.
            Server.Start();
            Web.EvvirelDomain = Server.Url;
            // Turned off before StartViewer so the viewer does not look for the local service;
            // Dispose turns it back on.
            config.StartupSettings.RunDorviLin = false;
            ViewerJobsTests.StartViewer();
            threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
            // Sign-in is complete only when the login process has finished and all three
            // integrations report being signed in.
            ViewerJobsTests.FramesUntil(() => login.IsCompleted && Box.IsLoggedIn && Forge.IsLoggedIn && Procore.IsLoggedIn, "sign-in");
            Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", new ralveto.ProjectReference(Id, Path.Combine(Dir, "a", Id + ".vimproj"), null)));
            ViewerJobsTests.FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
            ViewerJobsTests.FramesUntil(() => amazon.lib.Notifier.NetworkBaseClient.Instance.IsReady, "notification room");
            // The connect screens' calls.
            var docs = CloudCalls.Call<Box.Folder>(done => BoxHelper.RequestFolder("0", (p, res, f) => done(f))).item_collection.entries[0];
            Assert.True(CloudCalls.Call<ResultInfo>(done => BoxHelper.RequestAddShortcut(docs.id, docs.name, done)).IsOk);
            var hub = CloudCalls.Call<Forge.AnswerHubs>(done => Forge.RequestHubs((res, a) => done(a))).hubs[0];
            var site = CloudCalls.Call<Forge.AnswerProjects>(done => Forge.RequestProjects(hub.id, (res, a) => done(a))).projects[0];
            Assert.True(CloudCalls.Call<ResultInfo>(done => Forge.RequestAttachCurrentProjectToForge(hub, site, done)).IsOk);
            var company = CloudCalls.Call<List<Procore.Company>>(done => ProcoreHelper.RequestOrganizations((res, l) => done(l)))[0];
            var harbor = CloudCalls.Call<List<Procore.Project>>(done => ProcoreHelper.RequestProjects(company, (res, l) => done(l)))[0];
            Assert.True(CloudCalls.Call<ResultInfo>(done => ProcoreHelper.RequestAttachProject(company, harbor, done)).IsOk);
        }

        public void Dispose()
        {
            // Teardown runs in reverse order: close the project, restore the setting, stop the
            // viewer, clear the user, stop the server. It then deletes the folder, ignoring an
            // IOException from files still held.
            vim.UserInfo.ProjectOpen(null);
            config.StartupSettings.RunDorviLin = true;
            ViewerJobsTests.StopViewer();
            vim.UserInfo.CurrentUser = null;
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    public class IntegrationTests
    {
        [Fact]
        public void ANewRfiMadeFromAnIssueIsOnTheCloudWithItsNumberAndAnotherComputerReadsTheIssuesRfiLink()
        {
            // The working folder and the issue cache folder are global, and the second-computer
            // part repoints them, so they are saved here and restored in finally.
            string working = ralveto.Utils.GlobalConfig.WorkingFolder, markers = vim.MarkerAPI.Cache.FolderStorage.folder_path;
            ralveto.Project copy = null;
            // The using has no braces and covers the whole try, so finally runs before the fixture
            // is disposed.
            using (var linked = new LinkedProject())
            try
            {
                var issue = DorviLin.ViewerMaster.CreateExternalIssue(new vim.SMarker { GUID = Guid.NewGuid(), version = 1, title = "Pipe clash" });
                // The issue must be posted and all uploads finished before the RFI can link it and
                // the second copy can sync it.
                ViewerJobsTests.FramesUntil(() => issue.data.isPosted && !vim.Marker.api.IsUploading(), "issue upload");

                // The popup as the scene holds it (its subject field and Create button), shown by the multi-edit's "new RFI".
                var go = new UnityEngine.GameObject("CreateNewRFIPopup");
                // Inactive while its private fields are set by reflection; activated only once
                // holder, subject field and Create button are in place.
                go.SetActive(false);
                var popup = go.AddComponent<CreateNewRFIPopup>();
                var create = go.AddComponent<iGUI.iGUIElement>();
                Action<string, object> set = (name, value) => typeof(CreateNewRFIPopup).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(popup, value);
                set("holder", go.AddComponent<iGUI.iGUIElement>());
                set("subjectField", go.AddComponent<iGUI.iGUITextfield>());
                set("createButton", create);
                go.SetActive(true);
                bool? finished = null;
                popup.Show(new List<vim.Marker> { issue.data }, ok => finished = ok);
                // A whitespace-only subject leaves Create passive; a real subject makes it active.
                popup.Subject = "  ";
                Assert.True(create.passive);
                popup.Subject = "Pipe clash at grid C";
                Assert.False(create.passive);
                popup.Create();
                ViewerJobsTests.FramesUntil(() => finished != null, "new RFI");
                Assert.True(finished.Value);
                // The search for "grid C" must find exactly one RFI, and it is numbered 1.
                var rfi = Assert.Single(CloudCalls.Call<List<amazon.lib.MarkerWebAPI.Rfi>>(done => amazon.lib.MarkerWebAPI.RfiApi.RequestSearch(LoadedProject.Instance.GetProjectReference(), "grid C", (res, l) => done(l))));
                Assert.Equal("1", rfi.number);
                ViewerJobsTests.StopViewer();

                // Another computer: its copy and issue cache, in the project's room.
                string other = Path.Combine(linked.Dir, "b");
                // Points the project copy and the issue cache at Dir/b, so the second copy shares
                // no files with the first.
                ralveto.Utils.GlobalConfig.WorkingFolder = Directory.CreateDirectory(other).FullName;
                vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(other);
                var room = new ViewerCloudTests.RoomClient();
                // until also updates the room client on every frame it plays.
                Action<Func<bool>> until = done => ViewerJobsTests.FramesUntil(() => { room.Update(); return done(); });
                bool synced = false;
                // The callback keeps the synced copy, which finally disposes.
                amazon.lib.RevisionControl.SyncV4(null, new ralveto.ProjectReference(linked.Id, Path.Combine(other, linked.Id + ".vimproj"), null), -1, false, (p, res, u) => { copy = p; synced = true; }, new ralveto.ProgressAsync());
                until(() => synced);
                vim.UserInfo.ProjectOpen(copy);
                Assert.True(vim.Marker.api.OpenProject(copy).IsOk);
                until(() => room.IsReady);
                ResultInfo? listed = null;
                // Only the report at progress 100 is kept, so the wait ends when the whole list is
                // synced.
                vim.Marker.api.SyncList((res, progress) => { if (progress == 100) listed = res; });
                until(() => listed != null);
                // The second copy's cache must hold the issue's Procore record: type, number,
                // subject, and a link under the server's procore/rfis/ path.
                var record = vim.Marker.api.GetLoaded(issue.data.GUID).procore.data;
                Assert.Equal(new[] { "rfi", "1", "Pipe clash at grid C" }, new[] { record.type, record.RFINumber, record.RFISubject });
                Assert.StartsWith(linked.Server.Url + "procore/rfis/", record.RFILink);
            }
            finally
            {
                vim.Marker.api.CloseProject();
                if (copy != null) copy.Dispose();
                ralveto.Utils.GlobalConfig.WorkingFolder = working;
                vim.MarkerAPI.Cache.FolderStorage.folder_path = markers;
            }
        }

        [Fact]
        public void TheDocumentsGalleryHomeListsBoxForgeAndProcoreWithTheProjectsShortcutsEachOpeningItsFolder()
        {
            using (new LinkedProject())
            {
                // The gallery's home view as the scene holds it.
                var go = new UnityEngine.GameObject("HomeFolderModeView");
                // Inactive while reflection wires its private fields, then activated.
                go.SetActive(false);
                var view = go.AddComponent<zenrovex.homefolder.HomeFolderModeView>();
                var button = go.AddComponent<UnityEngine.UI.Button>();
                var row = new UnityEngine.GameObject("Row").AddComponent<UnityEngine.UI.Button>();
                row.gameObject.SetActive(false);
                // One button serves as refresh, back and forward; row is an inactive template for
                // the listed items.
                var fields = new Dictionary<string, object> { ["canvas"] = go.AddComponent<UnityEngine.Canvas>(), ["refreshBtn"] = button, ["backNavButton"] = button, ["forwardNavButton"] = button,
                    ["itemsParent"] = go.transform, ["itemPrefab"] = row, ["noItemsLabel"] = go.AddComponent<ZText>() };
                foreach (var field in fields)
                    typeof(zenrovex.homefolder.HomeFolderModeView).GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(view, field.Value);
                go.SetActive(true);

                // The gallery's home mode on its view, as Gallery.ShowHomeFolder shows it (the gallery's screen needs the scene's
                // bottom toolbar), until Forge's top folders have come; each shortcut's folder as the main gallery loads it.
                var rows = (System.Collections.IList)typeof(zenrovex.homefolder.HomeFolderModeView).GetField("rows", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(view);
                ViewerJobsTests.FramesUntil(() =>
                {
                    // A fresh mode is activated on every frame, so it re-reads what has arrived;
                    // the wait ends when three rows exist.
                    new zenrovex.homefolder.HomeFolderMode(new zenrovex.navhistory.NavigationHistory(), null, new zenrovex.homefolder.HomeOpenData(null)).Activate(view);
                    return rows.Count == 3;
                }, "home shortcuts");
                // Each row pairs an item model with its button; only the models are kept.
                var items = rows.Cast<KeyValuePair<zenrovex.homefolder.IHomeFolderItemModel, UnityEngine.UI.Button>>().Select(r => r.Key).ToList();
                Assert.Equal(new[] { "Box: Docs", "Autodesk Forge: Site A", "Procore: Harbor" }, items.Select(i => i.Title));
                // Listing each shortcut's open data gives the seeded contents of Docs, Site A and
                // Harbor.
                Assert.Equal(new[] { "spec.txt", "Plans", "Drawings" }, items.Select(i => string.Join(",", ViewerCloudTests.Listing.Of(i.GetOpenData()))));
                Assert.Equal("Box", new integration.box.BoxListSubview().IntegrationSortingLabel);
                Assert.Equal("Procore", new integration.procore.ProcoreListSubview().IntegrationSortingLabel);
            }
        }

        [Fact]
        public void AnIssuesSheetRevisionLinkedToABoxFileTakesTheFilesNameAndVersionAndDownloadsIt()
        {
            using (var linked = new LinkedProject())
            {
                // Root entry 0 is Docs, and its entry 0 is spec.txt, the only file seeded in it.
                var docs = CloudCalls.Call<Box.Folder>(done => BoxHelper.RequestFolder("0", (p, res, f) => done(f))).item_collection.entries[0];
                var spec = CloudCalls.Call<Box.Folder>(done => BoxHelper.RequestFolder(docs.id, (p, res, f) => done(f))).item_collection.entries[0];
                var sheet = SheetIssueTests.AddSheet(LoadedProject.Instance, linked.Dir, "A-101");
                // The issue's sheet record as it keeps a revision linked to the Box file, read back as Markers2 reads it.
                var data = SheetsHelper.GetReivisionVimData(SheetRevision.GenerateLastVersion(NN<ralveto.Project.Sheet>.TryCreate(sheet).Value).nn);
                // The revision is linked to the Box file by provider, file id and name, then
                // resolved as Markers2 resolves it.
                data.zenrovex_link = new vim.SMarker.ZENROVEXLink { provider = "box", file_id = spec.id, name = spec.name };
                var revision = Markers2.TryGetRevisionByVimData(data);
                Assert.Equal("spec.txt", revision.zenrovex.GetName());
                // The private file field is read by reflection so the download can be driven
                // directly.
                var file = (IZenrovexFile)typeof(SheetZenrovexRevizion).GetField("file", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(revision.zenrovex);
                var process = new LoadingProcess(file);
                bool finished = false;
                // Subscribed before Load so that a finish during Load is not missed.
                process.OnFinished += () => finished = true;
                process.Load();
                ViewerJobsTests.FramesUntil(() => finished, "download");
                Assert.Equal("box spec", File.ReadAllText(file.FilePath.Value));
                // Both the history id and the full revision's version id must be the Box file's
                // current version id.
                Assert.Equal(spec.file_version.id, revision.zenrovex.HistoryID.Value);
                Assert.Equal(spec.file_version.id, revision.zenrovex.TryGetFullRevisionDataWithCurrentProject().VersionId);
            }
        }

        [Fact]
        public void TheProcoreSignInWindowEndsAsSignedInOnceTheAccountIsConnectedInTheBrowserAndAsNotOnCancel()
        {
            using (var cloud = new CloudCalls())
            {
                Directory.CreateDirectory(Path.Combine(cloud.Server.ProcoreDir, "Acme", "Harbor"));
                // Procore is signed out first, so the window has to wait for a new connection.
                Assert.True(CloudCalls.Call<ResultInfo>(Procore.RequestLoggedOut).IsOk);
                // The window as the scene holds it.
                var go = new UnityEngine.GameObject("IntegrationLoginWindow");
                go.SetActive(false);
                var window = go.AddComponent<IntegrationLoginWindow>();
                foreach (var field in new Dictionary<string, object> { ["canvas"] = go.AddComponent<UnityEngine.Canvas>(), ["messageLabel"] = go.AddComponent<ZText>(), ["cancelBtn"] = go.AddComponent<UnityEngine.UI.Button>() })
                    typeof(IntegrationLoginWindow).GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, field.Value);
                go.SetActive(true);
                bool? loggedIn = null;
                window.LoginToProcore(ok => loggedIn = ok);
                // Cancel before any connection must end the first attempt with false.
                window.Cancel();
                Assert.False(loggedIn);

                // The user opens the sign-in page and connects the account while the window waits; the companies list follows.
                window.LoginToProcore(ok => loggedIn = ok);
                new System.Net.WebClient().DownloadString(Procore.LoggedInUrl());
                ViewerJobsTests.FramesUntil(() => loggedIn == true, "connection");
                // Acme is the only company seeded, so the list has exactly one entry.
                Assert.Equal("Acme", CloudCalls.Call<List<Procore.Company>>(done => ProcoreHelper.RequestOrganizations((res, l) => done(l))).Single().Name);
            }
        }
    }
}
