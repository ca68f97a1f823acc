using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using application.logic;
using DorviLin;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The viewer's jobs below its screens, from the start-up state examples/ViewerHost builds, with the
    /// local service (021) and the cloud replacement (stubs/CloudServer) in this process.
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
            foreach (GameObject go in new[] { logic, app, touch })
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
            // Twice: singletons that the first pass's OnDestroy handlers ask for are made anew meanwhile.
            EngineLoop.Reset();
            EngineLoop.Reset();
            typeof(vim.HostApp).GetField("isEnterprise", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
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
        public void TheDesktopPlayerJoinsTheServiceRunsAnswersEachFrameAndHoldsItsProjectLock()
        {
            var random = new System.Random();
            for (int attempt = 0; ; attempt++)
            {
                Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", random.Next(32700, 33400).ToString());
                if (ServiceServer.Singleton.Begin())
                    break;
                Assert.True(attempt < 20, "no free port for the service");
            }
            string dir = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
            try
            {
                Assert.True(config.StartupSettings.RunDorviLin);
                StartViewer();
                FramesUntil(() => ViewerMaster.instance.appShare != null, "service");

                // An answer queued from another thread runs in the next frame.
                bool ran = false;
                System.Threading.ThreadPool.QueueUserWorkItem(_ => vim.MainThreadActions.Add(() => ran = true));
                FramesUntil(() => ran, "main-thread action");

                // Opening a project takes its lock in the service, which the ShareGUI and CAD hosts see.
                using (var project = ralveto.Project.OpenOrCreate(Path.Combine(dir, "Tower", "Tower.vimproj")))
                {
                    Assert.NotNull(project.initProjectV4("Tower"));
                    Assert.True(ViewerMaster.instance.LoadedProjectLock(project, false));
                    FramesUntil(() => ViewerMaster.instance.appShare.IsLockHost("LockHostProject", "tower"), "project lock");
                    ViewerMaster.instance.LoadedProjectUnLock();
                }
            }
            finally
            {
                ViewerMaster.OnAppQuit();
                StopViewer();
                ServiceServer.Singleton.End();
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
    }
}
