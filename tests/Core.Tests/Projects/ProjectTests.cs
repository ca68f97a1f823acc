/*
 * Checks folder-backed projects through xUnit facts, each in a fresh temp folder made by TestDir.
 * NewProject creates and initialises the project; tests then add CADs, branches or raw SQLite rows
 * and check what reopening, moving an import, deleting branches, rolling back, copying, upgrading
 * the stored version or renaming GUIDs leaves behind. AddMainRevisions writes two main revisions
 * straight into the project's database, so the rollback and copy tests have revisions to pick
 * from. CadPaths and FileOf read from the selected revision, so tests select the viewer revision
 * again before reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto;
using ralveto.db;
using Xunit;

namespace Core.Tests.Projects
{
    // C1: local projects in folder storage, their revisions and branches.
    public class ProjectTests
    {
        /// <summary>A new folder project with its viewer revision selected.</summary>
        internal static Project NewProject(string dir, string name = "house")
        {
            // The project file is dir/name.vimproj; initProjectV4 must return non-null, and the
            // viewer revision is selected so the caller's first Prj4_AddCad goes into it.
            var prj = Project.OpenOrCreate(Path.Combine(dir, name + ".vimproj"));
            Assert.NotNull(prj.initProjectV4("House"));
            prj.Prj4_selectViewerRevision();
            return prj;
        }

        /// <summary>
        /// Joins each CAD's path segments with "/" and sorts them, so ["Models","house.rvt"]
        /// compares as "Models/house.rvt" whatever order the project returns.
        /// </summary>
        static List<string> CadPaths(Project prj) => prj.Prj4_GetCads().Select(c => string.Join("/", c.path)).OrderBy(s => s).ToList();

        [Fact]
        public void FolderProject_KeepsItsCadsAndTitleWhenReopened()
        {
            var dir = TestDir.Create();
            using (var prj = NewProject(dir))
            {
                Assert.NotNull(prj.Prj4_AddCad(new List<string> { "Models", "house.rvt" }, "House model"));
                // Saved before the using block disposes the project, so the reopen below reads
                // what was stored.
                prj.FlushAndSave();
            }

            using (var prj = Project.Open(Path.Combine(dir, "house.vimproj")))
            {
                prj.Prj4_selectViewerRevision();
                Assert.Equal("House", prj.Params.title);
                Assert.Equal(new[] { "Models/house.rvt" }, CadPaths(prj));
            }
            // TryOpen gives null for a project file that was never created.
            Assert.Null(Project.TryOpen(Path.Combine(dir, "none.vimproj")));
        }

        [Fact]
        public void ImportBranch_MovesIntoTheViewerBranch()
        {
            var dir = TestDir.Create();
            using (var prj = NewProject(dir))
            {
                prj.Prj4_AddCad(new List<string> { "Models", "house.rvt" });
                // Creating the import branch makes it current, so the next line reads the import
                // revision and its own branch folder.
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                var import = prj.currentProjectRev;
                Assert.True(Directory.Exists(Path.Combine(prj.Prj4_FolderPath(), import.branch_folder)));
                // Added while the import is selected, so site.rvt is in the import branch only
                // until the move.
                prj.Prj4_AddCad(new List<string> { "Models", "site.rvt" });

                // The move merges the import's CADs into the viewer, removes the import's row and
                // deletes its branch folder, as the asserts below check.
                Assert.True(prj.MoveImportToViewer(new vim.MoveImportToViewerArgs { import_revision_id = import.id }).IsOk);

                prj.Prj4_selectViewerRevision();
                Assert.Equal(new[] { "Models/house.rvt", "Models/site.rvt" }, CadPaths(prj));
                Assert.Null(prj.Prj4_findRevisionById(import.id));
                Assert.False(Directory.Exists(Path.Combine(prj.Prj4_FolderPath(), import.branch_folder)));
                // a revision that is not an import is refused
                Assert.False(prj.MoveImportToViewer(new vim.MoveImportToViewerArgs { import_revision_id = prj.currentProjectRev.id }).IsOk);
            }
        }

        [Fact]
        public void DeleteBranches_DropsTheirRowsAndFoldersOnly()
        {
            var dir = TestDir.Create();
            using (var prj = NewProject(dir))
            {
                prj.Prj4_AddCad(new List<string> { "Models", "house.rvt" });
                Assert.True(prj.CreateRevisionBranch(ProjectBranchType.import, true, false));
                // Folder path taken while the import is still current, so it can be checked after
                // the branch is gone.
                string folder = Path.Combine(prj.Prj4_FolderPath(), prj.currentProjectRev.branch_folder);
                prj.Prj4_AddCad(new List<string> { "Models", "draft.rvt" });

                // Deletes every branch of the import type; the viewer branch keeps its CAD.
                Assert.True(prj.DeleteBranches(ProjectBranchType.import));

                Assert.False(Directory.Exists(folder));
                // With no import revision left, Prj4_QueryLastRevision gives 0.
                Assert.Equal(0, prj.Prj4_QueryLastRevision(ProjectBranchType.import));
                prj.Prj4_selectViewerRevision();
                Assert.Equal(new[] { "Models/house.rvt" }, CadPaths(prj));
            }
        }

        /// <summary>
        /// Serializes a location list with one item naming the file; GetLocation(0).file_name reads
        /// that name back.
        /// </summary>
        static byte[] Location(string file) =>
            vim.ItemsLocation.SerializeToBytes(new vim.ItemsLocation { items = new List<vim.ItemLocation> { new vim.ItemLocation { file_name = file } } });

        /// <summary>Two main revisions as a cloud update leaves them: 2 replaced the definition, the items and the thumbnail.</summary>
        static void AddMainRevisions(Project prj)
        {
            // Each revision gets three content rows named from its number and kind: revision 1 has
            // "1.def", "1.items", "1.png" and revision 2 has "2.def", "2.items", "2.png".
            var db = prj.sqliteConnection;
            var first = new ProjectRev { uuid = "r1", branch_type = ProjectBranchType.main, number = 1, project_version = "v4.00" };
            var second = new ProjectRev { uuid = "r2", branch_type = ProjectBranchType.main, number = 2, project_version = "v4.00" };
            db.Insert(first);
            db.Insert(second);
            foreach (var rev in new[] { first, second })
                foreach (var kind in new Dictionary<ContentType, string> { [ContentType.v_scene_definition] = "def", [ContentType.v_scene_items] = "items", [ContentType.thumb] = "png" })
                    db.Insert(new Content { uuid = Guid.NewGuid().ToString("N"), content_type = kind.Key,
                        location = Location(rev.number + "." + kind.Value), project_revision_id = rev.id });
            // The last_revision_id property is pointed at the second revision, so revision 2 is
            // the latest main revision.
            db.Update(new ProjectProp { id = ProjectPropType.last_revision_id, asInt = second.id });
            // Only revision 1's items get a file on disk; the copy test reads it back from the
            // copy's folder.
            File.WriteAllText(Path.Combine(prj.Prj4_FolderPath(), "1.items"), "items");
        }

        /// <summary>
        /// File name of the first location of the selected revision's content of that type.
        /// </summary>
        static string FileOf(Project prj, ContentType type) => prj.GetContent(type).GetLocation(0).file_name;

        [Fact]
        public void Rollback_BringsTheOlderMainRevisionIntoTheViewerBranch()
        {
            var dir = TestDir.Create();
            using (var prj = NewProject(dir))
            {
                AddMainRevisions(prj);
                // Brings the latest main revision (2) into the viewer branch, so the viewer shows
                // "2.items" before the rollback.
                Assert.True(prj.UpdateViewerRevizionBranch(false));
                prj.Prj4_selectViewerRevision();
                Assert.Equal("2.items", FileOf(prj, ContentType.v_scene_items));

                // Rolls back to main revision number 1: items and definition come from revision 1,
                // while the thumbnail stays "2.png".
                Assert.True(prj.Rollback(1).IsOk);

                Assert.Equal("1.items", FileOf(prj, ContentType.v_scene_items));
                Assert.Equal("1.def", FileOf(prj, ContentType.v_scene_definition));
                Assert.Equal("2.png", FileOf(prj, ContentType.thumb));
                // No main revision has number 7, so the rollback is refused.
                Assert.False(prj.Rollback(7).IsOk);
            }
        }

        [Fact]
        public void ViewerRevisionContent_IsFoundWhileAMainRevisionIsSelected()
        {
            var dir = TestDir.Create();
            using (var prj = NewProject(dir))
            {
                AddMainRevisions(prj);
                Assert.True(prj.UpdateViewerRevizionBranch(false));
                prj.Prj4_selectViewerRevision();
                var viewer = prj.currentProjectRev;
                // With a main revision selected, passing the viewer revision explicitly still
                // finds the viewer's content.
                prj.Prj4_SelectRevisonById(prj.Prj4_QueryLastRevision(ProjectBranchType.main));

                Assert.Equal("2.items", prj.GetContent(ContentType.v_scene_items, viewer).GetLocation(0).file_name);
            }
        }

        [Fact]
        public void CopyFrom3D_MakesALocalProjectOfAMainRevision()
        {
            var dir = TestDir.Create();
            string source;
            using (var prj = NewProject(dir, "source"))
            {
                AddMainRevisions(prj);
                // The source path is kept and the project is disposed before it is copied.
                source = prj.ProjectPath;
            }

            // Copies main revision 1 of the source into dir/copies under the name "dup" and title
            // "Dup"; .Result blocks until the copy finishes.
            using (var copy = Project.CopyAsync_from3D(new ProjectReference(source), Path.Combine(dir, "copies"), "dup", "Dup", 1, false, null).Result)
            {
                Assert.Equal("Dup", copy.Params.title);
                Assert.Equal("1.items", FileOf(copy, ContentType.v_scene_items));
                Assert.Equal("1.def", FileOf(copy, ContentType.v_scene_definition));
                // The items file of revision 1 is copied into the new project's folder with its
                // text.
                Assert.Equal("items", File.ReadAllText(Path.Combine(copy.Prj4_FolderPath(), "1.items")));
            }
            // Revision number 7 does not exist, so no project is made and the task yields null.
            Assert.Null(Project.CopyAsync_from3D(new ProjectReference(source), dir, "dup2", "Dup", 7, false, null).Result);
        }

        /// <summary>The viewer revision as a project older than v4.00 has it.</summary>
        static ProjectRev OldViewerRevision(Project prj)
        {
            var rev = prj.currentProjectRev;
            // Rewrites the viewer revision's stored version to "v3.70" so the conversions below
            // have an older project to upgrade.
            rev.project_version = "v3.70";
            prj.sqliteConnection.Update(rev);
            return rev;
        }

        /// <summary>
        /// Reads the version from the table rather than from the in-memory revision, so the test
        /// sees what was written to the database.
        /// </summary>
        static string StoredVersion(Project prj, ProjectRev rev) =>
            prj.sqliteConnection.Table<ProjectRev>().Where(row => row.id == rev.id).First().project_version;

        [Fact]
        public void LocalToLocal_StoresTheV4VersionOfAnOlderProject()
        {
            using (var prj = NewProject(TestDir.Create()))
            {
                var rev = OldViewerRevision(prj);
                Assert.True(prj.LocalToLocal().IsOk);
                Assert.Equal("v4.00", StoredVersion(prj, rev));
            }
        }

        [Fact]
        public void CloudToLocal_StoresTheV4VersionOfAnOlderProject()
        {
            using (var prj = NewProject(TestDir.Create()))
            {
                var rev = OldViewerRevision(prj);
                Assert.True(prj.CloudToLocal(-1).IsOk);
                Assert.Equal("v4.00", StoredVersion(prj, rev));
            }
        }

        [Fact]
        public void RenameGuids_MovesEveryContentOfAKeyToTheNewGuidFolder()
        {
            using (var prj = NewProject(TestDir.Create()))
            {
                // Both rows below share one server_id key and the same revision.
                string key = "store/" + Guid.Empty + "/plan.pdf";
                foreach (var uuid in new[] { "a", "b" })
                    prj.sqliteConnection.Insert(new DocumentContent { uuid = uuid, type = DocumentContentType.path, location = Location("plan.pdf"),
                        server_id = key, project_revision_id = prj.currentProjectRev.id });

                prj.RenameGuids();

                // Only rows with a server_id are compared; after renaming there are two, neither
                // keeps the old key and both carry one new key.
                var ids = prj.sqliteConnection.Table<DocumentContent>().Where(row => row.server_id != null).Select(row => row.server_id).ToList();
                Assert.Equal(2, ids.Count);
                Assert.DoesNotContain(key, ids);
                Assert.Single(ids.Distinct());
            }
        }
    }
}
