/*
 * Declares delegate signatures and plain option, result and record types for the partial
 * RevisionControl class, and implements two asynchronous tasks. TaskDublicate.DoAsyncProjectV1
 * duplicates a project: it creates a folder under a trimmed name and copies the project folder
 * and, if present, its cache folder. It then opens the copy and converts it with CloudToLocal or
 * LocalToLocal, first unlinking ZENROVEX-linked sheets when the source is a cloud project.
 * Progress is reported in weighted stages through successive ProgressAsync wrappers, and a failure
 * deletes the folders created so far. TaskRequestContents turns the callback-based
 * Prj4_RequestContent into an awaitable Task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using LitJson;
using ralveto;
using vim;
using static vim.MarkerAPI;

using DateTime = System.DateTime;


namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// License role operations return a ResultInfo; the list variant fills the caller's list
        /// instead of returning one.
        /// </summary>
        private delegate ResultInfo Delegate_LicenseRoleList(int licenseId, List<EdAccessRoleHeader> list);

        private delegate ResultInfo Delegate_LicenseRoleEdit(int licenseId, EdAccessRole role);

        private delegate ResultInfo Delegate_LicenseRoleDelete(int licenseId, int role_id, int migrate_id);

        private delegate ResultInfo Delegate_LicenseRoleCreate(int licenseId, EdAccessRole role);

        private delegate ResultInfo Delegate_LicenseRole(int licenseId, int role_id,
            RevisionControl.EdAccessRole role);


        public delegate Result UserDataFunc(out JsonData data);
        

        private delegate Result Delegate_ProjectGet(ProjectReference projectReference, out JsonData data);
        private delegate ResultInfo Delegate_ProjectTeamRoleEdit(ProjectReference projectReference,
            string uid, int role_id);

        private delegate ResultInfo Delegate_ProjectTeamRoleDelete(ProjectReference projectReference,
            string uid);
        /// <summary>
        /// The file list is the return value and the status comes back through res, so res should
        /// be checked before the list is used.
        /// </summary>
        private delegate System.Collections.Generic.List<ralveto.Project.MiscFileItem> Delegate_SyncMiscFiles(ralveto.Project p, ralveto.Project.FileType t, out Result res);

        private delegate Result Delegate_ProjectReportSend(ProjectReference projectReference);
        private delegate Result Delegate_ProjectReportHistorySend(ProjectReference projectReference, string from, string till, string sorting);
        private delegate Result Delegate_ProjectReportMembersDelete(ProjectReference projectReference, string email);
        private delegate Result Delegate_ProjectReportMembersEdit(ProjectReference projectReference, string email, int period, bool active);
        /// <summary>
        /// Like Delegate_ProjectTeam, this fills a caller-supplied list and returns only the
        /// status.
        /// </summary>
        private delegate Result Delegate_ProjectReportMembersGet(ProjectReference projectReference, List<ProjectReportMember> list);

        private delegate Result Delegate_ProjectTeam(ProjectReference projectReference,
            bool all, bool byLicense, List<ralveto.Project.TeamUser> team);

        private delegate ResultInfo Delegate_ProjectTeamRoleInvite(ProjectReference projectReference,
            IList<string> emails, int role_id, ProjectTeamRoleInviteResult result);

        private delegate Result Delegate_ProjectEditField(ProjectReference projectReference, string key, string value);

        private delegate ResultInfo Delegate_ProjectChangeOwner(ProjectReference projectReference, string uid, int role_id);

        /// <summary>
        /// Returns one page of projects; the status and total come back through out parameters.
        /// </summary>
        private delegate ICollection<amazon.lib.WebStorage.ProjectInfo> Delegate_ListProjects(
            ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects);

        /// <summary>
        /// The login delegates return nothing: the outcome arrives later through the answer
        /// callback. The password travels as a char array, not a string.
        /// </summary>
        public delegate void SharedOnlineLoginDelegate(string userName, char[] password,
            ServerNode region, bool rememberMy, Action<ServerNode, ResultInfo> answer);

        public delegate void SharedOnlineLogin2faDelegate(string userName, char[] password,
            ServerNode region, bool rememberMy, Action<ServerNode, string, string, ResultInfo> answer);

        public delegate void SharedOnline2faDelegate(string userName, ServerNode region, bool rememberMy, string key, string code, string method, Action<ResultInfo> answer);
        public delegate void SharedOnlineLogoutDelegate(Action<ResultInfo> answer);

        /// <summary>
        /// Each flag selects one cache-clearing step. ClearCacheResults holds one ResultInfo per
        /// step under matching names, with ClearExportSettings in place of KeepExportSettings.
        /// </summary>
        public struct ClearCacheOptions
        {
            public bool Delete;

            public bool ClearDB;
            public bool KeepExportSettings;
            public bool ClearContent;
            public bool ClearCDEsDB;
            public bool ClearCDEsContent;
            public bool ClearMarkerssDB;
            public bool ClearMarkesContent;
        }

        public struct ClearCacheResults
        {
            public ResultInfo Delete;
            public ResultInfo ClearDB;
            public ResultInfo ClearExportSettings;
            public ResultInfo ClearContent;
            public ResultInfo ClearCDEsDB;
            public ResultInfo ClearCDEsContent;
            public ResultInfo ClearMarkerssDB;
            public ResultInfo ClearMarkesContent;
        }

        public struct TaskSheetsUnlinkFromZENROVEXRes
        {
            public ResultInfo resInfo;
        }

        /// <summary>
        /// DoAsyncProjectV1 calls this with tryLoad false for a cloud source's ZENROVEX-linked
        /// sheets and takes the returned resInfo as its own.
        /// </summary>
        public interface ITaskSheetsUnlinkFromZENROVEX
        {
            Task<RevisionControl.TaskSheetsUnlinkFromZENROVEXRes> DoAsync(List<ralveto.Project.Sheet> sheets, bool tryLoad, ProgressAsyncInterface progress);
        }
    }
}



namespace amazon.lib
{
    public static partial class RevisionControl
    {
        public struct Prj4_Revision
        {
            public System.Int32 number;
            public System.String author;
            public System.DateTime created;
            public System.String notes;
            public System.String project_version;
        }
    }
}





namespace amazon.lib
{
    public static partial class RevisionControl
    {
        private partial class TaskDublicate
        {
            public partial struct Res
            {
                /// <summary>
                /// projectReference is set only on success and points at the new project's file.
                /// </summary>
                public ResultInfo resInfo;
                public ProjectReference projectReference;
            }

            /// <summary>
            /// Returns Ok with the new reference, or the first failing step's ResultInfo after the
            /// copied folders are removed. The revision argument reaches only CloudToLocal, while
            /// exclude_editor_content reaches whichever conversion runs.
            /// </summary>
            public static async Task<Res> DoAsyncProjectV1(ProgressAsyncInterface progressAsync, ProjectReference srcRef, ITaskSheetsUnlinkFromZENROVEX taskSheetsUnlinkFromZENROVEX,
                int revision, bool exclude_editor_content)
            {
                string folderPath = null, folderMarkersPath = null;
                Res res = new Res { resInfo = ResultInfo.Ok };
                // Only assigned paths are deleted, so before the paths are set this does nothing.
                // The cache path is checked for existence because it is assigned before that
                // folder is copied.
                Action CancelCopyProject = () =>
                {
                    if (folderPath != null) Directory.Delete(folderPath, true);
                    if (folderMarkersPath != null && Directory.Exists(folderMarkersPath)) Directory.Delete(folderMarkersPath, true);
                };

                string projectName = srcRef.FolderName;
                // A "P_" prefix is dropped, then a trailing "_number" of at least two digits. For
                // example, "P_Tower_12" becomes "Tower_12" and then "Tower" (the last "_" is at 5,
                // and 5 < 8 - 2). "Tower_7" stays whole because 5 < 5 fails.
                if (projectName.StartsWith("P_") && projectName.Length > 2) projectName = projectName.Substring(2);
                int j = projectName.LastIndexOf("_");
                if (j > 0 && j < projectName.Length - 2)
                {
                    string t = projectName.Substring(j + 1);
                    if (int.TryParse(t, out var q))
                    {
                        projectName = projectName.Substring(0, j);
                    }
                }

                // A failure here returns before any folder path is recorded, so there is nothing
                // to clean up.
                res.resInfo = prj4_createProjectFolder(projectName, out var foldername);
                if (!res.resInfo.IsOk)
                {
                    return res;
                }

                // The project copy and its cache copy use the same new name, under the working
                // folder and the cache storage folder.
                folderPath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, foldername);
                folderMarkersPath = Path.Combine(Cache.FolderStorage.folder_path, foldername);

                // The project copy maps to 0 to 0.6. Unlinking gets 0.6 to 0.8 only for a cloud
                // source with an unlink task, and the cache copy fills the rest. Halfway through
                // the cache copy of such a source, progress is 0.6 + 0.2 + 0.2 × 0.5 = 0.9.
                float progressCopy = 0.6f;
                float progressUnlinkSheets = 0;
                if (srcRef.IsCloudProject() && taskSheetsUnlinkFromZENROVEX != null)
                {
                    progressUnlinkSheets = 0.2f;
                }
                ProgressAsync progress = null;
                if (progressAsync != null)
                {
                    // Each lambda captures the local variable progress, not its value. Every
                    // cancel listener added here therefore cancels whichever ProgressAsync the
                    // variable holds when cancellation is requested.
                    progress = new ProgressAsync((ProgressAsyncInterface fromProgressAsync) =>
                    {
                        progressAsync.SetProgress(progressCopy * fromProgressAsync.GetProgress());
                    }, progressAsync.IsMainThreadUpdate());
                    progressAsync.AddCancelRequestListener(() =>
                    {
                        progress.CancelRequest();
                    });
                }
                // The source folder is the directory of srcRef.FilePath joined with
                // srcRef.FolderName.
                ResultInfo resInfo = ralveto.Utils.DirectoryCopy(Path.Combine(Path.GetDirectoryName(srcRef.FilePath), srcRef.FolderName), folderPath, true, progress);
                if (!resInfo.IsOk)
                {
                    res.resInfo = resInfo;
                    CancelCopyProject();
                    return res;
                }

                if (progressAsync != null)
                {
                    progress = new ProgressAsync((ProgressAsyncInterface fromProgressAsync) =>
                    {
                        progressAsync.SetProgress(progressCopy + progressUnlinkSheets + (1 - progressCopy - progressUnlinkSheets) * fromProgressAsync.GetProgress());
                    }, progressAsync.IsMainThreadUpdate());
                    progressAsync.AddCancelRequestListener(() =>
                    {
                        progress.CancelRequest();
                    });
                }

                var path = Path.Combine(Cache.FolderStorage.folder_path, srcRef.FolderName);
                // With no cache folder for the source, folderMarkersPath is cleared so cleanup
                // leaves that location alone.
                if (Directory.Exists(path))
                {
                    resInfo = ralveto.Utils.DirectoryCopy(path, folderMarkersPath, true, progress);
                    if (!resInfo.IsOk)
                    {
                        res.resInfo = resInfo;
                        CancelCopyProject();
                        return res;
                    }
                    if (srcRef.IsCloudProject())
                    {
                        // For a cloud source, the copied cache is opened against the new project
                        // file, converted, flushed and closed before the project itself is opened.
                        var convCache = new Cache();
                        // The project file sits beside its folder, named after it with a .vimproj
                        // extension.
                        var projectReference = new ProjectReference(folderPath + ".vimproj");
                        convCache.OpenProject(projectReference, null);
                        convCache.ConvertCloudToLocal();
                        convCache.Flush();
                        convCache.CloseProject();
                    }
                }
                else
                    folderMarkersPath = null;

                Project project;
                try
                {
                    // An exception here is logged and reported as ErrorArgument carrying its
                    // message, and then the copies are removed.
                    project = Project.Open(folderPath + ".vimproj", null, false);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    res.resInfo = new ResultInfo(Result.ErrorArgument, e.Message, e);
                    CancelCopyProject();
                    return res;
                }

                if (srcRef.IsCloudProject())
                {
                    // Only for a cloud source: sheets linked to a ZENROVEX are collected so the copy no
                    // longer depends on them.
                    project.DisableDocumentCache();
                    project.Prj4_selectViewerRevision();
                    var sheets = project.GetListSheets();
                    var sheetsToBreak = new List<Project.Sheet>();

                    foreach (var sheet in sheets) if (sheet.Body.IsZENROVEXLink(Project.ContentSubtype.FirstSubconditionZENROVEX)) sheetsToBreak.Add(sheet);

                    if (sheetsToBreak.Count > 0)
                    {
                        if (taskSheetsUnlinkFromZENROVEX != null)
                        {
                            if (progressAsync != null)
                            {
                                progress = new ProgressAsync((ProgressAsyncInterface fromProgressAsync) =>
                                {
                                    progressAsync.SetProgress(progressCopy + progressUnlinkSheets * fromProgressAsync.GetProgress());
                                }, progressAsync.IsMainThreadUpdate());
                                progressAsync.AddCancelRequestListener(() =>
                                {
                                    progress.CancelRequest();
                                });
                            }

                            var resultUnlinkSheets = await taskSheetsUnlinkFromZENROVEX.DoAsync(sheetsToBreak, false, progress);
                            res.resInfo = resultUnlinkSheets.resInfo;
                        }
                        else
                        {
                            // Without an unlink task, each sheet goes through UpdateRegular with
                            // its own subtype, page, OCR, rotation and revision values, stopping
                            // at the first failure.
                            foreach (var by in sheetsToBreak)
                            {
                                res.resInfo = by.UpdateRegular(null, null, (ralveto.db.DocumentContentSubType)by.BodyType, by.PageNumber, by.PageOCR, by.Rotation, by.sheet, by.sheet != null ? by.sheet.GetRevision() : string.Empty, false);
                                if (!res.resInfo.IsOk)
                                    break;
                            }
                        }
                    }

                    // CloudToLocal runs only if unlinking succeeded or nothing needed unlinking.
                    if (res.resInfo.IsOk)
                        res.resInfo = project.CloudToLocal(revision, exclude_editor_content);

                    if (res.resInfo.IsOk)
                    {
                        // The ZENROVEX cache is closed before its ".zenrovex" folder is deleted; any error
                        // from the deletion is ignored and does not fail the copy.
                        project.cdesCache.Close();
                        // Удалить ссылки
                        try
                        {
                            Directory.Delete(Path.Combine(folderPath, ".zenrovex"), true);
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    res.resInfo = project.LocalToLocal(exclude_editor_content);
                }


                if (!res.resInfo.IsOk)
                {
                    // The project is released before its folders are deleted.
                    project.Dispose();
                    CancelCopyProject();
                    return res;
                }

                project.Prj4_GC();
                // The reference is built from the copy's own file path before the project is
                // disposed.
                res.projectReference = new ProjectReference(project.GetProjectReference().FilePath);
                project.Dispose();
                return res;
            }
        }
    }


    public static partial class RevisionControl
    {
        public partial class TaskRequestContents
        {
            public struct Res
            {
                public ResultInfo resInfo;
            }

            public Task<Res> DoAsync(List<ralveto.Project.IContent> contents, ralveto.Project.ContentSubtype subtype, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, Action<Project, ralveto.Project.IContent, vim.ItemLocation, ResultInfo, Action<bool?>> skipRequest = null)
            {
                // The task finishes only when the callback calls SetResult.
                TaskCompletionSource<Res> tcs = new TaskCompletionSource<Res>();
                
                // The callback must fire exactly once. A second call makes SetResult throw, and no
                // call leaves the returned task pending forever.
                RevisionControl.Prj4_RequestContent(contents, subtype, (resInfo)=>
                {
                    tcs.SetResult(new Res(){resInfo = resInfo});
                }, progress, numAttemps, priority, skipRequest);

                return tcs.Task;
            }
        }
    }
}
