/*
 * Drives a zip project's saved views through the MiscFilesAPI singleton. The tests add, change and
 * delete views with no cloud connection, flush them into the project, then reopen the same project
 * to read them back. The API answers through callbacks that WorkersQueue runs, so pump drives each
 * call until its answer arrives. The constructor points the cache at the test folder before any
 * project opens. Dispose closes the API's project before the environment removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using ralveto;
using vim;
using Xunit;

namespace Core.Tests.Markers
{
    /// <summary>C3e: the saved views of a project through MiscFilesAPI, and the operation records it keeps.</summary>
    public class MiscFilesTests : IDisposable
    {
        readonly MarkerApiTests env = new MarkerApiTests();

        public MiscFilesTests()
        {
            MiscFilesAPI.Cache.FolderStorage.SetWorkingFolder(env.Dir);
        }

        public void Dispose()
        {
            MiscFilesAPI.Instance.CloseProject();
            env.Dispose();
        }

        ralveto.Project project;

        void open()
        {
            // Listing the files of a project works on single-file (zip) projects.
            if (project == null)
                project = env.Open(zip: true);
            MiscFilesAPI.Instance.OpenProject(project);
        }

        void close()
        {
            // FlushCache must succeed so that the operation records are written into the project
            // before it is closed.
            Assert.True(MiscFilesAPI.Instance.FlushCache(project, true));
            MiscFilesAPI.Instance.CloseProject();
        }

        /// <summary>
        /// Starts one API call, then runs the worker queue and sleeps 10 ms, up to 200 times (about
        /// two seconds), until the callback sets the result. The test fails if no answer comes.
        /// </summary>
        static Result pump(Action<Action<Result, Project.MiscFileItem>> call)
        {
            Result? res = null;
            call((r, item) => res = r);
            for (int i = 0; i < 200 && res == null; i++)
            {
                WorkersQueue.update();
                System.Threading.Thread.Sleep(10);
            }
            Assert.NotNull(res);
            return res.Value;
        }

        static SViewPoint view(string name)
        {
            return new SViewPoint
            {
                name = name,
                camera = new CameraTransform { position = new Vector3(1, 2, 3), forward = new Vector3(0, 0, 1), up = new Vector3(0, 1, 0), fov = 50 },
                viewType = SViewPoint.ViewType.view3d,
            };
        }

        [Fact]
        public void Views_AddChangeDelete_AndTheirRecordsAfterAReopen()
        {
            open();
            var a = view("Entrance");
            var b = view("Roof");
            // Without a cloud the operations apply to the local cache and wait in its log.
            Assert.Equal(Result.NoConnections, pump(answer => MiscFilesAPI.Instance.AddView(a, answer)));
            Assert.Equal(Result.NoConnections, pump(answer => MiscFilesAPI.Instance.AddView(b, answer)));
            Assert.Equal(Result.UnexpectedError, pump(answer => MiscFilesAPI.Instance.AddView(a, answer)));   // the same guid twice

            a.name = "Main entrance";
            a.camera.fov = 70;
            Assert.Equal(Result.NoConnections, pump(answer => MiscFilesAPI.Instance.ChangeView(a, answer)));
            Assert.Equal(Result.NoConnections, pump(answer => MiscFilesAPI.Instance.DeleteView(b, answer)));

            // After the change and the delete only the first view is left; it has the new name and
            // fov and still has its old position.
            var item = Assert.Single(MiscFilesAPI.Instance.GetAllLoaded(Project.FileType.Views));
            SViewPoint now = MiscFilesAPI.Instance.GetView(item);
            Assert.Equal("Main entrance", now.name);
            Assert.Equal(70f, now.camera.fov);
            Assert.Equal(2f, now.camera.position.y);
            close();

            // The records come back from the project when the API opens it again.
            open();
            // b was deleted before the flush, so it does not come back.
            Assert.NotNull(MiscFilesAPI.Instance.GetLoaded(a.guid));
            Assert.Null(MiscFilesAPI.Instance.GetLoaded(b.guid));
            item = Assert.Single(MiscFilesAPI.Instance.GetAllLoaded(Project.FileType.Views));
            now = MiscFilesAPI.Instance.GetView(item);
            Assert.Equal("Main entrance", now.name);
            Assert.Equal(70f, now.camera.fov);
        }
    }
}
