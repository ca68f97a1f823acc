/*
 * Test fixture that opens a project for the issue library in a fresh temp folder. It sets web
 * clients for issues and misc files and redirects the global working folder and issue cache there.
 * Construction opens the default project. Close flushes and closes the issue library before
 * disposing the project, after which Open can reopen it or another file in the same folder.
 * Dispose closes any project still open, restores the working folder captured at construction,
 * disposes the cloud replacement and removes the folder.
 */
using System;
using System.IO;
using vim;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>A local project opened for the issue library by a signed-in user, as the viewer's opener leaves it (issues local, no cloud library).</summary>
    public sealed class LocalProject : IDisposable
    {
        readonly CloudCalls cloud = new CloudCalls();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "viewer-local-" + Guid.NewGuid().ToString("N"));
        public ralveto.Project Project;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the working folder
        /// before it is changed, for Dispose to restore.
        /// </summary>
        readonly string workingFolder = ralveto.Utils.GlobalConfig.WorkingFolder;

        public LocalProject()
        {
            Directory.CreateDirectory(Dir);
            Marker.api.SetWebAPI(new MarkerAPI.Web());
            MiscFilesAPI.Instance.SetWebAPI(new MiscFilesAPI.Web());
            ralveto.Utils.GlobalConfig.WorkingFolder = Dir;
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(Dir);
            Open();
        }

        /// <summary>
        /// Opening again after Close reads back what the flush wrote; a failed open puts its result
        /// text into the assertion message.
        /// </summary>
        public void Open(string name = "issues.vim")
        {
            Project = ralveto.Project.OpenOrCreate(Path.Combine(Dir, name));
            var ri = Marker.api.OpenProject(Project);
            Assert.True(ri.IsOk, ri.ToString());
        }

        public void Close()
        {
            // The flush comes before the close so pending issue changes are written first.
            Marker.api.FlushCache();
            Marker.api.CloseProject();
            Project.Dispose();
            Project = null;
        }

        /// <summary>
        /// Builds an issue with a fixed perspective camera, sets its title, status and a single
        /// tag, and adds it to the library as a regular change; the assert fails the test if Add
        /// refuses it.
        /// </summary>
        public static Marker Issue(string title, string tag, Marker.StatusEnum status = Marker.StatusEnum.Open)
        {
            var m = new Marker("a@x.com", null,
                new Marker.CameraTransform(Marker.CameraTransform.CameraType.Perspective, new Vector3(1, 2, 3), new Vector3(0, 0, 1), new Vector3(0, 1, 0), 60, 1),
                null, null, null, null, null, null);
            m.Title = title;
            m.Status = status;
            m.Tags = new System.Collections.Generic.List<string> { tag };
            Assert.True(Marker.api.Add(m, SMarkerOperation.Src.Regular));
            return m;
        }

        public void Dispose()
        {
            // Close leaves Project null, so a test that already closed the project is not closed
            // twice.
            if (Project != null) Close();
            ralveto.Utils.GlobalConfig.WorkingFolder = workingFolder;
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(workingFolder);
            cloud.Dispose();
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
