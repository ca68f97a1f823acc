/*
 * Checks that zip and folder storage of a project answer entry lookups, reads and checksums alike.
 * It also checks that saved project parameters survive reopening while unsaved edits are rolled
 * back, and that a change run through the commit transaction is kept only when it returns Ok. Each
 * test works in its own new temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using amazon.lib;
using ralveto;
using ralveto.db;
using Xunit;

namespace Core.Tests.Projects
{
    // C1: zip and folder storage of a project, and the transactions every change goes through.
    public class StorageTests
    {
        static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        [Fact]
        public void ZipAndFolderStorage_AgreeOnTheirEntries()
        {
            var dir = TestDir.Create();
            string zipPath = Path.Combine(dir, "zipped.vimproj");
            using (var zip = Project.CreateZIP(zipPath))
            {
                // The same name is added again after a commit, so the checks after reopening show
                // that the later content replaces the entry rather than adding a second one.
                zip.Add(new MemoryStream(Encoding.UTF8.GetBytes("first")), "docs/a.txt");
                zip.CommitUpdates();
                zip.Add(new MemoryStream(Encoding.UTF8.GetBytes("plan A")), "docs/a.txt");
                zip.Add(new MemoryStream(Encoding.UTF8.GetBytes("plan B")), "docs/b.txt");
                zip.FlushAndSave();
            }
            using (var folder = ProjectTests.NewProject(dir))
            using (var zip = Project.OpenZIP(zipPath))
            {
                // The folder project gets its entry only by writing the file straight into its
                // folder, with no storage call, and is still expected to see it.
                Directory.CreateDirectory(Path.Combine(folder.Prj4_FolderPath(), "docs"));
                File.WriteAllText(Path.Combine(folder.Prj4_FolderPath(), "docs/a.txt"), "plan A");

                Assert.Equal(new[] { "docs/a.txt", "docs/b.txt" }, zip.Select(e => e.Name).OrderBy(n => n));
                foreach (var prj in new[] { zip, folder })
                {
                    Assert.True(prj.IsEntryExist("docs/a.txt"));
                    Assert.False(prj.IsEntryExist("docs/c.txt"));
                    using (var s = prj.storage.OpenEntry("docs/a.txt")) Assert.Equal("plan A", Read(s));
                }
                // The checksums match because the content is the same six bytes of "plan A" in
                // both storages.
                Assert.Equal(zip.GetEntry("docs/a.txt").Crc, folder.GetEntry("docs/a.txt").Crc);

                // A stored zip entry can be read in place from the archive file.
                string file;
                long offset;
                // Gets the archive file and the byte offset of the entry's data within it; reading
                // six bytes there gives the text only when the entry is stored uncompressed.
                Assert.True(zip.storage.GetEntryFileInfo("docs/b.txt", out file, out offset));
                var bytes = File.ReadAllBytes(file);
                Assert.Equal("plan B", Encoding.UTF8.GetString(bytes, (int)offset, 6));
            }
        }

        [Fact]
        public void ZipProject_WritesItsParams_AndAbortDropsUnsavedOnes()
        {
            var dir = TestDir.Create();
            string path = Path.Combine(dir, "tower.vimproj");
            using (var prj = Project.CreateZIP(path))
            {
                prj.Params.title = "Tower";
                // Writes and saves the parameters; AbortChanges then goes back to this saved
                // state, so the in-memory title returns from "Renamed" to "Tower".
                prj.WriteProjectParams("ann@local", new DateTime(2024, 5, 1), true);
                prj.Params.title = "Renamed";
                prj.AbortChanges();
                Assert.Equal("Tower", prj.Params.title);
            }
            using (var prj = Project.OpenZIP(path))
            {
                Assert.Equal("ann@local", prj.Params.author);
                Assert.Equal("Tower", prj.Params.title);
                Assert.Equal("2024-05-01T00:00:00", prj.Params.syncDate);
            }
            // A zip file's path does not open as folder storage.
            Assert.False(Project.OpenRawFolderStorage(path).IsOpened);
            string empty = Path.Combine(dir, "empty.vimproj");
            Project.CreateZIP(empty).Dispose();
            using (var prj = Project.OpenZIP(empty)) Assert.True(prj.IsOpened);
        }

        /// <summary>Reaches the commit transaction every change of a project goes through.</summary>
        class Probe : Project
        {
            public Probe(string path) : base(path) { openOrCreateFolderStorage(null); }
            /// <summary>
            /// Exposes the protected transaction so the test can pass it any change.
            /// </summary>
            public ResultInfo Commit(Func<SQLite.SQLiteConnection, ResultInfo> change) { return try_transaction_commit(change); }
        }

        [Fact]
        public void FailedCommit_LeavesNothingBehind()
        {
            var dir = TestDir.Create();
            using (var prj = new Probe(Path.Combine(dir, "p.vimproj")))
            {
                // Each change inserts a revision row, then fails, throws or succeeds by the uuid
                // it is given, so a row left in the table shows which outcome was committed.
                Func<string, Func<SQLite.SQLiteConnection, ResultInfo>> insertThen = (uuid) => dbc =>
                {
                    dbc.Insert(new ProjectRev { uuid = uuid, branch_type = ProjectBranchType.viewer, project_version = "v4.00" });
                    if (uuid == "throws") throw new IOException("disk");
                    return uuid == "fails" ? new ResultInfo(Result.NoChanges) : ResultInfo.Ok;
                };

                Assert.Equal(Result.NoChanges, prj.Commit(insertThen("fails")).res);
                // The IOException thrown inside the change does not reach the caller; it comes
                // back as an IOError result.
                Assert.Equal(Result.IOError, prj.Commit(insertThen("throws")).res);
                Assert.True(prj.Commit(insertThen("kept")).IsOk);

                // Only the change that returned Ok left its row; the rows of the failing and the
                // throwing changes were rolled back.
                Assert.Equal(new[] { "kept" }, prj.sqliteConnection.Table<ProjectRev>().ToList().Select(r => r.uuid));
            }
        }
    }
}
