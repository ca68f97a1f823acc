using System;
using System.Diagnostics;
using System.IO;
using DorviLin;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The viewer's sign-in and sign-out go through the local service, so another app of the service (the console) sees them.</summary>
    public class ViewerSignInTests
    {
        const string Email = "ann@example.test";

        /// <summary>The console's projects command (BelteRel.exe, copied beside the tests), run to its end; made once
        /// more when Mono 6.8 hangs in its shutdown after Main has returned (now and then, under load).</summary>
        static (int code, string output) projects(string home, string cloudUrl)
        {
            for (int attempt = 1; ; attempt++)
                using (Process console = ViewerJobsTests.Program("BelteRel.exe", home, cloudUrl, "projects"))
                {
                    var output = console.StandardOutput.ReadToEndAsync();
                    var error = console.StandardError.ReadToEndAsync();
                    if (console.WaitForExit(90000))
                        return (console.ExitCode, output.Result + error.Result);
                    console.Kill();
                    Assert.True(attempt < 2, "the console did not end");
                }
        }

        [Fact]
        public void TheViewersSignInAndSignOutReachTheConsoleAndAViewerStartsSignedInAsTheServiceIs()
        {
            string home = Path.Combine(Path.GetTempPath(), "viewer-signin-" + Guid.NewGuid().ToString("N"));
            var cloud = new CloudServer.Server(Path.Combine(home, "cloud"));
            cloud.AddUser(Email, "pw-1");
            cloud.AddProject("Tower", Email);
            cloud.Start();
            amazon.lib.Web.EvvirelDomain = cloud.Url;
            Process service = ViewerJobsTests.StartService(home, cloud.Url);
            try
            {
                // LoginScreen's sign-in.
                ViewerJobsTests.StartViewer();
                ViewerJobsTests.FramesUntil(() => ViewerMaster.instance.appShare != null, "service");
                threading.IAsyncProcess login = aux.Singleton<RevisionControl>.Instance.LoginAsync(Email, "pw-1", null);
                ViewerJobsTests.FramesUntil(() => login.IsCompleted);
                Assert.True(login.Result.IsOk, login.Result.ToString());
                var listed = projects(home, cloud.Url);
                Assert.True(listed.code == 0 && listed.output.Contains("'Tower'"), listed.output);

                // The player quits; the next one starts signed in, as the service is: its login field takes the
                // ticket, and the transfer picker lists the projects.
                ViewerMaster.OnAppQuit();
                ViewerJobsTests.StopViewer();
                vim.UserInfo.CurrentUser = null;
                ViewerJobsTests.StartViewer();
                ViewerJobsTests.FramesUntil(() => aux.Singleton<RevisionControl>.Instance.Ticket != null, "service's sign-in");
                Assert.Equal(Email, vim.UserInfo.CurrentUserEMail);
                var picker = CloudCalls.Call<System.Collections.Generic.List<settings.transfer.ProjectWrapper>>(done => new settings.transfer.CloudProjectsLoader(done));
                Assert.Equal("Tower", Assert.Single(picker).Title);

                // The sign-out, made by the service, reaches the viewer's listeners.
                bool? signedOut = null;
                Action<bool> onLogout = error => signedOut = error;
                RevisionControl.OnCurrentUserLogout += onLogout;
                threading.IAsyncProcess logout = aux.Singleton<RevisionControl>.Instance.LogoutAsync();
                ViewerJobsTests.FramesUntil(() => logout.IsCompleted && signedOut == false, "sign-out event");
                RevisionControl.OnCurrentUserLogout -= onLogout;
                Assert.True(logout.Result.IsOk, logout.Result.ToString());
                var refused = projects(home, cloud.Url);
                Assert.True(refused.code == 6 && refused.output.Contains("No login"), refused.output);
            }
            finally
            {
                ViewerMaster.OnAppQuit();
                ViewerJobsTests.StopViewer();
                ViewerJobsTests.StopService(service);
                vim.UserInfo.CurrentUser = null;
                cloud.Dispose();
                try { Directory.Delete(home, true); } catch (IOException) { }
            }
        }
    }
}
