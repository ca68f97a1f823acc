/*
 * Manages the branch revisions (ProjectRev rows) of a project. It creates a viewer or other branch
 * from a base revision, moves the viewer branch's number up to the main branch's last revision,
 * tests whether a branch holds any changes, and deletes branches together with their rows and
 * folder. is_viewer_branch_changed combines two project properties with the content scan in
 * IsEmptyBranch, and UpdateViewerBranchChanges and do_viewer_branch_changed store the result in
 * viewer_branch_changed and raise OnViewerBranchChanged. Reads run inside try_transaction_rollback
 * and writes inside try_transaction_commit. Non-viewer branches get a ".branch_" folder under
 * Prj4_FolderPath, which DeleteBranch removes again.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.db;
using vim;

namespace ralveto
{
    /// <summary>
    /// 表示 Project4 Local 中的一个 Project，
    /// 这个对象表示一个工程的某个分支修订版，
    /// 可以在伪代码中理解为 `ProjectRev`，因为新的设计中一个 Project 已经不代表 git 项目的概念，
    /// 而需要额外的修订版概念，但这里不好直接修改类名，因为当初在设计的时候仅表示工程，项目中其它包含 Revision 的类型几乎没有
    /// </summary>
    public partial class Project : IEnumerable<ProjectEntry>, IEnumerable, IDisposable
    {
        #region viewer branch changes

        // 应该每次在切换工程时执行该方法
        public void UpdateViewerBranchChanges()
        {
            documents_cache_enabled = true;
            bool ch = is_viewer_branch_changed();
            viewer_branch_changed = ch;
            // The event is raised even when the stored value did not change, unlike
            // do_viewer_branch_changed, so listeners always get the fresh result after a project
            // switch.
            OnViewerBranchChanged?.Invoke(ch);
        }
        /// <summary>
        /// Only writes the flag and raises the event when the value differs, so repeated calls with
        /// the same value stay silent.
        /// </summary>
        void do_viewer_branch_changed(bool changed = true)
        {
            if (viewer_branch_changed != changed)
            {
                viewer_branch_changed = changed;
                OnViewerBranchChanged?.Invoke(changed);
            }
        }
        /// <summary>
        /// The main branch, and the viewer branch of a local project, never count as changed.
        /// Otherwise a changed title or home viewpoint property is enough, and the costlier content
        /// scan in IsEmptyBranch runs only when neither property is set.
        /// </summary>
        public bool is_viewer_branch_changed()
        {
            ProjectRev cur = this.currentProjectRev;

            if (cur.branch_type == ProjectBranchType.main)
                return false;
            else if (this.IsLocal && cur.branch_type == ProjectBranchType.viewer)
                return false;

            if (Prj4_PropAsBool(ProjectPropType.title_changed))
                return true;

            if (Prj4_PropAsBool(ProjectPropType.home_viewpoint_changed))
                return true;

            return !IsEmptyBranch(cur);
        }

        #endregion

        #region branch revision

        /// <summary>
        /// Returns false for main, for a base revision whose project_version sorts before "v4.00",
        /// and on folder or transaction failure. Returns true without creating anything when the
        /// base revision already has the requested branch type.
        /// </summary>
        public bool CreateRevisionBranch(ProjectBranchType branchType, bool isChangeCurrent = true, bool useMainLastRevision = true)
        {
            if (branchType == ProjectBranchType.main) // main 分支不需要额外创建 Branch
                return false;

            // The base starts as the current revision. With useMainLastRevision it is replaced by
            // the row whose id equals the last_revision_id property, unless that property is 0.
            ProjectRev main_revision = this._currentProjectRev;

            if (useMainLastRevision)
            {
                // 读取 last_revision_id 对应的最新修订版
                try_transaction_rollback(dbc =>
                {
                    var last_rev_id = Prj4_PropAsInt(ProjectPropType.last_revision_id);
                    if(last_rev_id != 0)
                        main_revision = dbc.Table<ProjectRev>().Where(row => row.id == last_rev_id).First();

                    return ResultInfo.Ok;
                });
            }

            if (main_revision != null)
            {
                // For example, "v3.10" compares below "v4.00" because '3' precedes '4', so such a
                // project gets no branch.
                if(string.Compare(main_revision.project_version, "v4.00") < 0)
                    return false; 

                if (main_revision.branch_type == branchType)
                    return true;
            }

            // The "N" format gives 32 hex digits without hyphens. The same value becomes the
            // revision uuid and the input to the folder name hash.
            string uuid = Guid.NewGuid().ToString("N");
            string folderName = null;

            // Viewer branches get no folder. folderName stays null, so DeleteBranch skips folder
            // removal for them.
            if(branchType == ProjectBranchType.viewer)
            {
            }
            else
            {
                // 随机名称
                folderName = ".branch_" + Hash.Long(uuid);

                try
                {
                    var folder = Path.Combine(Prj4_FolderPath(), folderName);
                    // A leftover folder with the same name is removed with its contents, so the
                    // branch starts from an empty folder.
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                    Directory.CreateDirectory(folder);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    return false;
                }
            }

            return try_transaction_commit(dbc =>
            {
                // Version, home viewpoint and number are copied from the base revision. Without a
                // base, the revision starts at "v4.00" with number 0 and no home viewpoint.
                // created is stored in UTC.
                var rev = new ProjectRev()
                {
                    uuid = uuid,
                    branch_type = branchType,
                    branch_folder = folderName,

                    author = UserInfo.CurrentUserEMail,

                    created = System.DateTime.Now.ToUniversalTime(),

                    project_version = main_revision == null ? "v4.00" : main_revision.project_version,
                    home_viewpoint_uuid = main_revision == null ? null : main_revision.home_viewpoint_uuid,
                    number = main_revision == null ? 0 : main_revision.number,
                };
                dbc.Insert(rev);
                dbc.Commit();

                // The new revision becomes current only after it is inserted and committed, and
                // updateLocalParams refreshes the state derived from the current revision.
                if (isChangeCurrent)
                {
                    _currentProjectRev = rev;
                    updateLocalParams();
                }

                return ResultInfo.Ok;
            }).IsOk;
        }
        /// <summary>
        /// Moves the viewer branch's number to the number of the main last revision. For example,
        /// viewer number 5 and main number 8 give number 8, and cached documents are updated from
        /// number 6. Returns false when either row is missing or the transaction fails, and returns
        /// true with no cache work when the numbers already match.
        /// </summary>
        public bool UpdateViewerRevizionBranch(bool documentsCacheApplyChanges = true)
        {
            bool changed = false;
            int from_number = 0;

            if(!try_transaction_commit(dbc =>
            {
                int id = Prj4_PropAsInt(ProjectPropType.last_revision_id);
                ProjectRev main_rev = dbc.Table<ProjectRev>().Where(row => row.id == id).FirstOrDefault();
                if (main_rev == null)
                    return new ResultInfo(Result.UnexpectedError, null, null);

                // the viewer revision branch
                var cur_rev = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.viewer).FirstOrDefault();
                // Only the first viewer-branch row found is considered.
                if (cur_rev == null)
                    return new ResultInfo(Result.UnexpectedError, null, null);

                from_number = cur_rev.number;
                if (from_number == main_rev.number)
                    return ResultInfo.Ok;

                cur_rev.number = main_rev.number;

                // The current revision is swapped for the updated object only when it is itself
                // the viewer branch, so the in-memory copy keeps the new number.
                if (_currentProjectRev != null && _currentProjectRev.branch_type == ProjectBranchType.viewer)
                {
                    _currentProjectRev = cur_rev;
                    updateLocalParams();
                }

                changed = true;
                dbc.Update(cur_rev);

                return ResultInfo.Ok;
            }).IsOk)
                return false;

            if (!changed)
                return true;

            // from_number + 1 is the first number the viewer branch did not cover before this
            // update.
            if (documentsCacheApplyChanges)
                DocumentsCacheApplyChangesAfterUpdate(from_number + 1, "");

            return true;
        }
        /// <summary>
        /// Runs four checks in order: Content rows of the revision, DocumentContent rows, locally
        /// present CAD path files, and DocumentPartContent rows. The first hit returns Ok and
        /// leaves empty false.
        /// </summary>
        bool IsEmptyBranch(ProjectRev cur)
        {
            if (cur.branch_type == ProjectBranchType.main)
                return true;
            else if (this.IsLocal && cur.branch_type == ProjectBranchType.viewer)
                return true;

            bool empty = false;
            // When no_sync_vimed is 1, DocumentContent rows are filtered below and the CAD path
            // scan is skipped. Otherwise any DocumentContent row marks the branch non-empty.
            bool no_sync_vimed = Prj4_ProjectSettings().no_sync_vimed == 1;

            var res = try_transaction_rollback(dbc =>
            {
                TableQuery<db.Content> contentsDbQuery = dbc.Table<db.Content>().Where(row => (row.project_revision_id == cur.id));
                if (contentsDbQuery != null && contentsDbQuery.Count() > 0)
                    return ResultInfo.Ok;

                TableQuery<DocumentContent> documentContentsDbQuery = dbc.Table<DocumentContent>().Where(row => (row.project_revision_id == cur.id));
                if (documentContentsDbQuery != null && documentContentsDbQuery.Count() > 0)
                {
                    if (no_sync_vimed)
                    {
                        // Rows of type body, import, property or user_property that belong to cad
                        // documents are passed over. Any other type, or a non-cad document, ends
                        // the scan as non-empty.
                        foreach (var documentContent in documentContentsDbQuery)
                        {
                            if (documentContent.type == DocumentContentType.body || documentContent.type == DocumentContentType.import || documentContent.type == DocumentContentType.property || documentContent.type == DocumentContentType.user_property)
                            {
                                Responce document = queryDocumentContent(documentContent.document_id, documentContent.type, null);
                                if (document.document_type != DocumentType.cad)
                                    return ResultInfo.Ok;
                            }
                            else
                                return ResultInfo.Ok;
                        }
                    }
                    else
                        return ResultInfo.Ok;
                }

                // Runs only on the PC and Unity runtimes. It queries cad documents through
                // queryDocuments rather than by this revision's id.
                if (!no_sync_vimed && (HostApp.runtime == HostApp.Runtime.PC || HostApp.runtime == HostApp.Runtime.Unity))
                {
                    var documents = queryDocuments(DocumentType.cad, DocumentContentType.path, null);
                    if (documents != null)
                    {
                        foreach (Responce document in documents)
                        {
                            if (document.location != null)
                            {
                                Responce content = queryDocumentContent(document.id, DocumentContentType.body, null);
                                if (content != null && content.location != null)
                                {
                                    CadContent ct = new CadContent(this, content);
                                    int pathsCount = ct.Pathes();
                                    for (int i = 0; i < pathsCount; i++)
                                    {
                                        if (!ct.IsEmpty(i))
                                        {
                                            var loc = ct.GetLocation(i);
                                            // Paths whose location has the 2 bit set in
                                            // cloud_flags are skipped. Any other non-empty path
                                            // whose file exists locally makes the branch
                                            // non-empty.
                                            if ((loc.cloud_flags & 2) == 0)
                                            {
                                                if (ct.IsLocalExistByIndex(i))
                                                    return ResultInfo.Ok;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                TableQuery<DocumentPartContent> documentPartContentsDbQuery = dbc.Table<DocumentPartContent>().Where(row => (row.project_revision_id == cur.id));
                if (documentPartContentsDbQuery != null && documentPartContentsDbQuery.Count() > 0)
                    return ResultInfo.Ok;

                // Reached only when every check above found nothing.
                empty = true;
                return ResultInfo.Ok;
            });

            // If the transaction fails before this point, empty stays false and the branch is
            // reported as non-empty.
            return empty;
        }

        /// <summary>
        /// Deletes the Content, DocumentContent and DocumentPartContent rows whose
        /// project_revision_id is cur.id, and the Document and DocumentPart rows whose
        /// created_project_revision_id is cur.id. It then optionally deletes the ProjectRev row
        /// itself and removes the branch folder. With deleteBranchRecord false, the revision row is
        /// kept while its data is cleared.
        /// </summary>
        public bool DeleteBranch(ProjectRev cur, bool deleteBranchRecord = true)
        {
            // the main branch is never deleted
            if (cur.branch_type == ProjectBranchType.main)
                return true;

            var res = try_transaction_commit(dbc =>
            {
                TableQuery<db.Content> contentsDbQuery = dbc.Table<db.Content>().Where(row => (row.project_revision_id == cur.id));
                if (contentsDbQuery != null)
                {
                    foreach (var content in contentsDbQuery)
                    {
                        dbc.Delete<db.Content>(content.id);
                    }
                }

                TableQuery<DocumentContent> documentContentsDbQuery = dbc.Table<DocumentContent>().Where(row => (row.project_revision_id == cur.id));
                if (documentContentsDbQuery != null)
                {
                    foreach (var docont in documentContentsDbQuery)
                    {
                        dbc.Delete<DocumentContent>(docont.id);
                    }
                }

                TableQuery<db.Document> documentsDbQuery = dbc.Table<db.Document>().Where(row => (row.created_project_revision_id == cur.id));
                if (documentsDbQuery != null)
                {
                    foreach (var doc in documentsDbQuery)
                    {
                        dbc.Delete<db.Document>(doc.id);
                    }
                }

                TableQuery<DocumentPartContent> documentPartContentsDbQuery = dbc.Table<DocumentPartContent>().Where(row => (row.project_revision_id == cur.id));
                if (documentPartContentsDbQuery != null)
                {
                    if (documentPartContentsDbQuery != null)
                    {
                        foreach (var doc in documentPartContentsDbQuery)
                        {
                            dbc.Delete<DocumentPartContent>(doc.id);
                        }
                    }
                }

                TableQuery<db.DocumentPart> documentPartsDbQuery = dbc.Table<db.DocumentPart>().Where(row => (row.created_project_revision_id == cur.id));
                if (documentPartsDbQuery != null)
                {
                    foreach (var doc in documentPartsDbQuery)
                    {
                        dbc.Delete<db.DocumentPart>(doc.id);
                    }
                }

                if (deleteBranchRecord)
                    dbc.Delete<ProjectRev>(cur.id);
                return ResultInfo.Ok;
            });

            // On a failed transaction the folder is left in place, so the files on disk still
            // match the rows that remain.
            if (!res.IsOk)
                return false;

            // remove the dir/folder
            if (!string.IsNullOrEmpty(cur.branch_folder))
            {
                // A failure while removing the folder is only logged. The method still returns
                // true because the database part is already committed.
                try
                {
                    var folder = Path.Combine(Prj4_FolderPath(), cur.branch_folder);
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            }

            return true;
        }
        /// <summary>
        /// Calls DeleteBranch for each revision of the given type inside one commit transaction.
        /// The first failure stops the loop and turns the result into false. For main, DeleteBranch
        /// returns true without deleting, so nothing is removed.
        /// </summary>
        public bool DeleteBranches(ProjectBranchType branchType)
        {
            return try_transaction_commit(dbc =>
            {
                TableQuery<ProjectRev> branches = dbc.Table<ProjectRev>().Where(row => (row.branch_type == branchType));
                if (branches != null)
                {
                    foreach (var b in branches)
                    {
                        if (!DeleteBranch(b))
                            return new ResultInfo(Result.SQLError, null, null);
                    }
                }

                return ResultInfo.Ok;
            }).IsOk;
        }

        #endregion
    }
}
