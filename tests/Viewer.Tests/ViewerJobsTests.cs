using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using application.logic;
using DorviLin;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's jobs below its screens, from the start-up state examples/ViewerHost builds, with the
    /// local service (examples/ServiceHost) and the cloud replacement (stubs/CloudServer, in this process).
    /// </summary>
    public class ViewerJobsTests
    {
        static ViewerJobsTests()
        {
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
        }

        /// <summary>The scene's objects woken and three frames played, as examples/ViewerHost starts.</summary>
        internal static Platform StartViewer()
        {
            StopViewer();
            var logic = new GameObject("Logic");
            logic.SetActive(false);
            logic.AddComponent<FeaturesController>();
            var app = new GameObject("Application");
            app.SetActive(false);
            Platform platform = app.AddComponent<Platform>();
            Initializer initializer = app.AddComponent<Initializer>();
            var touch = new GameObject("SheetsTouch");
            touch.SetActive(false);
            typeof(Initializer).GetField("_zoomGesture", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(initializer, touch.AddComponent<ZoomSheetsHandler>());
            // The scene's stamps panel (the issues' logic makes the stamps mode with it) and 3D camera.
            var stamps = new GameObject("Stamps");
            stamps.SetActive(false);
            var stampsUI = stamps.AddComponent<StampsMode3DUI>();
            stampsUI.list = stamps.AddComponent<StampsListUI>();
            stampsUI.gestureSystem = stamps.AddComponent<GestureSystem>();
            new GameObject("MainCamera").AddComponent<Camera>();
            // The toolbars whose own references are absent here stay hidden (a screen change would stop in them).
            var toolbars = new GameObject("Toolbars");
            toolbars.SetActive(false);
            toolbars.AddComponent<MainBottomToolbar>();
            toolbars.AddComponent<SuperTopToolbar>();
            toolbars.AddComponent<GUIMarkers>();
            // The login screen's e-mail field, in a player joined to the service (it takes the service's ticket;
            // without a service it would keep the tests' tickets in the player's prefs).
            var login = new GameObject("LoginField");
            login.SetActive(false);
            if (config.StartupSettings.RunDorviLin)
                login.AddComponent<LastLoginSaver>();
            foreach (GameObject go in new[] { logic, app, touch, login })
                go.SetActive(true);
            for (int frame = 0; frame < 3; frame++)
                EngineLoop.Frame();
            return platform;
        }

        /// <summary>
        /// The player's end: every object destroyed. The player starts once per process (HostApp.set
        /// refuses a second start); the next test's start-up is a new player's.
        /// </summary>
        internal static void StopViewer()
        {
            // A new player process does not mirror a service until it joins one.
            amazon.lib.Web.ShareOnlineMirror = null;
            amazon.lib.Web.SharedOnlineStateUpdated = false;
            // The open project closes (which leaves the player read-only until the next open).
            LoadedProject.Instance = null;
            LoadedProject.LoadedProjectIsReadOnly = false;
            // Twice: singletons that the first pass's OnDestroy handlers ask for are made anew meanwhile.
            EngineLoop.Reset();
            EngineLoop.Reset();
            typeof(vim.HostApp).GetField("isEnterprise", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>
        /// The local service, examples/ServiceHost (copied beside the tests), in a process and HOME of its own
        /// on a free port, reaching the cloud at cloudUrl: the viewer mirrors its online state, so they do
        /// not share a process.
        /// </summary>
        internal static Process StartService(string home, string cloudUrl = null)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", ((IPEndPoint)free.LocalEndpoint).Port.ToString());
            free.Stop();
            var listening = new System.Threading.ManualResetEvent(false);
            Process service = Program("ServiceHost.exe", home, cloudUrl);
            service.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("ServiceHost: listening")) listening.Set(); };
            service.ErrorDataReceived += (s, e) => { };
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            Assert.True(listening.WaitOne(TimeSpan.FromSeconds(60)), "the service did not start");
            return service;
        }

        /// <summary>A program beside the tests (mono EXE ARGS) in HOME, with this process's service port and the cloud's address.</summary>
        internal static Process Program(string exe, string home, string cloudUrl, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["HOME"] = home;
            if (cloudUrl != null)
                start.EnvironmentVariables["EVVIREL_CLOUD_URL"] = cloudUrl;
            return Process.Start(start);
        }

        internal static void StopService(Process service)
        {
            try { service.Kill(); } catch (InvalidOperationException) { }
            service.WaitForExit(10000);
        }

        /// <summary>Plays frames (each runs the answers that arrived) until done, for at most 20 s.</summary>
        internal static void FramesUntil(Func<bool> done, string what = "answer")
        {
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "no " + what + " in time");
                EngineLoop.Frame();
                System.Threading.Thread.Sleep(10);
            }
        }

        [Fact]
        public void TheDesktopPlayerJoinsTheServiceRunsAnswersEachFrameAndOpensALocalProject()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Process service = StartService(dir);
            try
            {
                Assert.True(config.StartupSettings.RunDorviLin);
                StartViewer();
                FramesUntil(() => ViewerMaster.instance.appShare != null, "service");

                // An answer queued from another thread runs in the next frame.
                bool ran = false;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => vim.MainThreadActions.Add(() => ran = true));
                FramesUntil(() => ran, "main-thread action");
                // The service's online state (nobody signed in there) is taken before the user below is set.
                bool mirrored = false;
                ViewerMaster.instance.webShareOnlineRequestState(() => mirrored = true);
                FramesUntil(() => mirrored, "online state");

                // A local project with an issue, opened as the gallery opens it: on its viewer revision, with
                // its issues, and its lock taken in the service (which the ShareGUI and the CAD hosts see).
                vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
                // A new name: the viewer's issue cache is kept by project name.
                string name = "Tower" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string path = Path.Combine(dir, name, name + ".vimproj");
                using (var project = ralveto.Project.OpenOrCreate(path))
                {
                    Assert.NotNull(project.initProjectV4(name));
                    project.UpdateViewerRevizionBranch(false);
                    project.Prj4_selectViewerRevision();
                    Assert.True(vim.Marker.api.OpenProject(project).IsOk);
                    var camera = new vim.Marker.CameraTransform(vim.Marker.CameraTransform.CameraType.Perspective, new vim.Vector3(1, 2, 3), new vim.Vector3(1, 0, 0), new vim.Vector3(0, 0, 1), 60, 1);
                    Assert.True(vim.Marker.api.Add(new vim.Marker("ann@example.test", new vim.Marker.Bind(new vim.Marker.Bind3d(1)), camera, null, null, null, null, null, null) { Title = "Leak" }, vim.SMarkerOperation.Src.Regular));
                    vim.Marker.api.FlushCache();
                    vim.Marker.api.CloseProject();
                }
                Assert.True(aux.Singleton<ProjectOpener>.Instance.Open(name, new ralveto.ProjectReference(path)));
                FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
                Assert.Equal(ralveto.db.ProjectBranchType.viewer, LoadedProject.Instance.currentProjectRev.branch_type);
                List<vim.Marker> issues;
                vim.Marker.api.GetAllLoaded(out issues);
                Assert.Equal("Leak", Assert.Single(issues).Title);
                FramesUntil(() => ViewerMaster.instance.appShare.IsLockHost("LockHostProject", name), "project lock");
            }
            finally
            {
                vim.UserInfo.CurrentUser = null;
                ViewerMaster.OnAppQuit();
                StopViewer();
                StopService(service);
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void SignInAsksATwoFactorUserForTheMailedCodeAndNamesAWrongPassword()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("bob@example.test", "pw-2", twoFactor: true);
            server.Start();
            amazon.lib.Web.EvvirelDomain = server.Url;
            config.StartupSettings.RunDorviLin = false;
            try
            {
                StartViewer();
                // What LoginScreen's sign-in button runs, and the results it tells apart.
                var control = aux.Singleton<RevisionControl>.Instance;
                threading.IAsyncProcess wrong = control.LoginAsync("bob@example.test", "wrong", null);
                FramesUntil(() => wrong.IsCompleted);
                Assert.Equal(amazon.lib.Result.WrongPassword, wrong.Result.res);

                threading.IAsyncProcess login = control.LoginAsync("bob@example.test", "pw-2", null);
                FramesUntil(() => login.IsCompleted);
                Assert.Equal(amazon.lib.Result.TwoFactorRequired, login.Result.res);
                var pair = (KeyValuePair<string, string>)login.ResultObject;
                var model = tfa.TwoFactorAuthentificationModel.Create(pair.Key, pair.Value, "bob@example.test", "pw-2".ToCharArray(), null, true);
                Assert.NotNull(model);
                amazon.lib.ResultInfo? signedIn = null;
                model.Submit(server.LastMailedCode("bob@example.test"), res => signedIn = res);
                FramesUntil(() => signedIn != null);
                Assert.True(signedIn.Value.IsOk, signedIn.ToString());
                Assert.Equal("bob@example.test", vim.UserInfo.CurrentUserEMail);
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                StopViewer();
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>A started viewer with a new local project in dir loaded.</summary>
        static void OpenLocalProject(string dir)
        {
            StartViewer();
            string name = "Harbor" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var project = ralveto.Project.OpenOrCreate(Path.Combine(dir, name, name + ".vimproj"));
            Assert.NotNull(project.initProjectV4(name));
            project.UpdateViewerRevizionBranch(false);
            project.Prj4_selectViewerRevision();
            LoadedProject.Instance = project;
        }

        [Fact]
        public void ACadsNewIssueArrivesInTheOpenProject()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                OpenLocalProject(dir);
                Assert.True(vim.Marker.api.IsOpen());

                // What AppCadMasterClient.PostMarker sends to the viewer's app.
                var issue = new vim.SMarker { GUID = Guid.NewGuid(), version = 1, title = "Crack in the slab" };
                ViewerMaster.instance.rpcMarker(null, vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi { code = vim.SMarkerApi.Code.MarkerNew, marker = issue }));
                List<vim.Marker> issues = null;
                FramesUntil(() => { vim.Marker.api.GetAllLoaded(out issues); return issues.Count == 1; }, "issue");
                Assert.Equal("Crack in the slab", issues[0].Title);
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                StopViewer();
                vim.UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ClosingTheProjectAfterItsBackgroundUpdateAnsweredDoesNotFreeze()
        {
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            config.StartupSettings.RunDorviLin = false;
            vim.UserInfo.CurrentUser = new vim.UserInfo(new amazon.lib.Ticket("ann@example.test&token&&&&2099-01-01T00:00:00Z"), "ann@example.test", null);
            try
            {
                OpenLocalProject(dir);
                var control = aux.Singleton<RevisionControl>.Instance;
                control.Request_BackgroudUpdateProject();
                Assert.True(control.Is_BackgroudUpdateProject());
                // The update answers on a worker thread (a local project has nothing to fetch) before the next frame.
                System.Threading.Thread.Sleep(500);
                // The cancel that closing the project runs on the main thread, with no frame played meanwhile.
                var cancel = System.Threading.Tasks.Task.Run(() => control.Cancel_BackgroudUpdateProject());
                bool returned = cancel.Wait(5000);
                FramesUntil(() => cancel.IsCompleted, "cancel");
                Assert.True(returned, "the cancel waited for a frame");
            }
            finally
            {
                config.StartupSettings.RunDorviLin = true;
                StopViewer();
                vim.UserInfo.CurrentUser = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ALayerRowHidesItsLevelInTheScene()
        {
            var root = new GameObject("vimRoot", typeof(Scene2)).GetComponent<Scene2>();
            Scene.vimRoot = root;
            var row = new GameObject("layer").AddComponent<layers.LayerElement>();
            try
            {
                var level = new layers.LayerState(3, "Level 3") { PassiveSilence = false, VisibleSilence = true, OpaqueSilence = true };
                row.Initialize(level);
                var node = scene.NodeId.CreateGroup(-1, 3);
                // The state the row's visibility and opacity toggles write.
                level.Visible = false;
                Assert.Equal(vim.VisGroup.Flags.None, root.GetFlags(node));
                level.Visible = true;
                level.Opaque = false;
                Assert.Equal(vim.VisGroup.Flags.AllTransparent, root.GetFlags(node));
            }
            finally
            {
                Scene.vimRoot = null;
                StopViewer();
            }
        }

        [Fact]
        public void TheObjectTreeHidesADoorAndMakesTheWallsTransparentAndASecondClickRestoresThem()
        {
            var root = new GameObject("vimRoot", typeof(Scene2)).GetComponent<Scene2>();
            Scene.vimRoot = root;
            var panel = new GameObject("objectTree");
            panel.SetActive(false);
            var tree = panel.AddComponent<SceneObjectTreeController>();
            // The rows' eye and transparency buttons (SceneNodeView's events, on the row's node id).
            Action<string, scene.NodeId> click = (handler, id) => typeof(SceneObjectTreeController)
                .GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(scene.NodeId) }, null).Invoke(tree, new object[] { id });
            try
            {
                // A door (category 7) and a wall (category 3) on level 1; what the scene answers the builder for each object.
                scene.NodeId door = scene.NodeId.CreateObject(0, 1, 7, -1, 4), wall = scene.NodeId.CreateObject(0, 1, 3, -1, 5), walls = scene.NodeId.CreateGroup(-1, -1, 3);
                click("ChangeVisibilityHandler", door);
                click("ChangeTransparencyHandler", walls);
                Assert.Equal(vim.VisGroup.Flags.Hidden, root.GetFlags(door));
                Assert.Equal(vim.VisGroup.Flags.IsTransparent, root.GetFlags(wall));
                click("ChangeVisibilityHandler", door);
                click("ChangeTransparencyHandler", walls);
                Assert.Equal(vim.VisGroup.Flags.Visible, root.GetFlags(door));
                Assert.Equal(vim.VisGroup.Flags.Visible, root.GetFlags(wall));
            }
            finally
            {
                Scene.vimRoot = null;
                StopViewer();
            }
        }

        [Fact]
        public void TheForgeLinkOfADownloadedProjectKeepsTheIdsTheAttachSent()
        {
            var header = LitJson.JsonMapper.ToObject("{\"forge\":{\"relatedId\":\"p-7\",\"externalCompanyId\":\"hub-2\",\"externalProjectName\":\"Tower\"}}");
            var forge = amazon.lib.AccountManager.ProjectExternalLinksFromJson(header).forge;
            Assert.Equal("p-7", forge.relatedIdString);
            Assert.Equal("hub-2", forge.externalCompanyIdString);
            Assert.Equal("Tower", forge.externalProjectName);
        }

        [Fact]
        public void TheViewerTakesCoresAwsSdk()
        {
            // A commit's storage client: its type loads only against the SDK build Core is compiled with.
            Type client = typeof(amazon.lib.RevisionControl).Assembly.GetType("amazon.lib.WebStorage.S3Sharp+LocalClient");
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(client.TypeHandle);
            Assert.NotNull(Activator.CreateInstance(client, Path.GetTempPath()));
        }

        [Fact]
        public void ACloudProjectNeverDownloadedOpensFromTheCloud()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
            var server = new CloudServer.Server(dir);
            server.AddUser("ann@example.test", "pw-1");
            string id = server.AddProject("Tower", "ann@example.test");
            server.Start();
            amazon.lib.Web.EvvirelDomain = server.Url;
            Process service = StartService(dir, server.Url);
            try
            {
                StartViewer();
                FramesUntil(() => ViewerMaster.instance.appShare != null, "service");
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync("ann@example.test", "pw-1", null);
                FramesUntil(() => login.IsCompleted);
                Assert.True(login.Result.IsOk, login.Result.ToString());
                // The project's bucket and where its local copy goes on this computer (none there yet).
                var reference = new ralveto.ProjectReference(id, Path.Combine(dir, "copy", id + ".vimproj"), null);
                Assert.False(File.Exists(reference.FilePath));
                Assert.True(aux.Singleton<ProjectOpener>.Instance.Open("Tower", reference));
                FramesUntil(() => !ui.screens.ProgressScreen.Instance.IsRunning && LoadedProject.Instance != null, "project");
                Assert.Equal("Tower", LoadedProject.Instance.Title);
                Assert.Equal(id, LoadedProject.Instance.GetProjectReference().BucketName);
            }
            finally
            {
                ViewerMaster.OnAppQuit();
                StopViewer();
                StopService(service);
                vim.UserInfo.CurrentUser = null;
                server.Dispose();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
