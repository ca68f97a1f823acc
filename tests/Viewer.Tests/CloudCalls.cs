using System;
using System.IO;
using amazon.lib;
using vim;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>The viewer started as examples/ViewerHost starts it, and the cloud replacement (stubs/CloudServer) in a fresh folder with one signed-in user.</summary>
    public sealed class CloudCalls : IDisposable
    {
        public const string Email = "ann@example.test";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "viewer-cloud-" + Guid.NewGuid().ToString("N"));
        public readonly CloudServer.Server Server;

        public CloudCalls()
        {
            // These jobs need no local service: the player does not look for one (nor start one).
            config.StartupSettings.RunDorviLin = false;
            ViewerJobsTests.StartViewer();
            Server = new CloudServer.Server(Path.Combine(Dir, "server"));
            Server.AddUser(Email, "pw");
            Server.Start();
            Web.EvvirelDomain = Server.Url;
            ResultInfo res;
            var data = Web.Request(Web.Methods.userLogin, out res, "email", Email, "password", "pw");
            Assert.True(res.IsOk, res.ToString());
            UserInfo.CurrentUser = new UserInfo(new Ticket(Email + "&" + (string)data["token"] + "&&&&" + data["expiration"]), Email, null);
        }

        /// <summary>Starts a call and plays the viewer's frames (each runs the answers that arrived) until it answers.</summary>
        public static T Call<T>(Action<Action<T>> start)
        {
            bool done = false;
            T result = default(T);
            start(r => { result = r; done = true; });
            ViewerJobsTests.FramesUntil(() => done);
            return result;
        }

        public void Dispose()
        {
            UserInfo.CurrentUser = null;
            ViewerJobsTests.StopViewer();
            config.StartupSettings.RunDorviLin = true;
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
