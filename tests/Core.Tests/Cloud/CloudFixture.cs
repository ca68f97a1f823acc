using System;
using System.IO;

namespace Core.Tests.Cloud
{
    /// <summary>
    /// A local cloud server (stubs/CloudServer) in a fresh folder, with one user and one project,
    /// and the client pointed at it.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public const string Email = "ann@example.test";
        public const string Password = "secret-1";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cloud-" + Guid.NewGuid().ToString("N"));
        public readonly CloudServer.Server Server;
        public readonly string ProjectId;

        public CloudFixture()
        {
            Server = new CloudServer.Server(Path.Combine(Dir, "server"));
            Server.AddUser(Email, Password);
            ProjectId = Server.AddProject("Tower", Email);
            Server.Start();
            amazon.lib.Web.EvvirelDomain = Server.Url;
        }

        public void Dispose()
        {
            vim.UserInfo.CurrentUser = null;
            Server.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
