/*
 * Handles the current user's session and the fetching, syncing and listing of server projects.
 * RequestLogin and CreateTicket set up the current user and raise the login event.
 * RequestCheckTicket then starts RequestUpdateUserCapsInfo and an avatar fetch, and a successful
 * caps reply raises the ready event. Background work runs on the thread pool or through
 * Web.RequestTry and is handed back through MainThreadActions. Per-user state objects guarded by
 * locks drop duplicate requests, and drop replies that arrive after the current user has changed.
 * Update and UpdateAndCommit check the project version string, call UpdateProject4 and Commit, and
 * fold their progress into one range for the caller.
 */
using amazon.lib;
using amazon.lib.WebStorage;
using LitJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ralveto;
using ralveto.db;
using ProjectInfo = amazon.lib.WebStorage.ProjectInfo;
using User = amazon.lib.WebStorage.User;
using vim;
using amazon.lib.SNTP;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Raised by InvokeOnCurrentUserLogin after the project list has been told about the login.
        /// The Invoke methods call the multicast delegate inside try/catch, so an exception in one
        /// subscriber is swallowed and the subscribers after it are not called.
        /// </summary>
        public static event Action OnCurrentUserLogin;
        public static event Action OnCurrentUserAvatar;
        /// <summary>
        /// Raised by InvokeOnCurrentUserReady. The caps refresh in this class calls that method
        /// only after a successful regionServices reply, so subscribers can read
        /// UserInfo.CurrentUser.Caps.
        /// </summary>
        public static event Action OnCurrentUserReady;
        /// <summary>
        /// The bool is the doesErrorHappen flag. RequestCheckTicket passes true when the server
        /// answers NO_CURRENT_CREDENTIALS.
        /// </summary>
        public static event Action<bool> OnCurrentUserLogout;
        /// <summary>
        /// Unlike the other events, InvokeOnCurrentUserDataChanged raises this one without a
        /// try/catch, so a subscriber's exception reaches whoever invoked it.
        /// </summary>
        public static event Action<UserDataInfo> OnCurrentUserDataChanged;

        internal static void InvokeOnCurrentUserLogin()
        {
            // The project list is updated before subscribers run, so handlers of
            // OnCurrentUserLogin see the list already switched to the new user.
            projectsListDoUserLogin();

            if (OnCurrentUserLogin != null)
            {
                try
                {
                    OnCurrentUserLogin();
                }
                catch
                {
                }
            }
        }

        internal static void InvokeOnCurrentUserAvatar()
        {
            if (OnCurrentUserAvatar != null)
            {
                try
                {
                    OnCurrentUserAvatar();
                }
                catch
                {
                }
            }
        }

        internal static void InvokeOnCurrentUserReady()
        {
            // SNTP and the account manager are notified before the public event, so subscribers to
            // OnCurrentUserReady run after both have reacted to the established connection.
            SNTPClient.OnConnectionEstablished();
            AccountManager.OnConnectionEstablished();

            // after sntp synced!
            if (OnCurrentUserReady != null)
            {
                try
                {
                    OnCurrentUserReady();
                }
                catch
                {
                }
            }
        }

        internal static void InvokeOnCurrentUserLogout(bool doesErrorHappen)
        {
            // Internal state is torn down first: the project list, then the account manager with
            // the same error flag. Only after that are outside subscribers notified.
            projectsListDoUserLogout();
            AccountManager.OnCurrentUserLogout(doesErrorHappen);

            if (OnCurrentUserLogout != null)
            {
                try
                {
                    OnCurrentUserLogout(doesErrorHappen);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// On success, fetches the current user's licenses and stores them on that user. The
        /// callback receives only the Result code; the message text in ResultInfo is dropped.
        /// </summary>
        public static void UpdateUserLicensesAsync(Action<Result> callback)
        {
            if (UserInfo.CurrentUser == null)
            {
                // With no current user the callback is called at once on the calling thread. Every
                // other path delivers it through MainThreadActions.
                if (callback != null)
                {
                    callback(Result.NO_CURRENT_CREDENTIALS);
                }
                return;
            }

            // The user is captured now so that a reply arriving after a logout or relogin is not
            // applied to a different user.
            UserInfo usr = UserInfo.CurrentUser;
            Action<ResultInfo, JsonData, bool> doUpdateLicenses = (resInfo, data, _) =>
            {
                try
                {
                    if (resInfo.IsOk)
                    {
                        // Reference comparison: licenses are applied only when the captured user
                        // object is still current. Otherwise the reply is turned into
                        // NOT_CONNECTED, with a message saying whether another user is logged in
                        // or nobody is.
                        if (UserInfo.CurrentUser == usr)
                        {
                            UserInfo.CurrentUser.SetLicenses(data);
                        }
                        else
                        {
                            resInfo = new ResultInfo(Result.NOT_CONNECTED, UserInfo.CurrentUser != null ? "User relogin" : "User logout");
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from SetLicenses or the comparison becomes a ResultInfo here,
                    // so the finally block still reports a result instead of losing the callback.
                    resInfo = ProcessAsyncExceptonInfo(e);
                }
                finally
                {
                    if (callback != null)
                    {
                        // Runs in finally, so the callback is posted once on every path: success,
                        // a different user, a failed request or an exception.
                        MainThreadActions.Add(() => callback(resInfo.res));
                    }
                }
            };
            // The third lambda argument from RequestTry is ignored.
            Web.RequestTry(Web.Methods.userLicenses, doUpdateLicenses);
        }

        /// <summary>
        /// Points WebStorage.Client at the storage server for a project in the given region. It
        /// needs a current user; the code dereferences it without a null check.
        /// </summary>
        internal static void ApplyEndpoint_v4(string region, JsonData data = null)
        {
            var usr = UserInfo.CurrentUser;
            var server = usr.ServerStorage;
            // When the user has no ServerRegion, or the region matches, the user's own
            // ServerStorage is used as is. Only a mismatch needs the storage block from the
            // credential data.
            if (usr.ServerRegion != null && usr.ServerRegion.id != region)
            {
                Log.Write("ApplyEndpoint_v4: User region [{0}] differs form project region [{1}]", usr.ServerRegion.id, region);
                // trying to get region data
                ApplicationException exc = null;
                // Both failure cases build an ApplicationException and throw it once below, so the
                // caller gets an exception rather than a silently wrong endpoint.
                if (data != null)
                {
                    JsonData s;
                    if (data.TryGetValue("storage", out s))
                    {
                        server = JsonMapper.ToObject<UserInfo.ServerInfo>(s.ToJson());
                    }
                    else
                    {
                        exc = new ApplicationException("No storage data in credential data");
                    }

                }
                else
                {
                    exc = new ApplicationException("No credential data");
                }
                if (exc != null)
                {
                    throw exc;
                }
            }
            string host = server.host;
            // Example: host "h" with port 8080 becomes "h:8080". Port 80 or 443 leaves the host
            // bare.
            if (server.port != 80 && server.port != 443)
            {
                host += ":" + server.port;
            }
            // When the host string lacks the protocol prefix, UriBuilder builds a full URI from
            // protocol, server.host and port. That replaces the host:port string built just above.
            if (!host.StartsWith(server.protocol))
            {
                UriBuilder uri = new UriBuilder(server.protocol, server.host, server.port);
                host = uri.ToString();
            }
            // The bucket name is derived from the server info with the "projects" key and stored
            // together with the host in the shared client settings.
            WebStorage.Client.settings.set(host, server.GetBucketName("projects"));
        }

        /// <summary>
        /// Refreshes the current user's service caps in the background and, on success, raises the
        /// ready event. It does nothing when offline, in share-online-mirror mode, or with no user
        /// or an anonymous one.
        /// </summary>
        internal static void RequestUpdateUserCapsInfo()
        {
            if (Web.LastConnected)
            {
                if (!Web.ShareOnlineMirror.HasValue || !Web.ShareOnlineMirror.Value)
                {
                    if (UserInfo.CurrentUser != null && UserInfo.CurrentUser.State != UserInfo.UserState.Anonymous)
                    {
                        lock (requestUpdateUserCapsInfoLock)
                        {
                            // Deduplication: while a request for the same user object is pending,
                            // further calls return at once. A new user replaces the pending state,
                            // and the older reply is then dropped as stale.
                            if (requestUpdateUserCapsInfoState != null && requestUpdateUserCapsInfoState.user == UserInfo.CurrentUser)
                            {
                                return;
                            }
                            requestUpdateUserCapsInfoState = new RequestCheckState
                            {
                                user = UserInfo.CurrentUser
                            };
                            // The state object is passed to the worker, so the main-thread step
                            // can check that its own request is still the current one.
                            ThreadPool.QueueUserWorkItem(_state =>
                            {

                                JsonData data = null;
                                ResultInfo resInfo = Try(() =>
                                {
                                    ResultInfo res;
                                    data = Web.Request(Web.Methods.regionServices, out res);
                                    return res;
                                }, "RequestUpdateUserCaps");
                                MainThreadActions.Add(() =>
                                {
                                    // After a logout the reply is ignored before the lock is
                                    // taken.
                                    if (UserInfo.CurrentUser == null || UserInfo.CurrentUser.State == UserInfo.UserState.Anonymous)
                                    {
                                        // post log out!
                                        return;
                                    }
                                    var state = _state as RequestCheckState;
                                    lock (requestUpdateUserCapsInfoLock)
                                    {
                                        // A newer request has replaced this one, so this reply is
                                        // stale and the newer one will handle the result.
                                        if (requestUpdateUserCapsInfoState != state)
                                        {
                                            return;
                                        }
                                        // The pending slot is cleared before the user check, so a
                                        // later call can start a new request even when this reply
                                        // is discarded.
                                        requestUpdateUserCapsInfoState = null;
                                        if (state.user != UserInfo.CurrentUser)
                                        {
                                            return;
                                        }
                                    }
                                    if (resInfo.IsOk)
                                    {
                                        UserInfo.CurrentUser.UpdateCaps_v4(data);
                                        Log.Write("Services : {0}", JsonMapper.ToJson(data));
                                        try
                                        {
                                            // A failure to persist the caps is only logged. The
                                            // ready event below still fires with the caps already
                                            // updated in memory.
                                            ralveto.Utils.WriteUserCapsFunc(UserInfo.CurrentUser.Caps);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write("ERROR at WriteUserCapsFunc : {0}", e.Message);
                                        }
                                        InvokeOnCurrentUserReady();
                                    }
                                    else
                                    {
                                        if (Web.LastConnected)
                                        {
                                            // On failure, a retry of the whole method is queued,
                                            // but only while the web layer still reports a
                                            // connection. Offline, the retry chain stops until
                                            // something calls the method again.
                                            MainThreadActions.Add(10, () => RequestUpdateUserCapsInfo());
                                        }
                                    }
                                });
                            }, requestUpdateUserCapsInfoState);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The version check is an ordinal-style string comparison with "v4.00". A project below
        /// that version is not synced, yet true and OK are still returned. Any non-BelbevikProject
        /// is rejected and ErrorMessage is set.
        /// </summary>
        private static bool UpdateAndCommit(Project project, out ResultInfo res, bool sendStats, ProgressAsyncInterface progress, bool checkPermissions = true)
        {
            // Set before the type check, so the statistics flag changes even when the sync is
            // rejected.
            SendStatistics = sendStats;

            var newProject = project as BelbevikProject;
            if (newProject == null)
            {
                // wrong project type
                res = new ResultInfo(Result.INTERNAL_ERROR, "Can't synchronize local project!");
                ErrorMessage = "Can't synchronize local project!";
                return false;
            }
            else
            {
                // Example: project version "v4.10" compares at or above "v4.00" and is synced.
                // "v3.50" compares below it and falls through to the OK return without any network
                // work.
                if (string.Compare(project.Params.version, "v4.00") >= 0)
                {
                    return UpdateAndCommit4(newProject, out res, progress, checkPermissions);
                }
                res = new ResultInfo(Result.OK);
                return true;
            }
        }

        /// <summary>
        /// Refreshes the project from the server and, when it has local viewer-branch changes,
        /// commits them and refreshes again. Returns true only when every step run succeeded.
        /// </summary>
        private static bool UpdateAndCommit4(BelbevikProject belbevikProject, out ResultInfo res, ProgressAsyncInterface progressAsync, bool checkPermissions = true)
        {
            // Whether a commit is needed decides how the progress range is split: with a commit
            // the first refresh uses 0–0.1, the commit 0.1–1.0 and the final refresh 0.9–1.0;
            // without one the single refresh uses 0–1.
            bool commit = belbevikProject.is_viewer_branch_changed();
            BelbevikProgressArgs belbevikProgress = null;
            ProgressAsyncInterface progressUpdate = new ProgressAsync(prs =>
            {
                var v = ScoreCounter.GetScoreInfo();
                if (v != null)
                {
                    progressAsync.setOperation((int)v.operation, v.transferredBytes, v.totalBytes);
                }
                string msg;
                var fl = prs.Get(out msg);
                // Example with a commit pending: an update fraction of 0.5 is shown as 0.05.
                // Without one it is shown as 0.5.
                progressAsync.set(commit ? fl * 0.1f : fl, msg);
            });
            // Before the commit starts, belbevikProgress is null and cancelling stops the update
            // reporter. After the commit starts, cancelling sets the shared static
            // BelbevikProgressArgs.Canceled flag that the commit reads.
            Action cancelHandler = () =>
            {
                if (belbevikProgress == null)
                {
                    progressUpdate.CancelRequest();
                }
                else
                {
                    BelbevikProgressArgs.Canceled = true;
                }
            };
            progressAsync.AddCancelRequestListener(cancelHandler);
            // The static cancel flag is reset before the first update, so a cancel left over from
            // an earlier sync does not abort this one.
            BelbevikProgressArgs.Canceled = false;
            ResultInfo resInfo;
            UpdateProject4(belbevikProject.GetProjectReference(), out resInfo, belbevikProject, false, progressUpdate);
            // A cancel during the update wins over whatever result UpdateProject4 reported.
            if (BelbevikProgressArgs.Canceled)
            {
                resInfo = new ResultInfo(Result.CANCELED);
            }
            var ok = resInfo.IsOk;
            res = resInfo;
            // Codes that compare below Result.OK are treated as failures, and CANCELED is checked
            // on its own. In both cases the cancel listener is removed before the early return, so
            // it does not outlive this call.
            if (res.res < Result.OK || res.res == Result.CANCELED)
            {
                progressAsync.RemCancelRequestListener(cancelHandler);
                return false;
            }
            if (commit)
            {
                // Once belbevikProgress is non-null, cancelHandler switches from cancelling the
                // update reporter to setting BelbevikProgressArgs.Canceled.
                belbevikProgress = new BelbevikProgressArgs("Sync", null, 0.0f, 1.0f, 1.0f);
                EventHandler<BelbevikProgressArgs> progressHandler = (obj, args) =>
                {
                    var v = ScoreCounter.GetScoreInfo();
                    if (v != null)
                    {
                        progressAsync.setOperation((int)v.operation, v.transferredBytes, v.totalBytes);
                    }
                    // Example: a commit progress value of 0.5 is shown as 0.1 + 0.45 = 0.55.
                    progressAsync.set(0.1f + args.Value * 0.9f);
                };
                // The handler is attached only for the duration of the Commit call and detached
                // right after it, so later commits do not drive this caller's progress.
                progressCallback += progressHandler;
                var resCommitInfo = Commit(null, false, "", null, belbevikProject, null, belbevikProgress, checkPermissions);
                res = resCommitInfo;
                ok = resCommitInfo.IsOk;
                progressCallback -= progressHandler;
                // The listener is removed after the commit and added again before the final
                // refresh, so a cancel in between reaches nothing.
                progressAsync.RemCancelRequestListener(cancelHandler);
                if (resCommitInfo.IsOk)
                {
                    // A new reporter for the final refresh maps its fraction into 0.9–1.0.
                    // Example: 0.5 becomes 0.95.
                    progressUpdate = new ProgressAsync(prs =>
                    {
                        var v = ScoreCounter.GetScoreInfo();
                        if (v != null)
                        {
                            progressAsync.setOperation((int)v.operation, v.transferredBytes, v.totalBytes);
                        }
                        string msg;
                        var fl = prs.Get(out msg);
                        progressAsync.set(0.9f + fl * 0.1f, msg);
                    });
                    progressAsync.AddCancelRequestListener(cancelHandler);
                    UpdateProject4(belbevikProject.GetProjectReference(), out resInfo, belbevikProject, false, progressUpdate);
                    if (BelbevikProgressArgs.Canceled)
                    {
                        resInfo = new ResultInfo(Result.CANCELED);
                    }
                    progressAsync.RemCancelRequestListener(cancelHandler);
                    // ok stays true only when the refresh after the commit also succeeded. res
                    // carries the refresh result.
                    ok = ok && resInfo.IsOk;
                    res = resInfo;
                }
            }
            return ok;
        }

        /// <summary>
        /// Same as ListProjects but reduces the ResultInfo to its Result code for callers that only
        /// need the code.
        /// </summary>
        internal static ICollection<ProjectInfo> ListProjectsRes(ITicket ticket, int page, int commentsAtPage, out Result res, out int total, bool hideBadProjects)
        {
            ResultInfo resInfo;
            int tot;
            var lst = ListProjects(ticket, page, commentsAtPage, out resInfo, out tot, hideBadProjects);
            res = resInfo.res;
            total = tot;
            return lst;
        }

        /// <summary>
        /// Fetches one page of projects asynchronously. The answer is always posted to the main
        /// thread with the result, the parsed list and the server's total count.
        /// </summary>
        public static void RequestListProjects(int page, int limit, bool hideBadProjects, Action<ResultInfo, ICollection<ProjectInfo>, int> answer)
        {
            // Wraps the caller's answer so that every exit path below, whether error, parse
            // failure or success, is delivered through MainThreadActions.
            var doAnswer = new Action<ResultInfo, ICollection<ProjectInfo>, int>((resInfo, lst, total) =>
            {
                if (answer != null)
                {
                    MainThreadActions.Add(() => answer(resInfo, lst, total));
                }
            });
            Web.RequestTry(Web.Methods.projectGetList, (resInfo, data, CompletedSynchronously) =>
            {
                List<ProjectInfo> lst = new List<ProjectInfo>();
                // A failed request or an empty body yields an empty list and a total of 0, with
                // the original ResultInfo.
                if (!resInfo.IsOk || data == null)
                {
                    Log.Write("RequestListProjects.error result: {0}, data == null", resInfo.ToString());
                    doAnswer(resInfo, lst, 0);
                    return;
                }

                try
                {
                    // "count" is the server's total across all pages, not the size of this page.
                    var total = data["count"].GetInt();
                    data = data["data"];
                    if (!data.IsArray)
                    {
                        string ss = "listProject returns non-array";
                        Log.Write("RequestListProjects.error: {0}", ss);
                        doAnswer(new ResultInfo(Result.INTERNAL_ERROR, ss), lst, 0);
                        return;
                    }
                    Log.Write("RequestListProjects: Page {0}, found projects: {1}", page, data.Count);
                    foreach (JsonData r in data)
                    {
                        var revision = r["revision"];
                        var bucket = r["id"];
                        var projectName = r["title"];
                        // With hideBadProjects, rows lacking a revision or an id are skipped. They
                        // still count toward the server total.
                        if (hideBadProjects && (revision == null || bucket == null))
                        {
                            continue;
                        }
                        // revision starts at -1 and stays there unless the revision block has both
                        // "size" and "number".
                        var project = new ProjectInfo(null)
                        {
                            name = (String)projectName,
                            revision = -1
                        };
                        r.TryGetValue("uuid", out project.uuid);
                        r.TryGetValue("archived", out project.archived);
                        r.TryGetValue("frozen", out project.suspended);
                        // bucketName comes from the row's "id", which is also what hideBadProjects
                        // requires.
                        project.bucketName = bucket.ToString();

                        var tmp = r["accessLevel"];
                        if (tmp != null)
                        {
                            project.access = (int)tmp;
                        }

                        JsonData sizeData = null;
                        if (revision != null)
                        {
                            // "size" is read before "number", so a revision without "size" throws
                            // here and leaves revision at -1 even when "number" exists.
                            try
                            {
                                sizeData = revision["size"];
                                project.revision = (int)revision["number"];
                            }
                            catch (KeyNotFoundException)
                            {
                                // old revision
                            }
                            string desc;
                            if (revision.TryGetValue("description", out desc))
                            {
                                RevisionDesc rd;
                                if (BelbevikProject.readParamsFromDesc(desc, out rd))
                                {
                                    // viewerOnly is true when the description's viewer revision is
                                    // ahead of its vimed revision. Example: viewerRevision 5 and
                                    // vimedRevision 3 give true; 3 and 3 give false.
                                    project.viewerOnly = (rd.viewerRevision > rd.vimedRevision);
                                }
                            }
                        }
                        var owner = r["owner"];
                        if (owner != null)
                        {
                            project.author = (String)owner["fullname"];
                        }
                        string size_str = sizeData != null ? sizeData.ToString() : "0";
                        // long.TryParse leaves 0 in size when the text is not a number. Example:
                        // "1024" gives 1024, "abc" gives 0.
                        long.TryParse(size_str, out project.size);

                        project.date = getDate(r["updated"]);
                        // Preview fields are optional: a failure while reading them is swallowed,
                        // and if it happens after previewLink is set, smallPreviewLink stays null.
                        try
                        {
                            JsonData pr = r["preview"];
                            project.previewLink = pr != null ? (String)pr : null;
                            project.smallPreviewLink = null;
                            pr = r["smallPreview"];
                            if (pr != null)
                            {
                                project.smallPreviewLink = (String)pr;
                            }
                        }
                        catch
                        {
                            // ignored
                        }
                        try
                        {
                            // When "created" cannot be read, the creation date falls back to the
                            // update date parsed above.
                            project.created = getDate(r["created"]);
                        }
                        catch
                        {
                            project.created = project.date;
                        }
                        bool isLocal;
                        r.TryGetValue("isLocal", out isLocal);
                        if (isLocal)
                        {
                            // localPath is read only when the row says isLocal.
                            r.TryGetValue("localPath", out project.localStorage);
                        }
                        {
                            // Each permission flag is set only when its key exists. Any nonzero
                            // value enables it (example: 2 gives true, 0 gives false); a missing
                            // key leaves the ProjectInfo default.
                            int vv;
                            if (r.TryGetValue("deleteProject", out vv))
                            {
                                project.enableDelete = vv != 0;
                            }
                            if (r.TryGetValue("archiveProject", out vv))
                            {
                                project.enableArchive = vv != 0;
                            }
                            if (r.TryGetValue("shareProject", out vv))
                            {
                                project.enableShare = vv != 0;
                            }
                        }
                        lst.Add(project);
                    }
                    doAnswer(resInfo, lst, total);
                    return;
                }
                catch (Exception e)
                {
                    Log.Write("RequestListProjects.error: {0}", e.ToString());
                    // Any parse exception reports INTERNAL_ERROR with a total of 0. The list
                    // passed on may already hold the rows parsed before the failure.
                    doAnswer(new ResultInfo(Result.INTERNAL_ERROR, "Error parse project list", e), lst, 0);
                    return;
                }
            }, "page", page.ToString(), "limit", limit.ToString());
        }

        /// <summary>
        /// Synchronous counterpart of RequestListProjects. It applies the same per-row parsing
        /// rules and the same hideBadProjects filter, and returns the page list with the total
        /// count set through the out parameter.
        /// </summary>
        public static ICollection<ProjectInfo> ListProjects(ITicket ticket, int page, int commentsAtPage, out ResultInfo res, out int total, bool hideBadProjects = true)
        {
            ICollection<ProjectInfo> lst = null;
            // ErrorMessage is cleared on entry, so after the call it only holds text set by this
            // call, here the non-array case.
            ErrorMessage = String.Empty;
            // A null ticket returns null and total 0 with NO_CURRENT_CREDENTIALS; no request is
            // made.
            if (ticket == null)
            {
                res = new ResultInfo(Result.NO_CURRENT_CREDENTIALS);
                total = 0;
                return null;
            }
            int total1 = 0;
            res = Try(() =>
            {
                // The list is created inside the Try delegate, so once the delegate runs the
                // method returns a list, even an empty or partly filled one, and not null.
                lst = new List<ProjectInfo>();
                User user;
                // The user is fetched first. A failure there ends the call before the project
                // request, and a null user is logged under the literal "anonimous".
                ResultInfo res2 = User.GetUser(out user, false, null);
                if (res2.res < Result.OK)
                {
                    return res2;
                }
                AddLogEntry(user != null ? user.Name : "anonimous", "listprojects");
                JsonData data = Web.Request(Web.Methods.projectGetList, out res2, "page", page.ToString(), "limit", commentsAtPage.ToString());
                if (res2.res < Result.OK)
                {
                    return res2;
                }
                // total1 is written from inside the delegate and copied to the out parameter after
                // Try returns, since out parameters cannot be assigned inside a lambda.
                total1 = data["count"].GetInt();
                data = data["data"];
                Log.Write("Found projects: {0}, result = {1}", data != null ? data.Count : -1, res2);
                if (!data.IsArray)
                {
                    string ss = "listProject returns non-array";
                    ErrorMessage = ss;
                    return new ResultInfo(Result.INTERNAL_ERROR, ss);
                }
                foreach (JsonData r in data)
                {
                    var revision = r["revision"];
                    var bucket = r["id"];
                    var projectName = r["title"];

                    if (hideBadProjects && (revision == null || bucket == null))
                    {
                        continue;
                    }

                    var project = new ProjectInfo(null)
                    {
                        name = (String)projectName,
                        revision = -1
                    };
                    r.TryGetValue("uuid", out project.uuid);
                    r.TryGetValue("archived", out project.archived);
                    r.TryGetValue("frozen", out project.suspended);
                    project.bucketName = bucket.ToString();

                    var tmp = r["accessLevel"];
                    if (tmp != null)
                    {
                        project.access = (int)tmp;
                    }

                    JsonData sizeData = null;
                    if (revision != null)
                    {
                        try
                        {
                            sizeData = revision["size"];
                            // As in RequestListProjects, a missing "size" skips reading "number"
                            // and revision stays -1.
                            project.revision = (int)revision["number"];
                        }
                        catch (KeyNotFoundException)
                        {
                            // old revision
                        }
                        string desc;
                        if (revision.TryGetValue("description", out desc))
                        {
                            RevisionDesc rd;
                            if (BelbevikProject.readParamsFromDesc(desc, out rd))
                            {
                                project.viewerOnly = (rd.viewerRevision > rd.vimedRevision);
                            }
                        }
                    }
                    var owner = r["owner"];
                    if (owner != null)
                    {
                        project.author = (String)owner["fullname"];
                    }
                    string size_str = sizeData != null ? sizeData.ToString() : "0";
                    long.TryParse(size_str, out project.size);

                    project.date = getDate(r["updated"]);
                    try
                    {
                        JsonData pr = r["preview"];
                        project.previewLink = pr != null ? (String)pr : null;
                        project.smallPreviewLink = null;
                        pr = r["smallPreview"];
                        if (pr != null)
                        {
                            project.smallPreviewLink = (String)pr;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                    try
                    {
                        project.created = getDate(r["created"]);
                    }
                    catch
                    {
                        project.created = project.date;
                    }
                    bool isLocal;
                    r.TryGetValue("isLocal", out isLocal);
                    if (isLocal)
                    {
                        r.TryGetValue("localPath", out project.localStorage);
                    }
                    {
                        int vv;
                        if (r.TryGetValue("deleteProject", out vv))
                        {
                            project.enableDelete = vv != 0;
                        }
                        if (r.TryGetValue("archiveProject", out vv))
                        {
                            project.enableArchive = vv != 0;
                        }
                        if (r.TryGetValue("shareProject", out vv))
                        {
                            project.enableShare = vv != 0;
                        }
                    }
                    lst.Add(project);
                }
                // On success the request's own ResultInfo is returned, not a fresh OK.
                return res2;
            }, "ListProjects : page " + page);
            total = total1;
            return lst;
        }

        public static void ClearProjectInfoCache()
        {
            BelbevikProject.ClearProjectInfoCache();
        }

        /// <summary>
        /// Loads a project through its header and UpdateProject4. When revision is not -1, it also
        /// checks that the requested revision exists and is at least "v4.00". Every path that
        /// rejects a loaded project disposes it before returning null.
        /// </summary>
        public static Project Update(ProjectReference reference, out ResultInfo res, out bool projectUpdated, bool sendStats, int revision, ProgressAsyncInterface progress = null, bool onlyOpen = false)
        {
            projectUpdated = false;
            BelbevikProjectInfo header;
            try
            {
                // A non-OK header result or an exception while reading it ends the call with null
                // before any progress or statistics state changes.
                res = BelbevikProject.GetHeader(reference, out header);
                if (res.res != Result.OK)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                res = processUnknownExceptionInfo(e, e.Message);
                return null;
            }
            SendStatistics = sendStats;
            if (progress == null)
            {
                // A no-op reporter stands in when the caller passes none, so the code below can
                // call progress without null checks.
                progress = new ProgressAsync(prs => {});
            }
            if (string.Compare(header.revision.desc.projectVersion, "v4.00") >= 0)
            {
                progress.setOperation((int)EnumOperation.READ, 0, 0);
                var prj = Update4(reference, out res, out projectUpdated, progress, onlyOpen, revision);
                // With revision -1, or when the update failed, the project from Update4 is
                // returned as is; no revision lookup is done.
                if (!res.IsOk || revision == -1)
                {
                    return prj;
                }
                var revisions = prj.Prj4_GetListRevisions();
                if (revisions == null)
                {
                    prj.Dispose();
                    res = new ResultInfo(Result.MODEL_NOT_LOADED, null);
                    return null;
                }
                ProjectRev rev = null;
                // Linear search by revision number. Example: with revisions 1, 2, 3 and revision
                // 2, the second entry is chosen; with revision 7, none matches and
                // REVISION_NOT_FOUND follows.
                foreach (var r in revisions)
                {
                    if (r.number == revision)
                    {
                        rev = r;
                        break;
                    }
                }
                if (rev == null)
                {
                    prj.Dispose();
                    res = new ResultInfo(Result.REVISION_NOT_FOUND, string.Format("Revision {0} not found", revision));
                    return null;
                }
                // The header passed the version check, but each revision carries its own
                // project_version, so an older revision of a v4 project is rejected here.
                if (string.Compare(rev.project_version, "v4.00") >= 0)
                {
                    return prj;
                }
                prj.Dispose();
                res = new ResultInfo(Result.INCORRECT_VERSION, string.Format("Not supported project version: {0}", rev.project_version));
                return null;

            }
            else
            {
                res = new ResultInfo(Result.INCORRECT_VERSION, string.Format("Not supported project version: {0}", header.revision.desc.projectVersion));
                return null;
            }
        }

        /// <summary>
        /// Wraps UpdateProject4 and reports through projectUpdated whether it succeeded. The
        /// project object is returned whether or not the update succeeded.
        /// </summary>
        private static Project Update4(ProjectReference reference, out ResultInfo res, out bool projectUpdated, ProgressAsyncInterface progress, bool onlyOpen = false, int revizion = -1)
        {
            // This placeholder is overwritten by the update result two lines below; it only
            // satisfies the out-parameter rule.
            res = new ResultInfo(Result.INTERNAL_ERROR);
            ResultInfo resUpdate;
            var belbevikProject = UpdateProject4(reference, out resUpdate, null, true, progress, onlyOpen, revizion);
            res = resUpdate;
            if (res.res < Result.OK)
            {
                projectUpdated = false;
                return belbevikProject;
            }
            // CANCELED is checked separately from the below-OK failures, so a cancel also reports
            // projectUpdated false.
            if (res.res == Result.CANCELED)
            {
                // cancelled
                projectUpdated = false;
                return belbevikProject;
            }
            projectUpdated = resUpdate.IsOk;
            return belbevikProject;
        }

        /// <summary>
        /// Checks the current ticket with the server in the background. The outcome decides between
        /// retrying, logging out, or refreshing caps and the avatar.
        /// </summary>
        public static void RequestCheckTicket()
        {
            if (Web.LastConnected && UserInfo.CurrentUser != null)
            {
                // In share-online-mirror mode the check is handed to the mirror's delegate. When
                // none is set, nothing happens.
                if (Web.ShareOnlineMirror.HasValue && Web.ShareOnlineMirror.Value)
                {
                    if (Web.sharedOnlineForceCheckTicketDelegate != null)
                    {
                        Web.sharedOnlineForceCheckTicketDelegate();
                    }
                }
                else
                {
                    lock (requestCheckTicketLock)
                    {
                        // Same per-user deduplication as RequestUpdateUserCapsInfo: a pending
                        // check for the same user makes later calls return at once.
                        if (requestCheckTicketState != null && requestCheckTicketState.user == UserInfo.CurrentUser)
                        {
                            return;
                        }
                        requestCheckTicketState = new RequestCheckState()
                        {
                            user = UserInfo.CurrentUser
                        };
                        ThreadPool.QueueUserWorkItem(_state =>
                        {
                            ResultInfo resInfo = Try(() =>
                            {
                                ResultInfo res;
                                Web.Request(Web.Methods.userAuthCheck, out res);
                                return res;
                            }, "CheckTicket");
                            MainThreadActions.Add(() =>
                            {
                                var state = _state as RequestCheckState;
                                lock (requestCheckTicketLock)
                                {
                                    if (requestCheckTicketState != state)
                                    {
                                        return;
                                    }
                                    // The slot is cleared before the user check, so a stale reply
                                    // for an earlier user still frees the way for a new check.
                                    requestCheckTicketState = null;
                                    if (state.user != UserInfo.CurrentUser)
                                    {
                                        return;
                                    }
                                }
                                Result res = resInfo.res;
                                switch (res)
                                {
                                    // TIMEOUT and INCORRECT_TICKET are treated as transient and
                                    // the check is queued again, but only while the web layer
                                    // reports a connection.
                                    case Result.TIMEOUT:
                                    case Result.INCORRECT_TICKET:
                                        {
                                            if (Web.LastConnected)
                                            {
                                                MainThreadActions.Add(10, () => RequestCheckTicket());
                                            }
                                            break;
                                        }
                                    // The server no longer accepts the credentials: the current
                                    // user is cleared before the logout event, which receives true
                                    // as its error flag.
                                    case Result.NO_CURRENT_CREDENTIALS:
                                        {
                                            // post log out
                                            UserInfo.CurrentUser = null;
                                            InvokeOnCurrentUserLogout(true);
                                            break;
                                        }
                                    // Every other result, not only OK, starts the caps refresh and
                                    // the avatar fetch.
                                    default:
                                        {
                                            RequestUpdateUserCapsInfo();
                                            // Защита от блокировки - выполняется параллельно [in parallel]
                                            ThreadPool.QueueUserWorkItem(_user =>
                                            {
                                                // The user object captured at queue time is compared
                                                // again here and once more on the main thread, so an
                                                // avatar fetched for a user who has since logged out
                                                // is not applied to the next one.
                                                if (_user == UserInfo.CurrentUser)
                                                {
                                                    string avatar = null;
                                                    string user_uid = null;
                                                    var resAvatar = Try(() =>
                                                    {
                                                        return Web.GetAvatar(out avatar, out user_uid);
                                                    }, "GetAvatarAndUser");

                                                    MainThreadActions.Add(() =>
                                                    {
                                                        if (_user == UserInfo.CurrentUser && resAvatar.IsOk)
                                                        {
                                                            UserInfo.CurrentUser.UpdateAvatar(avatar);
                                                            UserInfo.CurrentUser.UpdateUuid(user_uid);
                                                            InvokeOnCurrentUserAvatar();
                                                        }
                                                    });
                                                }
                                            }, UserInfo.CurrentUser);
                                        }
                                        break;
                                }
                            });
                        }, requestCheckTicketState);
                    }
                }
            }
        }

        /// <summary>
        /// Logs in with a name and password and reports the result, and possibly a region changed
        /// by the server, through answer. Except for an empty user name, answer is called on the
        /// main thread.
        /// </summary>
        public static void RequestLogin(string userName, char[] password, ServerNode region, bool rememberMy, Action<ServerNode, ResultInfo> answer)
        {
            if (string.IsNullOrEmpty(userName))
            {
                Log.Write("ERROR at Login : userName is null");
                // An empty user name is answered at once on the calling thread, without any
                // request.
                answer(region, new ResultInfo(Result.REVISION_NOT_FOUND));
            }
            else
            {
                // Mirror mode hands the whole login to the mirror's delegate. Without a delegate
                // the local login path below runs.
                if (Web.ShareOnlineMirror.HasValue && Web.ShareOnlineMirror.Value && sharedOnlineLoginDelegate != null)
                {
                    sharedOnlineLoginDelegate(userName, password, region, rememberMy, answer);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(_state =>
                    {
                        // The user name is lowercased before logging and authentication, so names
                        // differing only in case reach the server in the same form.
                        userName = userName.ToLowerInvariant();
                        Start(userName, "login");
                        ITicket ticket = null;
                        var region2 = region;
                        ResultInfo resInfo = Try(() =>
                        {
                            ResultInfo rr;
                            // The auth call can replace region2 through ref. Because the lambda
                            // runs inside Try, the copy is assigned back to region after Try
                            // returns.
                            ticket = Web.GetAuthTicket(userName, password, ref region2, out rr);
                            if (rr.res != Result.OK)
                            {
                                return rr;
                            }
                            // An OK result without a ticket is turned into INCORRECT_AUTH, so
                            // answer never gets OK without a ticket having been issued.
                            if (ticket == null)
                            {
                                return new ResultInfo(Result.INCORRECT_AUTH);
                            }
                            return rr;
                        }, "Login", 1);
                        region = region2;
                        MainThreadActions.Add(() =>
                        {
                            // Only a fully OK result raises the login event and starts the caps
                            // refresh. answer is called in every case, after those steps.
                            if (resInfo.res == Result.OK)
                            {
                                InvokeOnCurrentUserLogin();
                                RequestUpdateUserCapsInfo();
                            }
                            answer(region, resInfo);
                        });
                    });
                }
            }
        }

        internal static void InvokeOnCurrentUserDataChanged(UserDataInfo ud)
        {
            if (OnCurrentUserDataChanged != null)
            {
                OnCurrentUserDataChanged(ud);
            }
        }

        /// <summary>
        /// Convenience overload that drops the detailed result.
        /// </summary>
        public static ITicket CreateTicket(string ticketValue, string email, ServerNode region, bool check = true)
        {
            ResultInfo resInfo;
            return CreateTicket(ticketValue, email, region, out resInfo, check);
        }

        /// <summary>
        /// Signs in from an existing ticket string: validates it, switches the web layer to the
        /// region, then makes it the current user and starts a ticket check in the background.
        /// </summary>
        public static ITicket CreateTicket(string ticketValue, string email, ServerNode region, out ResultInfo resInfo, bool check = true)
        {
            // Starts as INTERNAL_ERROR, so each early null return below reports that code unless
            // it sets another one.
            resInfo = new ResultInfo(Result.INTERNAL_ERROR);
            if (region == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }
            email = email.ToLowerInvariant();
            if (string.IsNullOrEmpty(ticketValue))
            {
                return null;
            }

            // The same ticket value as the current one returns the existing ticket with OK,
            // without a new login event or region change.
            if (UserInfo.CurrentTicket != null && UserInfo.CurrentTicket.Value == ticketValue)
            {
                resInfo = ResultInfo.Ok;
                return UserInfo.CurrentTicket;
            }

            if (check)
            {
                string row1, row2, sign1, sign2, projectPackIdOrParentId, packOrRevisionId, validTime;
                // check true requires the ticket to split into its fields; a string that cannot be
                // split returns null.
                if (!UserInfo.ExtractUserNameAndToken(ticketValue, out row1, out row2, out projectPackIdOrParentId, out sign1, out packOrRevisionId, out validTime, out sign2))
                {
                    return null;
                }
                try
                {
                    long sl = 0;
                    // validTime is read as DateTime ticks. An unparsable value leaves 0, and
                    // DateTime(0) is the minimum date, so it is reported as OLD_TICKET.
                    long.TryParse(validTime, out sl);
                    var vt = new DateTime(sl);
                    if (DateTime.UtcNow > vt)
                    {
                        resInfo = new ResultInfo(Result.OLD_TICKET);
                        return null;
                    }
                }
                catch
                {
                    // Tick counts outside DateTime's range make the constructor throw. That case
                    // ends here with null and INTERNAL_ERROR.
                    return null;
                }
            }
            var ticket = Utils.CreateTicket(ticketValue);
            // The region is switched before the user is replaced. A failed switch returns its own
            // result and leaves the previous current user in place.
            var res = Web.ChangeRegion(region);
            if (!res.IsOk)
            {
                resInfo = res;
                return null;
            }
            // The ticket is set as current without a server round trip. RequestCheckTicket below
            // verifies it afterwards, and a NO_CURRENT_CREDENTIALS reply logs the user out again.
            UserInfo.CurrentUser = new UserInfo(ticket, email, region);
            InvokeOnCurrentUserLogin();
            RequestCheckTicket();
            resInfo = ResultInfo.Ok;
            return ticket;
        }
    }
}
