/*
 * Wraps the cloud project web calls (team invites, owner change, report members, report sending)
 * and the version-4 revision update and commit logic for cloud projects. Most public Request_
 * methods run their private do method on a worker thread through the delegate's BeginInvoke, then
 * queue the answer callback on vim.MainThreadActions; an exception from EndInvoke becomes an
 * ERR_CreateFail answer. UpdateProject4 opens or creates the local project, checks the user,
 * header and local storage path, then pulls revisions up to the server's revision or a requested
 * one. A project it opened itself is disposed on most failures. The background update repeats the
 * incremental pull, on Win and Mac only after taking a cross-process lock on the host database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using vim;
using amazon.lib.WebStorage;
using User = amazon.lib.WebStorage.User;

namespace amazon.lib
{
	public static partial class RevisionControl
	{
        #region request_ProjectTeamRoleInvite
        /// <summary>
        /// Sends the invitation list as a JSON array and fills the caller-owned result object in
        /// place, so the callback in Request_ProjectTeamRoleInvite can read the same object after
        /// EndInvoke. Only the returned ResultInfo reports success; the result fields are parsed
        /// only when the response body is non-null.
        /// </summary>
        private static ResultInfo doProjectTeamRoleInvite(ralveto.ProjectReference projectReference, IList< string > emails, int role_id, ProjectTeamRoleInviteResult result)
        {
                return Try(delegate()
                {
                    ResultInfo info;
                    LitJson.JsonData data = Web.Request(Web.Methods.projectTeamRoleInvite, out info, Web.PROJECT_ID_TAG, projectReference.BucketName, "role_id", role_id.ToString(), "invitations", LitJson.JsonMapper.ToJson(emails));
                    if( data != null )
                    {
                        // Link and slot counts are optional parts of the response; slots is a
                        // nested object holding busy and total.
                        data.TryGetValue("link", out result.link);
                        LitJson.JsonData slots;
                        if (data.TryGetValue("slots", out slots))
                        {
                            slots.TryGetValue("busy", out result.slots_busy);
                            slots.TryGetValue("total", out result.slots_total);
                        }
                        Action<string, ProjectTeamRoleInviteResult.Member.Category> parse_array = delegate(string key, ProjectTeamRoleInviteResult.Member.Category category)
                        {
                            LitJson.JsonData data_invited;
                            if (data.TryGetValue(key, out data_invited) && data_invited.Count > 0)
                            {
                                foreach (LitJson.JsonData value in data_invited)
                                {
                                    ProjectTeamRoleInviteResult.Member member = new ProjectTeamRoleInviteResult.Member();
                                    member.category = category;
                                    value.TryGetValue("email", out member.email);
                                    int code = 0;
                                    value.TryGetValue("code", out code);
                                    member.result = Web.convertResult(code);
                                    result.members.Add(member);
                                }
                            }
                        };
                        // The call order fixes the order of result.members: invited first, then
                        // added, guests and changed.
                        parse_array("invited", ProjectTeamRoleInviteResult.Member.Category.Invited);
                        parse_array("added", ProjectTeamRoleInviteResult.Member.Category.Added);
                        parse_array("guests", ProjectTeamRoleInviteResult.Member.Category.Guests);
                        parse_array("changed", ProjectTeamRoleInviteResult.Member.Category.Changed);
                    }
                    // info is returned even when no body came back, so the request's failure
                    // status reaches the caller.
                    return info;
                }, "doProjectTeamRoleInvite");
        }

        /// <summary>
        /// A non-cloud project gets an immediate ERR_CreateFail answer with a null result, on the
        /// caller's thread and with no request sent. Otherwise the answer arrives later on the main
        /// thread.
        /// </summary>
        public static void Request_ProjectTeamRoleInvite(ralveto.ProjectReference projectReference, IList< string> emails, int role_id, Action< ResultInfo, ProjectTeamRoleInviteResult > answer)
        {
            if( ! projectReference.IsCloudProject() )
            {
                if( answer != null )
                    answer( new ResultInfo(Result.ERR_CreateFail, null, null) , null );
                return;
            }

                // Created here and captured by the completion callback, so the object the worker
                // filled is the one passed to answer.
                ProjectTeamRoleInviteResult result = new ProjectTeamRoleInviteResult();
                Delegate_ProjectTeamRoleInvite func = new Delegate_ProjectTeamRoleInvite(doProjectTeamRoleInvite);
                func.BeginInvoke(projectReference, emails, role_id, result, delegate(IAsyncResult ar)
                {
                    try
                    {
                        // EndInvoke rethrows any exception raised on the worker thread, which
                        // sends control to the catch below.
                        ResultInfo res = func.EndInvoke(ar);
                        if( answer != null )
                            vim.MainThreadActions.Add(delegate() { answer(res, result); });
                    }
                    catch (Exception ex)
                    {
                        // The failure answer carries a null result object, so callbacks must not
                        // assume it is set.
                        Log.Write(ex.ToString());
                        if( answer != null )
                            vim.MainThreadActions.Add(delegate() { answer(new ResultInfo(Result.ERR_CreateFail, ex.Message, ex), null); });
                    }
                }, null);
        }

        #endregion

        #region request_ProjectChangeOwner

        /// <summary>
        /// A role_id above zero also sends newOwnerRole_id. For example, 3 sends
        /// "newOwnerRole_id","3", while 0 or a negative value sends only the new owner's
        /// team_member_id.
        /// </summary>
        private static ResultInfo doProjectChangeOwner(ralveto.ProjectReference projectReference, string uid, int role_id)
        {
                return Try(delegate()
                {
                    ResultInfo info;
                    if (role_id > 0)
                        Web.Request(Web.Methods.projectChangeOwner, out info, Web.PROJECT_ID_TAG, projectReference.BucketName, "team_member_id", uid, "newOwnerRole_id", role_id.ToString());
                    else
                        Web.Request(Web.Methods.projectChangeOwner, out info, Web.PROJECT_ID_TAG, projectReference.BucketName, "team_member_id", uid);
                    return info;
                }, "doProjectChangeOwner");
        }

        /// <summary>
        /// Same flow as the invite request: a non-cloud project is answered synchronously with
        /// ERR_CreateFail, and otherwise the answer is queued on the main thread.
        /// </summary>
        public static void Request_ProjectChangeOwner(ralveto.ProjectReference projectReference, string uid, int role_id, Action< ResultInfo > answer)
        {
            if( ! projectReference.IsCloudProject() )
            {
                if( answer != null )
                    answer( new ResultInfo(Result.ERR_CreateFail, null, null) );
                return;
            }

                Delegate_ProjectChangeOwner func = new Delegate_ProjectChangeOwner(doProjectChangeOwner);
                func.BeginInvoke(projectReference, uid, role_id, delegate(IAsyncResult ar)
                {
                    try
                    {
                        ResultInfo res = func.EndInvoke(ar);
                        if( answer != null )
                            vim.MainThreadActions.Add(delegate() { answer(res); });
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        if( answer != null )
                            vim.MainThreadActions.Add(delegate() { answer(new ResultInfo(Result.ERR_CreateFail, ex.Message, ex)); });
                    }
                }, null);
        }

        #endregion

        #region request_ProjectReportMembersGet


        /// <summary>
        /// Appends one ProjectReportMember per element of the response array to the caller's list.
        /// When the status is not Ok, the body is null, or the body is not an array, the list is
        /// left as it was and only the status is returned.
        /// </summary>
        private static Result doProjectReportMembersGet(ralveto.ProjectReference projectReference, List<ProjectReportMember> list)
        {
            return Try(delegate()
            {
                Result res;
                LitJson.JsonData json = Web.Request(Web.Methods.projectReportMembersGet, out res, Web.PROJECT_ID_TAG, projectReference.BucketName);

                if( res == Result.Ok && json != null && json.IsArray )
                {
                    int count = json.Count;
                    for (int i = 0; i < count; ++i)
                        list.Add(new ProjectReportMember(json[i]));
                }

                return res;
            }, "doProjectReportMembersGet");
        }

        /// <summary>
        /// No cloud-project check is made here. The answer receives the list the worker filled, and
        /// it always comes through vim.MainThreadActions.
        /// </summary>
        public static void Request_ProjectReportMembersGet(ralveto.ProjectReference projectReference, Action< Result, List< ProjectReportMember > > answer)
        {
                Delegate_ProjectReportMembersGet func = new Delegate_ProjectReportMembersGet(doProjectReportMembersGet);
                List<ProjectReportMember> list = new List<ProjectReportMember>();
                func.BeginInvoke(projectReference, list, delegate(IAsyncResult ar)
                {
                    try
                    {
                        Result res = func.EndInvoke(ar);
                        if (answer != null)
                            vim.MainThreadActions.Add(delegate() { answer(res, list); });
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                        // On an exception the answer gets a null list, not the list that may be
                        // partly filled.
                        if( answer != null )
                            vim.MainThreadActions.Add(delegate() { answer(Result.ERR_CreateFail, null); });
                    }
                }, null);
        }

        #endregion

        #region request_ProjectReportMembersEdit

        private static Result doProjectReportMembersEdit(ralveto.ProjectReference projectReference, string email, int period, bool active )
        {
            return Try(delegate()
            {
                Result res;
                LitJson.JsonData json = Web.Request(Web.Methods.projectReportMembersEdit, out res, Web.PROJECT_ID_TAG, projectReference.BucketName, "changes",
                    string.Concat(new object[] { "[{\"email\":\"", email, "\",\"period\":", period, ",\"active\":", active ? "true" : "false", "}]" }));

                // Only the request status is passed back; the response body is not inspected.
                return res;
            }, "doProjectReportMembersEdit");
        }

        /// <summary>
        /// Runs the edit on a worker thread; the answer gets the status, or ERR_CreateFail if the
        /// worker threw.
        /// </summary>
        public static void Request_ProjectReportMembersEdit(ralveto.ProjectReference projectReference, string email, int period, bool active, Action<Result> answer)
        {
                Delegate_ProjectReportMembersEdit func = new Delegate_ProjectReportMembersEdit(doProjectReportMembersEdit);
                func.BeginInvoke(projectReference, email, period, active, delegate(IAsyncResult ar)
                {
                    try
                    {
                        Result res = func.EndInvoke(ar);
                        if (answer != null)
                            vim.MainThreadActions.Add(delegate() { answer(res); });
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                        if (answer != null)
                            vim.MainThreadActions.Add(delegate() { answer(Result.ERR_CreateFail); });
                    }
                }, null);
        }

        #endregion

        #region request_ProjectReportMembersDelete


        private static Result doProjectReportMembersDelete(ralveto.ProjectReference projectReference, string email)
        {
            return Try(delegate()
            {
                Result res;
                LitJson.JsonData json = Web.Request(Web.Methods.projectReportMembersDelete, out res, Web.PROJECT_ID_TAG, projectReference.BucketName, "members", 
                    string.Concat(new object[] { "[", "\"", email, "\"", "]" }));

                return res;
            }, "doProjectReportMembersDelete");
        }

        /// <summary>
        /// Runs the delete on a worker thread; the answer gets the status, or ERR_CreateFail if the
        /// worker threw.
        /// </summary>
        public static void Request_ProjectReportMembersDelete(ralveto.ProjectReference projectReference, string email, Action<Result> answer)
        {
                Delegate_ProjectReportMembersDelete func = new Delegate_ProjectReportMembersDelete(doProjectReportMembersDelete);
                func.BeginInvoke(projectReference, email, delegate(IAsyncResult ar)
                {
                    try
                    {
                        Result res = func.EndInvoke(ar);
                        if (answer != null)
                            vim.MainThreadActions.Add(delegate() { answer(res); });
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                        if (answer != null)
                            vim.MainThreadActions.Add(delegate() { answer(Result.ERR_CreateFail); });
                    }
                }, null);
        }

        #endregion

        #region request_ProjectReportSend


        /// <summary>
        /// Only the project id is sent, and the status alone is returned.
        /// </summary>
        private static Result doProjectReportSend(ralveto.ProjectReference projectReference)
        {
            return Try(delegate()
            {
                Result res;
                LitJson.JsonData json = Web.Request(Web.Methods.projectReportSend, out res, Web.PROJECT_ID_TAG, projectReference.BucketName);

                return res;
            }, "doProjectReportSend");
        }

        /// <summary>
        /// Runs on a worker thread like the other report calls, with the answer queued on the main
        /// thread.
        /// </summary>
        public static void Request_ProjectReportSend(ralveto.ProjectReference projectReference, Action<Result> answer)
        {
            Delegate_ProjectReportSend func = new Delegate_ProjectReportSend(doProjectReportSend);
            func.BeginInvoke(projectReference, delegate(IAsyncResult ar)
            {
                try
                {
                    Result res = func.EndInvoke(ar);
                    if (answer != null)
                        vim.MainThreadActions.Add(delegate() { answer(res); });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        vim.MainThreadActions.Add(delegate() { answer(Result.ERR_CreateFail); });
                }
            }, null);
        }
        #endregion

        #region request_ProjectReportHistorySend


        /// <summary>
        /// from, till and sorting are forwarded as strings exactly as given; no format or range
        /// check happens here.
        /// </summary>
        private static Result doProjectReportHistorySend(ralveto.ProjectReference projectReference, string from, string till, string sorting)
        {
            return Try(delegate()
            {
                Result res;
                LitJson.JsonData json = Web.Request(Web.Methods.projectReportHistorySend, out res, Web.PROJECT_ID_TAG, projectReference.BucketName, "from", from, "sorting", sorting, "till", till);

                return res;
            }, "doProjectReportHistorySend");
        }

        /// <summary>
        /// The answer receives the request status, or ERR_CreateFail if the worker threw.
        /// </summary>
        public static void Request_ProjectReportHistorySend(ralveto.ProjectReference projectReference, string from, string till, string sorting, Action<Result> answer)
        {
            Delegate_ProjectReportHistorySend func = new Delegate_ProjectReportHistorySend(doProjectReportHistorySend);
            func.BeginInvoke(projectReference, from, till, sorting, delegate(IAsyncResult ar)
            {
                try
                {
                    Result res = func.EndInvoke(ar);
                    if (answer != null)
                        vim.MainThreadActions.Add(delegate() { answer(res); });
                }
                catch (Exception ex)
                {
                    ex.ToString();
                    if (answer != null)
                        vim.MainThreadActions.Add(delegate() { answer(Result.ERR_CreateFail); });
                }
            }, null);
        }
        #endregion

        /// <summary>
        /// Only a BelbevikProject posts the Open event, stamped with the current UTC time. Any
        /// other project type, or null, does nothing.
        /// </summary>
        public static void PostStatisticProjectOpen(ralveto.Project project)
        {
            BelbevikProject BelbevikProject = project as BelbevikProject;
            if( BelbevikProject != null )
                BelbevikProject.PostStatisticProject(StatisticProjectEvent.Open, DateTime.UtcNow);
        }

        #region UpdateProject4

        /// <summary>
        /// Brings a version-4 project up to date and returns it, with the outcome in result. When
        /// project is null, one is opened or created from reference and owned here (enableDispose),
        /// so most failure paths dispose it and return null. A caller-supplied project is returned
        /// undisposed. onlyOpen skips the revision pull, and revizion -1 means the server's current
        /// revision.
        /// </summary>
        static BelbevikProject UpdateProject4(ralveto.ProjectReference reference, out ResultInfo result, 
            BelbevikProject project,
            bool updateParamsLocal, ralveto.ProgressAsyncInterface progress, bool onlyOpen = false, int revizion = -1)
        {
            User user = null;
            bool enableDispose = false;

            // On desktop runtimes the service client must connect first, with 30 passed to
            // WaitConnect. If it does not connect, the method returns ERROR_REMOTEMACHINE before
            // anything is opened.
            if (vim.HostApp.runtime == vim.HostApp.Runtime.Win
                || vim.HostApp.runtime == vim.HostApp.Runtime.Mac)
            {
                bool bConnected = DorviLin.ServiceClient.Singleton.WaitConnect(30);
                if (!bConnected)
                {
                    result = new ResultInfo(Result.ERROR_REMOTEMACHINE, null, null);
                    return null;
                }
            }

            enableDispose = false;

            try
            {
                // A null reference throws inside the try and is turned into a ResultInfo by the
                // general catch at the end.
                if (reference == null)
                    throw new ArgumentNullException("UpdateProject4 : Reference cannot be null");

                // Both using scopes span the whole update, so the stopwatch and score counter are
                // disposed on every return inside them.
                using (new ralveto.Utils.LogStopwatch("Update, reference: '"+reference+"'"))
                using (new ResetScoreCounter())
                {
                    // The score counter starts at 0 in the PrepareUpdate phase.
                    ScoreCounter.Init(0, SyncOperation.PrepareUpdate);
                    Log.StartCounting();

                    if (project == null)
                    {
                        try
                        {
                            // Without a file path, onlyOpen reports not-found; otherwise the
                            // bucket name serves as both the path and the bucket for OpenOrCreate.
                            if (string.IsNullOrEmpty(reference.FilePath))
                            {
                                if (onlyOpen)
                                {
                                    result = new ResultInfo(Result.ERR_BelbevikProject_NotFound, null, null);
                                    return null;
                                }

                                project = BelbevikProject.OpenOrCreate(reference.BucketName, reference.BucketName);
                            }
                            else
                                project = BelbevikProject.OpenOrCreate(reference.FilePath, reference.BucketName);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                            result = new ResultInfo(Result.ERR_OpenFail, ex.Message, ex);
                            return null;
                        }
                        // Set only after a successful open; from here on, failure paths dispose
                        // this project because this method created it.
                        enableDispose = true;
                    }

                    // Empty params means the project could not be loaded. IsOpened is read before
                    // Dispose so the two failure causes can still be told apart.
                    if (project.Params.Empty)
                    {
                        bool alreadyOpen = project.IsOpened;
                        if (enableDispose)
                            project.Dispose();

                        if (alreadyOpen)
                            result = new ResultInfo(Result.ERR_AlreadyOpen, null, null);
                        else
                        {
                            // ErrorMessage is shared class state, so other readers of it see this
                            // text too.
                            ErrorMessage = String.Format("File '{0}' not found", reference != null ? reference.FilePath : "n/a");
                            result = new ResultInfo(Result.ERR_OpenFail, ErrorMessage, null);
                        }
                        return null;
                    }

                    // The storage comparison is skipped for an empty project.
                    if( ! project.Prj4_IsEmpty() && ! Web.CheckSameCloudStorage(project.Params.cloudStorage) )
                    {
                        result = new ResultInfo(Result.UserCloudStorageInMismatch, null, null);
                        if (enableDispose)
                            project.Dispose();
                        return null;
                    }

                    // A negative res from GetUser ends the update. An owned project is disposed
                    // and null is returned; a caller-supplied project is returned as is, with the
                    // GetUser result.
                    result = User.GetUser(out user, bGetAccountInfo: true, bucketName: project.Params.bucketName);
                    if (result.res < 0)
                    {
                        if (enableDispose)
                        {
                            project.Dispose();
                            project = null;
                        }
                        return project;
                    }

                    BelbevikProject.ClearProjectInfoCache();

                    BelbevikProjectInfo projectInfo;
                    // The header supplies the server revision, permissions, links, local storage
                    // and license used below. A non-Ok result is returned after disposing an owned
                    // project.
                    ResultInfo res = BelbevikProject.GetHeader(reference, out projectInfo);
                    if (res.res != Result.Ok)
                    {
                            if (enableDispose)
                            {
                                project.Dispose();
                                project = null;
                            }
                            result = res;
                            return project;
                    }

                    Start(user, "update.", project.Name);

                    Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);

                    // Precedence for localDir: a value already in params wins, then the header's
                    // localStorage, and finally the reference path when the reference is local
                    // storage. For example, an empty localDir with header C:\store becomes
                    // C:\store, unless a local-storage reference overrides it.
                    if (string.IsNullOrEmpty(project.Params.cloudStorage.localDir))
                        project.Params.cloudStorage.localDir = projectInfo.localStorage;

                    // For local storage the reference's path is pushed into params, and into the
                    // project when it already holds data. Otherwise the reference takes the
                    // header's localStorage.
                    if (reference.IsLocalStorage)
                    {
                        project.Params.cloudStorage.localDir = reference.LocalStoragePath;
                        if (!project.Prj4_IsEmpty())
                            project.tryUpdateLocalStoragePath(reference.LocalStoragePath);
                    }
                    else
                        reference.LocalStoragePath = projectInfo.localStorage;

                    // On a failed path check the project is returned as is, not disposed, together
                    // with the check's result.
                    ResultInfo localStorageDirMessage = CheckLocalStoragePath(project);
                    if (!localStorageDirMessage.IsOk) {
                        result = localStorageDirMessage;
                        return project;
                    }

                    // Permissions and external links are copied from the header before any
                    // revisions are pulled.
                    project.Params.Permissions = projectInfo.Permisions;
                    project.Params.ExternalLinks = projectInfo.ExternalLinks;

                    if (!onlyOpen)
                    {
                        // An empty local project gets a full pull from revision 0 to the server's
                        // current revision. IsCleared marks a first creation, for which the
                        // database tables are created first.
                        if ( project.Prj4_IsEmpty() )
                        {
                            bool bFirstCreate = project.IsCleared;
                            if (bFirstCreate)
                                (project.storage as ralveto.FolderStorage).createDbTables();
                            // For example, a server at revision 25 pulls revisions 0 through 25.
                            res = project.updateV4(0, projectInfo.revision.number, progress);
                            // On a failed full pull, the tables created for a first creation are
                            // dropped only when this method owns the project.
                            if (res.res != Result.Ok)
                            {
                                if (enableDispose)
                                {
                                    if (bFirstCreate)
                                        (project.storage as ralveto.FolderStorage).deleteDbTables();
                                    project.Dispose();
                                    project = null;
                                }
                                result = res;
                                return project;
                            }
                            // Project properties are filled from the header after the pull. A
                            // failure rolls back the pulled revisions, drops first-creation tables
                            // whether or not the project is owned, and disposes an owned project.
                            res = project.fillProjectPropsV4(projectInfo);
                            if( res.res != Result.Ok )
                            {
                                project.updateV4_rollback();
                                if (bFirstCreate)
                                    (project.storage as ralveto.FolderStorage).deleteDbTables();
                                if (enableDispose)
                                {
                                    project.Dispose();
                                    project = null;
                                }
                                result = res;
                                return project;
                            }
                            // Only a first creation restores import locals, after the pull and
                            // property fill have succeeded.
                            if (bFirstCreate)
                                project.tryRestoreImportLocals();
                        }
                        else
                        {
                            // For an existing project, permissions are stored and external links
                            // updated before the incremental pull. A permissions failure rolls
                            // back and disposes an owned project.
                            res = project.updateProjectPropPermisions();
                            if (res.res != Result.Ok)
                            {
                                project.updateV4_rollback();
                                if (enableDispose)
                                {
                                    project.Dispose();
                                    project = null;
                                }
                                result = res;
                                return project;
                            }
                            project.updateProjectExternalLinks();

                            // The start point is the smaller of the stored LastRevision property
                            // and the last revision in the viewer branch, so anything missing from
                            // either is fetched again. For example, a property of 12 and a viewer
                            // branch at 10 give 10.
                            int lastRevNum = project.Prj4_PropAsInt(ralveto.db.ProjectPropType.LastRevision);
                            int lastRevNumInDB = project.Prj4_QueryLastRevisionNumber(ralveto.db.ProjectBranchType.Viewer /* all rev in viewer is same */);
                            int lastRevNumInPRJ = (lastRevNum < lastRevNumInDB) ? lastRevNum : lastRevNumInDB;

                            // -1 selects the server's current revision. A requested revision at or
                            // below the local one pulls nothing.
                            int lastRev = (revizion == -1) ? projectInfo.revision.number : revizion;

                            // Continuing the example, with the server at 15 this pulls 11 through
                            // 15. The LastRevision property is written only after the pull
                            // succeeds, and a failed write rolls the pull back.
                            if (lastRevNumInPRJ < lastRev)
                            {
                                res = project.updateV4(lastRevNumInPRJ + 1, lastRev, progress);
                                if (res.res != Result.Ok)
                                {
                                    if (enableDispose)
                                    {
                                        project.Dispose();
                                        project = null;
                                    }
                                    result = res;
                                    return project;
                                }
                                res = project.updateProjectPropLastRevisionV4();
                                if (res.res != Result.Ok)
                                {
                                    project.updateV4_rollback();
                                    if (enableDispose)
                                    {
                                        project.Dispose();
                                        project = null;
                                    }
                                    result = res;
                                    return project;
                                }
                            }

                            project.UpdateAbbreviate(projectInfo.abbreviate);
                        }

                        // When asked, the local revision params are refreshed for the header's
                        // bucket.
                        if (updateParamsLocal)
                            project.GetRevisionParamsLocal(projectInfo.bucketName);

                        // Permissions are pushed to the Marker api only while it is open.
                        if (vim.Marker.api.IsOpen())
                            vim.Marker.api.SetPermissions(project.GetProjectReference(), project.Params.Permissions);

                        // res holds the last step's status: the pull or property write when
                        // revisions were fetched, otherwise the fill or permissions step. With
                        // onlyOpen, result keeps the GetUser value instead.
                        result = res;
                    }

                    // This runs for onlyOpen as well: it stamps the local update time and copies
                    // the license id and role from the header.
                    project.LastDateUpdateDB = DateTime.Now;
                    project.Params.license_id = projectInfo.license_id;
                    project.Params.license_role = projectInfo.license_role;

                    return project;
                } // stopwatch, reset counter
                } catch (UserCancelException) {
                    // Cancellation reverts the project, or disposes it when owned. It returns null
                    // even for a caller-supplied project, with result Cancel.
                    if (project != null)
                        project.RevertOrDispose(enableDispose, false);
                    result = new ResultInfo(Result.Cancel, null, null);
                    return null;
                } catch (IOException ex) {
                    // IO and access errors are converted by ProcessExceptionInfo, with
                    // ERR_OpenFail passed in and the ownership flag supplied.
                    result = ProcessExceptionInfo(ex, project, enableDispose, Result.ERR_OpenFail);
                    return null;
                } catch (UnauthorizedAccessException ex) {
                    result = ProcessExceptionInfo(ex, project, enableDispose, Result.ERR_OpenFail);
                    return null;
                } catch (Exception ex) {
                    Log.Write("UpdateProject4 Error : {0}", ex.Message);
                    // A failure before the user was fetched still calls Start, labelled "Not
                    // logged in", with the project name when one exists.
                    if (user == null) {
                        string name = null;
                        if (project != null)
                            name = project.Name;
                        Start("Not logged in", "update", name);
                    }
                    if (project != null)
                        project.RevertOrDispose(enableDispose, false);

                    result = processUnknownExceptionInfo(ex);
                    return null;
                }
        }

        #endregion

        #region request_BackgroungUpdateProject

        /// <summary>
        /// Incremental pull for a project that is already open. It gives up early with a specific
        /// code when the project is null or local, the user is not logged in, or Web.LastConnected
        /// is false. Any exception becomes ERR_CreateFail.
        /// </summary>
        static ResultInfo BackgroungUpdateProject(ralveto.Project _project, ralveto.ProgressAsyncInterface progress)
        {
            if (_project == null)
                return new ResultInfo(Result.PROJECT_IS_WAS_UNLOADED, "project == null", null);

            if (_project.IsLocal)
                return new ResultInfo(Result.PROJECT_IS_WAS_UNLOADED, "not cloud project", null);

            if (!vim.UserInfo.IsLogin)
                return new ResultInfo(Result.NO_AUTH_DATA, "not login", null);

            if (!Web.LastConnected)
                return new ResultInfo(Result.NO_CONNECT, null, null); // NO_CONNECT

            try
            {
                BelbevikProject project = _project as BelbevikProject;

                BelbevikProject.ClearProjectInfoCache();

                BelbevikProjectInfo projectInfo;
                ResultInfo res = BelbevikProject.GetHeader(project.GetProjectReference(), out projectInfo);
                if( ! res.IsOk )
                    return res;

                // Same start point as in UpdateProject4: the smaller of the LastRevision property
                // and the viewer branch's last revision. For example, 8 and 9 give 8, and a server
                // at 10 pulls 9 and 10.
                int lastRevNum = project.Prj4_PropAsInt(ralveto.db.ProjectPropType.LastRevision);
                int lastRevNumInPRJ = project.Prj4_QueryLastRevisionNumber(ralveto.db.ProjectBranchType.Viewer /* all rev in viewer is same */);
                int lastRevNumInDB = (lastRevNum < lastRevNumInPRJ) ? lastRevNum : lastRevNumInPRJ;

                if (lastRevNumInDB < projectInfo.revision.number)
                {
                    res = project.updateV4(lastRevNumInDB + 1, projectInfo.revision.number, progress);
                    if (!res.IsOk)
                        return res;
                    // A failed property write rolls back the pull, and that error is still what
                    // gets returned.
                    res = project.updateProjectPropLastRevisionV4();
                    if (!res.IsOk)
                        project.updateV4_rollback();
                }

                project.LastDateUpdateDB = DateTime.Now;
                project.Params.license_id = projectInfo.license_id;
                project.Params.license_role = projectInfo.license_role;

                // When nothing needed pulling, this is the Ok header result.
                return res;
            }
            catch( Exception ex )
            {
                return new ResultInfo(Result.ERR_CreateFail, ex.Message, ex);
            }
        }


        /// <summary>
        /// Runs the background update under a host-database lock on Win and Mac, or directly on a
        /// pool thread elsewhere. The answer is not routed through vim.MainThreadActions, so it
        /// runs on whichever thread finishes the work.
        /// </summary>
        public static void Request_BackgroungUpdateProject(ralveto.Project project, Action<ResultInfo> _answer, ralveto.ProgressAsyncInterface progress)
        {
            ralveto.ProgressAsyncInterface lockProgress = null;
            bool locked = false;

            Action<ResultInfo> answer = _answer;
            // Takes and clears the captured answer, so the callback fires at most once even if the
            // lock callback and the completion callback both try to reply.
            Action<ResultInfo> _doAnswer = delegate(ResultInfo resultInfo)
            {
                var ans = answer;
                answer = null;
                if (ans != null)
                    ans(resultInfo);
            };
            
            // Calls CancelRequest on the lock's progress, when one exists, before replying. This
            // is the path taken once the lock was granted.
            Action<ResultInfo> doAnswer = delegate(ResultInfo resultInfo)
            {
                if (lockProgress != null) {
                    lockProgress.CancelRequest();
                    Log.Write("END LOCK SyncV4");
                }
                _doAnswer(resultInfo);
            };

            // Sets locked first so that a later non-Ok completion does not send a second, error
            // answer. Exceptions from the update become ERR_CreateFail.
            Action on_lock = delegate()
            {
                locked = true;
                try {
                    if (lockProgress != null)
                        Log.Write("BEGIN LOCK SyncV4");
                    doAnswer(BackgroungUpdateProject(project, progress));
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    doAnswer(new ResultInfo(Result.ERR_CreateFail, ex.ToString(), ex));
                }
            };

            // Another process holds the lock for this database. The caller gets
            // ERR_BelbevikProject_NotFound and no lock is taken, so this path skips the lock cancel
            // in doAnswer.
            Action on_busy = delegate() {
                _doAnswer(new ResultInfo(Result.ERR_BelbevikProject_NotFound, null, null));
            };

            // The lock key is the project's folder name. The callbacks are, in order: busy,
            // granted (queued to the thread pool), a third that does nothing, and completion.
            if (vim.HostApp.runtime == vim.HostApp.Runtime.Win
                || vim.HostApp.runtime == vim.HostApp.Runtime.Mac) {
                string hostDB;
                hostDB = project.GetProjectReference().FolderName;
                var ret = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock("rpcLockHostDB", 
                                            DorviLin.MsgArg.SerializeToBytes( new DorviLin.MsgArg{ asString = hostDB } ),
                                            delegate(ralveto.ProgressAsyncInterface prs, int peerId) {
                                                on_busy();
                                            },
                                            delegate(ralveto.ProgressAsyncInterface prs) {
                                                System.Threading.ThreadPool.QueueUserWorkItem((object _state) => {
                                                    on_lock();
                                                });
                                            },
                                            delegate(ralveto.ProgressAsyncInterface prs, int peerId) {
                                                
                                            },
                                            delegate(DorviLin.RPC.Result res) {
                                                    // A non-Ok RPC result requests cancel on the
                                                    // caller's progress when the lock progress is set
                                                    // and not already cancelled. ERR_CreateFail is
                                                    // answered only if the lock was never granted.
                                                    if (res != DorviLin.RPC.Result.Ok) {
                                                        var prg = lockProgress;
                                                        if (prg != null && !prg.isCancelRequest())
                                                            progress.CancelRequest();
                                                        if (!locked)
                                                            _doAnswer(new ResultInfo(Result.ERR_CreateFail, "rpc.error", null));
                                                    }                                                
                                            });
                // lockProgress is assigned only after requestLock returns, so a callback that
                // fires before then sees null.
                lockProgress = ret;
            } else {
                // Other runtimes have no lock service; the update simply runs on a pool thread.
                System.Threading.ThreadPool.QueueUserWorkItem((object _state) => {
                    on_lock();
                });
            }
        }
        #endregion

        #region request_RightChangesCheck

        /// <summary>
        /// A non-BelbevikProject is answered true synchronously. Otherwise the cache is cleared on
        /// the caller's thread, the header is fetched on a pool thread, and permissions and the
        /// rights check run on the main thread. A project disposed before the fetch is answered
        /// false straight from the pool thread.
        /// </summary>
        public static void Request_RightChangesCheck(ralveto.Project project, Action<bool> answer)
        {
            if (project is BelbevikProject)
            {
                ClearProjectInfoCache();

                System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
                {
                    try
                    {
                        BelbevikProjectInfo projectInfo;

                        if (project.IsDisposed)
                        {
                            answer(false);
                            return;
                        }

                        ResultInfo res = BelbevikProject.GetHeader(project.GetProjectReference(), out projectInfo);
                        vim.MainThreadActions.Add(delegate()
                        {
                            // The disposed check is repeated here because the project can be
                            // disposed while the header request is in flight.
                            if (!res.IsOk || project.IsDisposed)
                            {
                                answer(false);
                                return;
                            }

                            // Permissions from the fresh header are applied before
                            // Prj4_RightChangesCheck runs, so the check sees them.
                            vim.Marker.api.SetPermissions(project.GetProjectReference(), projectInfo.Permisions, true);

                            bool result = ((BelbevikProject)project).Prj4_RightChangesCheck();

                            answer(result);
                        });
                    }
                    catch (Exception)
                    {
                        vim.MainThreadActions.Add(delegate()
                        {
                            answer(false);
                        });
                    }
                });
            }
            else
                answer(true);
        }


        #endregion

        #region Request_RightChangesRollback

        /// <summary>
        /// Same thread flow as the rights check, but without clearing the project info cache; a
        /// non-BelbevikProject gets ResultInfo.Ok at once. The rollback uses the fresh header, and
        /// a failed header fetch is passed on unchanged.
        /// </summary>
        public static void Request_RightChangesRollback(ralveto.Project project, Action<ResultInfo> answer)
        {
            if (project is BelbevikProject)
            {
                System.Threading.ThreadPool.QueueUserWorkItem((object _state) =>
                {
                    try
                    {
                        BelbevikProjectInfo projectInfo;

                        if (project.IsDisposed)
                        {
                            // Answered directly on the pool thread, not through
                            // vim.MainThreadActions.
                            answer(new ResultInfo(Result.ERR_CreateFail, null, null));
                            return;
                        }

                        ResultInfo res = BelbevikProject.GetHeader(project.GetProjectReference(), out projectInfo);
                        vim.MainThreadActions.Add(delegate()
                        {
                            if (!res.IsOk || project.IsDisposed)
                            {
                                answer(res);
                                return;
                            }

                            vim.Marker.api.SetPermissions(project.GetProjectReference(), projectInfo.Permisions, true);

                            ResultInfo result = ((BelbevikProject)project).Prj4_RightChangesRollback(projectInfo);
                            answer(result);
                        });
                    }
                    catch (Exception ex)
                    {
                        vim.MainThreadActions.Add(delegate()
                        {
                            answer(new ResultInfo(Result.ERR_CreateFail, null, ex));
                        });
                    }
                });
            }
            else
                answer(ResultInfo.Ok);
        }

#endregion

        #region PutProject4


        /// <summary>
        /// Commits the current project revision after three checks: a missing author gives
        /// ERR_CreateFail, empty params give NO_UPDATES_ON_SCENE, and an unchanged viewer branch
        /// gives BADPARAM. When no progress is given, a single-step progress named PutProject is
        /// used.
        /// </summary>
        static ResultInfo PutProject4(BelbevikProject project, string userComments, BelbevikProgressArgs progress = null, bool checkPermissions = true)
        {
            if (progress == null)
                progress = new BelbevikProgressArgs("PutProject", null, 0, 1, 1);

            if (string.IsNullOrEmpty(CurrentUser.Name))
            {
                ErrorMessage = "No author";
                return new ResultInfo(Result.ERR_CreateFail, ErrorMessage, null);
            }

            if (project.Params.Empty)
            {
                ErrorMessage = "no local copy (possible no checkout called)";
                return new ResultInfo(Result.NO_UPDATES_ON_SCENE, ErrorMessage, null);
            }

            if (! project.is_viewer_branch_changed()) {
				// revision NOT ADDED
                return new ResultInfo(Result.BADPARAM, null, null);
            }

            return project.commitV4(project.currentProjectRev, progress, checkPermissions);
        }
        #endregion

        #region ProjectNewV4

        /// <summary>
        /// First commit of a new project: new-project properties are written, then the current
        /// revision is committed. The author and change checks of PutProject4 are not made here.
        /// </summary>
        static ResultInfo PutNewProject4(BelbevikProject project, string userComments, BelbevikProgressArgs progress = null)
        {
            if (progress == null)
                progress = new BelbevikProgressArgs("PutNewProject", null, 0, 1, 1);

            ResultInfo result;

            result = project.updateNewProjectPropsV4();
            if (!result.IsOk)
                return result;

            result = project.commitV4(project.currentProjectRev, progress);

            return result;
        }
        #endregion

        #region helpers

        /// <summary>
        /// Polls every 10 ms while connected and the user state is not OK, with a deadline two
        /// minutes from the call. A cancel request returns Cancel. The deadline returns Cancel with
        /// a timeout message, and a lost connection returns NO_CONNECT. For example, a state that
        /// turns OK after 3 seconds returns Ok after about 300 polls.
        /// </summary>
        public static ResultInfo WaitUpdateUserCapsInfo(ralveto.ProgressAsyncInterface progress)
        {
            DateTime timeStart = DateTime.Now + new System.TimeSpan(0, 2, 0);
            while (Web.LastConnected && vim.UserInfo.CurrentUser.State != vim.UserInfo.UserState.OK)
            {
                if (progress != null && progress.isCancelRequest())
                    return new ResultInfo(Result.Cancel, null, null);
                if (DateTime.Now > timeStart)
                    return new ResultInfo(Result.Cancel, "WaitUpdateUserCapsInfo Timeout", null);
                System.Threading.Thread.Sleep(10);
            }

            if (!Web.LastConnected)
                return new ResultInfo(Result.NO_CONNECT, null, null);

            return ResultInfo.Ok;
        }

        #endregion
    }
}
