/*
 * Wraps the viewer's revision-control library calls behind one Unity component: login and logout,
 * ticket and region state, project sync, background updates, content downloads, duplication and
 * exports. Most foreground requests share one set of state. Each replaces progressAsync and resets
 * Progress, and its callback later writes Result and Done, so callers start a request and then
 * poll Done, Progress and Result. A callback whose captured progress no longer matches
 * progressAsync has been superseded, so it only marks its task ended. Background updates use their
 * own progress and project fields under a lock, and work that touches the scene is pushed to the
 * main thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;
using vim;
using aux;
using Newtonsoft.Json;
using amazon.lib;
using config;
using DorviLin;
using ralveto;
using messagesqueue;
using ui.screens;

public sealed partial class RevisionControl : MonoBehaviour, IDisposable
{
    /// <summary>
    /// Resolved through aux.Singleton on each access; LogoutProcess reaches the same object through
    /// Singleton&lt;RevisionControl&gt;.Instance.
    /// </summary>
    public static RevisionControl Instance { get { return aux.Singleton<RevisionControl>.Instance; } }
    /// <summary>
    /// Holds the last operation result, starting as Ok; it is read and written through the Result
    /// property under resultLoker.
    /// </summary>
    private ResultInfo result = new ResultInfo(amazon.lib.Result.Ok);
    private object resultLoker = new object();

    private ServerNode _region;
    public ServerNode Region
    {
        get { return _region; }
        private set
        {
            // Assigning the same node again does nothing; unlike Ticket, a change raises no event.
            if (_region == value)
                return;
            _region = value;
        }
    }

    private ITicket _ticket;
    public ITicket Ticket
    {
        get { return _ticket; }
        private set
        {
            // Only a real change raises TicketChanged, so setting null twice (for example from
            // logout and then from a rejected-credentials result) notifies subscribers once.
            if (_ticket == value)
                return;
            _ticket = value;
            if (TicketChanged != null)
                TicketChanged(_ticket);
        }
    }

    private void Awake()
    {
        Debug.Log("Initialize revision control...");

        // Copies the build number and hash into the library's static RevisionControl when Unity
        // wakes this component.
        amazon.lib.RevisionControl.BuildNumber = RevisionHolder.revisionN;
        amazon.lib.RevisionControl.BuildHash = RevisionHolder.revisionHash;
    }

    /// <summary>
    /// Raised with the new ticket, possibly null, whenever Ticket changes; this includes the
    /// main-thread delegate queued by the Result setter and the logout callback.
    /// </summary>
    public event Action<ITicket> TicketChanged;

    public bool ReadTicket(ServerNode region = null)
    {
        // The region is touched only when a region is passed or a user is signed in, and an
        // explicit region wins over the user's stored one. With neither, the previous Region is
        // kept. The ticket is always re-read, so the return value says whether a current user
        // ticket exists now.
        if (region != null || UserInfo.CurrentUser != null)
            Region = region ?? UserInfo.CurrentUser.ServerRegion;
        Ticket = UserInfo.CurrentTicket;
        return Ticket != null;
    }

    public bool RestoreTicket(string value, string email, vim.ServerNode region, out ResultInfo resInfo)
    {
        Region = region;
        // The trailing true is forwarded to the library unchanged; when creation yields no ticket
        // the method returns false, and resInfo holds what the library reported.
        Ticket = amazon.lib.RevisionControl.CreateTicket(value, email, region, out resInfo, true);
        return Ticket != null;
    }

    public bool NeedAuthorization
    {
        // Authorization is needed when there is no ticket, or when the last stored Result is one
        // of the two credential-rejection codes. The Result setter clears Ticket for those codes
        // too, but later on the main thread, so this check also covers the time before that runs.
        get { return Ticket == null || Result.res == amazon.lib.Result.ServerRejectsAccessWithErrorSpecifiedInTokenDecodeError || Result.res == amazon.lib.Result.ServerRejectsCachedCredentials; }
    }

    #region Login/Logout Request control

    /// <summary>
    /// Adapts the library's 2FA login callback to threading.IAsyncProcess. Run starts the request
    /// at once and Activate does nothing. The process goes from incomplete at progress 0 to
    /// complete at progress 1 when the callback fires.
    /// </summary>
    private sealed class LoginProcess : threading.IAsyncProcess, IDisposable
    {
        #region IAsyncProcess

        public bool IsCompleted { get; private set; }
        public float Progress { get; private set; }
        public string Operation { get; private set; }
        public string Details { get; private set; }
        public string Information { get { return Details; } }
        public ResultInfo Result { get; private set; }

        public void Activate() { }

        public object ResultObject { get; private set; }

        public void Dispose() { }

        #endregion

        /// <summary>
        /// The finalizer receives the server node returned by the login, after the result fields
        /// are set; LoginAsync uses it to re-read the ticket.
        /// </summary>
        public LoginProcess(Action<vim.ServerNode> finalizer)
        {
            IsCompleted = false;
            Progress = 0;
            Result = ResultInfo.Ok;
            Details = string.Empty;
            this.finalizer = finalizer;
        }

        private event Action<vim.ServerNode> finalizer;

        public threading.IAsyncProcess Run(string login, string password, ServerNode region, bool rememberMe)
        {
            try
            {
                // Null credentials become empty strings, so converting the password to a char
                // array below cannot throw on null.
                if (login == null)
                    login = string.Empty;
                if (password == null)
                    password = string.Empty;

                IsCompleted = false;
                Progress = 0.0f;

                Action<vim.ServerNode, string, string, ResultInfo> onResult = (node, key, method, info) =>
                {
                    IsCompleted = true;
                    Result = info;
                    Progress = 1.0f;
                    // ResultObject pairs the method as the key and the library's key as the value,
                    // so consumers must read it in that order.
                    ResultObject = new KeyValuePair<string, string>(method, key);
                    if (finalizer != null)
                        finalizer(node);
                };

                // LoginAsync always passes true for rememberMe.
                amazon.lib.RevisionControl.RequestLogin2fa(login, password.ToCharArray(), region, rememberMe, onResult);
            }
            catch (Exception e)
            {
                // A synchronous throw completes the process with an Inner result and never calls
                // the finalizer, so the ticket is not re-read.
                Debug.LogException(e);
                IsCompleted = true;
                Result = new ResultInfo(amazon.lib.Result.Inner);
            }

            return this;
        }
    }

    /// <summary>
    /// The returned process is already running; after the callback, Region and Ticket reflect what
    /// ReadTicket found for the returned node.
    /// </summary>
    public threading.IAsyncProcess LoginAsync(string login, string password, ServerNode region)
    {
        var operation = new LoginProcess(node => ReadTicket(node));
        return operation.Run(login, password, region, true);
    }

    /// <summary>
    /// Logout counterpart of LoginProcess. Progress stays 0 and ResultObject is always null, so
    /// callers judge it by IsCompleted and Result.
    /// </summary>
    private sealed class LogoutProcess : threading.IAsyncProcess, IDisposable
    {
        #region IAsyncProcess

        public bool IsCompleted { get; private set; }
        public float Progress { get; private set; }
        public string Operation { get; private set; }
        public string Details { get; private set; }
        public string Information { get { return Details; } }
        public ResultInfo Result { get; private set; }

        /// <summary>
        /// Activate calls Run, which issues a logout request; LogoutAsync has already called Run on
        /// the process it returns.
        /// </summary>
        public void Activate() { Run(); }

        public object ResultObject { get { return null; } }

        public void Dispose() { }

        #endregion

        public LogoutProcess()
        {
            IsCompleted = false;
            Progress = 0;
            Result = ResultInfo.Ok;
            Details = string.Empty;
        }

        public threading.IAsyncProcess Run()
        {
            try
            {
                Action<ResultInfo> onResult = result =>
                    {
                        if (!result.IsOk)
                        {
                            Trace.Error(string.Format(UserText.logoutError, result.info));
                            Debug.LogErrorFormat("Can't logout!\n{0}", result);
                        }
                        else
                            Debug.Log("Logout successful!");

                        // On success or failure the callback completes the process, clears the
                        // controller's ticket (raising TicketChanged) and drops the loaded
                        // project, so the viewer is signed out locally even when the server call
                        // fails.
                        IsCompleted = true;
                        Result = result;
                        Singleton<RevisionControl>.Instance.Ticket = null;
                        LoadedProject.Instance = null;
                    };

                if (ViewerMaster.instance != null)
                {
                    // The uploader is told to stop, with false and an empty completion callback,
                    // before the logout request is issued; without a ViewerMaster this step is
                    // skipped.
                    ViewerMaster.instance.RequestUploaderStop(false, delegate { });
                }

                amazon.lib.RevisionControl.RequestLogout(onResult);
            }
            catch (Exception e)
            {
                // On a synchronous throw only the result is set to Inner; the ticket is left as it
                // was.
                Result = new ResultInfo(amazon.lib.Result.Inner);
                UnityEngine.Debug.LogException(e);
            }

            return this;
        }
    }

    public threading.IAsyncProcess LogoutAsync()
    {
        var operation = new LogoutProcess();
        return operation.Run();
    }

    public void LogoutWithSyncQuestion()
    {
        Action disableLogin = delegate
        {
            Singleton<LoginScreen>.Instance.Minimized = false;
            LogoutAsync();
        };

        // Pending project changes are handled first; the login screen is restored and the logout
        // started from SaveProjectChanges's callback, after the save step.
        ProjectOpener.Instance.SaveProjectChanges(disableLogin);
    }
    #endregion Login/Logout Request Control

    #region Universal Request Control and Properties

    /// <summary>
    /// Done, ProjectUpdated and Progress are shared by all foreground requests. Progress is reset
    /// to 0 when a request starts. Completions only set Done to true, and Dispose resets it to
    /// false.
    /// </summary>
    public bool Done { get; set; }
    public bool ProjectUpdated { get; set; }
    public float Progress { get; set; }
    public ResultInfo Result
    {
        get
        {
            lock (resultLoker)
                return result;
        }
        // The value is stored under resultLoker and logged on the calling thread. The credential
        // check is queued through UnityDispatcher and reads the field when it runs, so clearing
        // Ticket and raising TicketChanged happen on the main thread.
        private set
        {
            lock (resultLoker)
                result = value;
            Debug.Log("RevisionControl operation result: " + result);

            UnityDispatcher.BeginInvoke(delegate
            {
                if (result.res == amazon.lib.Result.ServerRejectsCachedCredentials || result.res == amazon.lib.Result.ServerRejectsAccessWithErrorSpecifiedInTokenDecodeError)
                    Ticket = null;
            });
        }
    }

    #endregion Universal Request Control and Properties

    #region UpdateControl Methods

    /// <summary>
    /// Progress object of the current foreground request. Request methods that report progress
    /// replace it and capture their own copy. A completion whose copy no longer matches was
    /// superseded or broken off, so it leaves Result and Done alone and only sets TaskEnded.
    /// </summary>
    ProgressAsync progressAsync;

    public void BreakSynchronization()
    {
        if (progressAsync != null)
        {
            // An ended task is just forgotten. A running one is asked to cancel and then
            // forgotten, so its completion later sees a mismatch with progressAsync and discards
            // its result.
            if (progressAsync.TaskEnded)
            {
                progressAsync = null;
                return;
            }

            progressAsync.CancelRequest();
            progressAsync = null;
        }
    }

    /// <summary>
    /// State of the background update, kept apart from progressAsync and checked under lock(this).
    /// The progress is set while the library request runs. The project stays set until the
    /// main-thread step after completion, or until Cancel_BackgroudUpdateProject clears it to mark
    /// the update abandoned.
    /// </summary>
    volatile ProgressAsync backgroudUpdateProjectProgress;
    volatile Project backgroudUpdateProject;

    public static string ProjectCachePath(string projectId, int revision)
    {
        // With no platform cache path this returns empty; otherwise it combines the cache folder
        // with the project id plus ".vimproj", so id abc gives abc.vimproj inside that folder.
        return string.IsNullOrEmpty(Singleton<Platform>.Instance.CachePath) ? string.Empty : Path.Combine(Singleton<Platform>.Instance.CachePath, string.Format("{0}.vimproj", projectId));
    }

    public void Dispose()
    {
        // Breaks off the current foreground request and resets Done and Progress; Result, Project
        // and any background update are left as they are.
        BreakSynchronization();
        Done = false;
        Progress = 0;
    }

    public bool UnsubscribeProject(ProjectReference projectRef)
    {
        // Starts as Inner, so an exception (including one from a null projectRef) ends with Inner
        // being stored by the finally block.
        Result result = amazon.lib.Result.Inner;

        try
        {
            result = amazon.lib.RevisionControl.UnsubscribeProject(projectRef.BucketName);
            if (result == amazon.lib.Result.Ok)
            {
                // Local caches are deleted only after the server unsubscribe reports Ok.
                amazon.lib.RevisionControl.DeleteCaches(projectRef);
            }
        }
        catch (Exception ex)
        {
            DebugConsole.LogError("Exception: {0}", ex);
        }
        finally
        {
            // Storing through Result also queues the credential check, so a rejected-credentials
            // result clears Ticket.
            Result = new ResultInfo(result);
        }

        if (Result.res != amazon.lib.Result.Ok)
        {
            Trace.Error(string.Format("Unsubscribe error", Result.info));
        }
        else
            DebugConsole.Log("Unsubscribe {0} successful", projectRef.BucketName);

        // Reads the stored Result back; true means Ok.
        return Result.res == amazon.lib.Result.Ok;
    }

    /// <summary>
    /// Unlike the progress-tracked requests, this does not replace progressAsync, so
    /// BreakSynchronization and Dispose do not stop it, and its completion always writes Result,
    /// Progress and Done. It returns null for a missing or disposed project, and this controller
    /// otherwise.
    /// </summary>
    public IDisposable RightChangesCheck(Project project)
    {
        if (project == null || project.IsDisposed)
            return null;

        Progress = 0.0f;

        Action<bool> onResult = res =>
        {
            // The library's bool maps to Ok or to PermissionError.
            Result = res ? ResultInfo.Ok : new ResultInfo(amazon.lib.Result.PermissionError);
            Progress = 1.0f;
            Done = true;
        };

        amazon.lib.RevisionControl.Request_RightChangesCheck(project, onResult);

        return this;
    }

    /// <summary>
    /// Follows the same pattern as RightChangesCheck, but the library's ResultInfo is stored
    /// unchanged.
    /// </summary>
    public IDisposable RightChangesRollback(Project project)
    {
        if (project == null || project.IsDisposed)
            return null;

        Progress = 0.0f;

        Action<ResultInfo> onResult = res =>
        {
            Result = res;
            Progress = 1.0f;
            Done = true;
        };

        amazon.lib.RevisionControl.Request_RightChangesRollback(project, onResult);

        return this;
    }

    /// <summary>
    /// Records the revision the caller's project was at, so the completion applies only the changes
    /// past it; a from_revision of 0 means no project was passed.
    /// </summary>
    private struct SyncV4args {
        public int from_revision; 
        public string exclude;
    }

    /// <summary>
    /// Sync Version 4.
    /// </summary>
    /// <param name="project">used for calc parameters for update. can be null</param>
    public RevisionControl SyncV4(Project project, ProjectReference _reference, int revision, bool checkPermissions = true)
    {
        if (_reference == null)
            return null;

        var projectRef = new ProjectReference(_reference);
        // The request uses a new ProjectReference built from the given one; an empty FilePath
        // falls back to the cache path.
        if (string.IsNullOrEmpty(projectRef.FilePath))
        {
            projectRef.FilePath = RevisionControl.ProjectCachePath(projectRef.BucketName, -1);
        }

        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress =>
        {
            Progress = progress.Get();
        }, false);
        var myProgress = progressAsync;

        Action<Project, ResultInfo, bool, SyncV4args> result = (resProject, resultInfo, updated, syncV4args) =>
            {
                // A superseded sync disposes the project it produced and returns without touching
                // Result, ProjectUpdated or Done.
                if (myProgress != progressAsync)
                {
                    if (resProject != null)
                        resProject.Dispose();
                    myProgress.TaskEnded = true;
                    return;
                }

                // A cancelled but still current sync reports StatusBreakBeforeEnd and discards its
                // project, yet it still runs the main-thread step with a null project, so Done
                // becomes true.
                if (myProgress.isCancelRequest())
                {
                    resultInfo = new amazon.lib.ResultInfo(amazon.lib.Result.StatusBreakBeforeEnd);
                    if (resProject != null)
                    {
                        resProject.Dispose();
                        resProject = null;
                    }
                }

                // Result and ProjectUpdated are written on the callback's thread, and the task is
                // marked ended, before anything is queued to the main thread.
                Result = resultInfo;
                ProjectUpdated = updated;

                myProgress.TaskEnded = true;

                vim.MainThreadActions.Add(() => {

                    // Everything that touches Project runs on the main thread, and Done is set
                    // last, so a caller polling Done finds Project already assigned and adjusted.
                    Project = resProject;

                    if (Project != null)
                    {
                        if (Project.CurrentProjectRevIsStable())
                        {
                            // The flag says whether the synced project is the same object the
                            // caller passed in.
                            Project.UpdateViewerRevizionBranch((project == Project));

                            // Runs only when a project was passed in. Example: a caller at
                            // revision 12 gives from_revision 13. If the reloaded current revision
                            // is 15, the document caches apply changes from 13, excluding the old
                            // revision's uuid; if it is still 12, nothing is applied. Marker
                            // permissions are refreshed in both cases.
                            if (syncV4args.from_revision > 0)
                            {
                                Project.Prj4_selectViewerRevisionReNew();
                                Project.GetRevisionParamsLocal(null);
                                if (Project.currentProjectRev.number >= syncV4args.from_revision)
                                    Project.DocumentsCacheApplyChangesAfterUpdate(syncV4args.from_revision, syncV4args.exclude);
                                vim.Marker.api.SetPermissions(Project.GetProjectReference(), Project.Params.Permissions, false);
                            }

                            if (LoadedProject.Instance != null) {
                                StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
                            }
                        }
                        else
                        {                            
                            // ERR / FORCE PROJECT CLOSE / UNSTABLE REVISION
                            Log.Write("Viewer branch unstable !!! Force close current project.");
                            Project = null;
                            LoadedProject.Instance = null;
                        }
                    }

                    Done = true;
                });
            };

        {
            // The block scopes the arguments; the lambda passed on adapts RequestSync's
            // three-argument callback to the four-argument one by adding them.
            var syncV4args = new SyncV4args();
            syncV4args.from_revision = 0;
            syncV4args.exclude = "";
            if (project != null)
            {
                syncV4args.from_revision = project.currentProjectRev.number + 1;
                syncV4args.exclude = project.currentProjectRev.uuid;
            }
            // The last two arguments are false and the caller's checkPermissions flag.
            ViewerMaster.instance.RequestSync(project, projectRef, revision,
                (p, r, u) => { result(p, r, u, syncV4args);},
                myProgress, false, checkPermissions);
        }

        return this;
    }

    public void Request_BackgroudUpdateProject()
    {
        // One of three paths is taken for the loaded project; nothing happens when no project is
        // loaded or change operations are disabled.
        var prj = LoadedProject.Instance;
        if (prj == null)
            return;

        if (LoadedProject.AllChangeOperationsDisabled())
            return;

        // Если проект локальный, то синхронизируемся в любом случае
        if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer && prj.GetProjectReference().IsLocalStorage)
        {
            // Here only the project info cache is cleared and the update flag raised; the sync
            // itself is not started in this method.
            amazon.lib.RevisionControl.ClearProjectInfoCache();
            LoadedProject.IsProjectUpdateActive = true;
        }
        else if (SettingsService.Instance == null || !SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value)
        {
            // обновление отключено. Нужно сбросить кэш и обработать синхронизацию
            amazon.lib.RevisionControl.ClearProjectInfoCache();
            LoadedProject.IsProjectUpdateActive = true;
            // Instead of updating now, a sync message is queued whose command runs
            // ProjectHelper.SyncLoadedProject when the queue delivers it.
            var syncCommand = new SyncMessage();
            syncCommand.OnSyncCommand += new Action(ProjectHelper.SyncLoadedProject);
            LSingleton<MessagesQueue>.Instance.AddSyncMessage(syncCommand);
        }
        else
        {
            // A foreground request in progress, or a background update already in flight, makes
            // this call do nothing.
            if (progressAsync != null)
                return;

            lock (this)
            {
                if (backgroudUpdateProjectProgress != null || backgroudUpdateProject != null)
                    return;
            }

            // These two fields mark the update as running until the completion and its main-thread
            // step clear them.
            backgroudUpdateProjectProgress = new ProgressAsync(delegate { }, false);
            backgroudUpdateProject = prj;

            amazon.lib.RevisionControl.Request_BackgroungUpdateProject(prj, delegate(ResultInfo res)
            {
                lock (this)
                {
                    // A cleared project means Cancel_BackgroudUpdateProject abandoned this update,
                    // so the progress is dropped and the result ignored.
                    if (backgroudUpdateProject == null)
                    {
                        backgroudUpdateProjectProgress = null;
                        return;
                    }
                    // The update has ended: its progress is released here, not in the main-thread
                    // action, so a Cancel_BackgroudUpdateProject waiting on the main thread returns.
                    backgroudUpdateProjectProgress = null;
                }

                MainThreadActions.Add(delegate()
                {
                    // The result is applied only if the update was not abandoned, it succeeded, a
                    // ProjectOpener exists and the same project is still loaded.
                    // backgroudUpdateProject is cleared afterwards either way, which ends the
                    // running state that Is_BackgroudUpdateProject reports.
                    if (backgroudUpdateProject == prj && res.IsOk && ProjectOpener.Instance != null && LoadedProject.Instance == prj)
                    {
                        prj.UpdateViewerRevizionBranch(true);

                        StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
                    }
                    backgroudUpdateProject = null;
                });
            }, backgroudUpdateProjectProgress
               );
        }
    }

    /// <summary>
    /// Blocks the caller, polling every 10 ms until the completion callback clears the progress.
    /// </summary>
    public void Cancel_BackgroudUpdateProject()
    {
        lock (this)
        {
            if (backgroudUpdateProjectProgress != null)
            {
                backgroudUpdateProjectProgress.CancelRequest();
                // The project is cleared whether or not an update is running, which sends a
                // pending completion down its abandon path.
                backgroudUpdateProject = null;
            }
            else
                backgroudUpdateProject = null;

        }

        while (true)
        {
            // With nothing running the progress is already null, and the loop ends at once.
            if (backgroudUpdateProjectProgress == null)
                break;
            System.Threading.Thread.Sleep(10);
        }
    }

    public bool Is_BackgroudUpdateProject()
    {
        // True from the start of the library request until the main-thread step after completion
        // clears the project.
        return backgroudUpdateProjectProgress != null || backgroudUpdateProject != null;
    }

    public IDisposable RequestAllContent(Project project, bool checkSkipCadBody = true
        , Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null
        )
    {
        if (project == null)
            return null;

        // Downloads the project's content using the shared progress pattern; checkSkipCadBody and
        // skipRequest go to the library as given, alongside the constants -1 and 1.
        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        amazon.lib.RevisionControl.Prj4_RequestAllContent(project, result =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            // TaskEnded is set whether or not the result was kept, so BreakSynchronization can
            // tell a finished task from a running one.
            myProgress.TaskEnded = true;
            
            return;
        }, myProgress, checkSkipCadBody, -1, 1, skipRequest);

        return this;
    }

    /// <summary>The viewer scene of the project; no sheet is unlinked from its CDE file on the way, so
    /// skipSheetsUnlinkFromZENROVEX is never asked.</summary>
    public IDisposable RequestViewerScene(Project project, Action<Project.Sheet, ResultInfo, Action<bool>> skipSheetsUnlinkFromZENROVEX = null)
    {
        if (project == null)
            return null;

        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        amazon.lib.RevisionControl.Prj4_RequestViewerScene(project, result =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
        }, myProgress, -1, 1);

        return this;
    }

    public IDisposable RequestAllCadsContent(Project project)
    {
        if (project == null)
            return null;

        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        amazon.lib.RevisionControl.Prj4_RequestAllCadsContent(project, result =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
            return;
        }, myProgress, -1, 1);

        return this;
    }

    public IDisposable RequestProcoreFilesMAO(Project project
        , Action<Project, long?, long?, amazon.lib.Procore.File, amazon.lib.Procore.FileVersion, ResultInfo, Action<bool?>> skipRequest = null
        )
    {
        if (project == null)
            return null;

        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        // The Procore, Box and Forge downloads follow the same pattern; the project handed back to
        // the completion is ignored and only the result is stored.
        amazon.lib.Procore.RequestDownloadFilesMAO(project, (prj, result) =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
            return;
        }, skipRequest, myProgress);

        return this;
    }

    public IDisposable RequestBoxFilesMAO(Project project
        , Action<Project, amazon.lib.Box.ItemShort, amazon.lib.Box.FileVersionShort, ResultInfo, Action<bool?>> skipRequest = null
        )
    {
        if (project == null)
            return null;

        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        amazon.lib.Box.RequestDownloadFilesMAO(project, (prj, result) =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
            return;
        }, skipRequest, myProgress);

        return this;
    }
    
    public IDisposable RequestForgeFilesMAO(Project project
        , Action<Project, string, string, amazon.lib.Forge.ItemInfo, amazon.lib.Forge.VersionInfo, ResultInfo, Action<bool?>> skipRequest = null
        )
    {
        if (project == null)
            return null;

        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        amazon.lib.Forge.RequestDownloadFilesMAO(project, (prj, result) =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
            return;
        }, skipRequest, myProgress);

        return this;
    }

    /// <summary>
    /// Outputs of completed requests: RequestDublicate sets ProjectReference, and SyncV4's
    /// main-thread step sets Project.
    /// </summary>
    public ProjectReference ProjectReference { get; set; }
    public Project Project { get; set; }

    public IDisposable RequestDublicate(ProjectReference srcRef, int revision
        , bool exclude_editor_content
        , Action<Project.Sheet, ResultInfo, Action<bool>> skipSheetsUnlinkFromZENROVEX = null
        )
    {
        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;
        // The unlink-from-ZENROVEX skip handler is wrapped together with the currently loaded project.
        var skipSheetsUnlinkFromZENROVEX2 = new SheetsHelper.TaskUnlinkFromZENROVEX(null, skipSheetsUnlinkFromZENROVEX, LoadedProject.Instance);

        amazon.lib.RevisionControl.Prj4_RequestDublicate(srcRef, revision, exclude_editor_content, (result, resRef) =>
        {
            if (myProgress == progressAsync)
            {
                // The new copy's reference is stored before Done is set, so a caller that sees
                // Done can read it.
                ProjectReference = resRef;
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
        }, myProgress
        , true
        , skipSheetsUnlinkFromZENROVEX2
        );

        return this;
    }

    public IDisposable RequestExportToEXE(ProjectReference projectReference, string zipPath, bool forOSX, bool exportIssues)
    {
        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        // The export is written to zipPath; forOSX and exportIssues go to the library as given.
        amazon.lib.RevisionControl.Prj4_RequestExportToEXE(projectReference, zipPath, forOSX, exportIssues, result =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
        }, myProgress, true);


        return this;
    }

    public IDisposable RequestExportToIFC(Project project, vim.ArgsExportIFC args_export)
    {
        Progress = 0.0f;

        progressAsync = new ProgressAsync(progress => { Progress = progress.Get(); }, false);
        var myProgress = progressAsync;

        amazon.lib.RevisionControl.ExportToIFC(project, args_export, result =>
        {
            if (myProgress == progressAsync)
            {
                Result = result;
                Done = true;
            }
            myProgress.TaskEnded = true;
            return;
        }, myProgress);

        return this;
    }

    public amazon.lib.ResultInfo MarkesrApi_OpenProject(
        ralveto.ProjectReference projectReference,
        ralveto.Project project,
        bool autoFlush = true,
        bool enable_events = true,
        bool read_only = false)
    {
        // Without a consolidated binary the call is routed through ViewerMaster; otherwise the
        // marker api is called directly.
        if (!StartupSettings.IsBinaryConsolidated)
            return DorviLin.ViewerMaster.instance.DoMarkersApi_OpenProject(projectReference, project, autoFlush, enable_events, read_only);
        return vim.Marker.api.OpenProject(projectReference, project, autoFlush, enable_events, read_only);
    }
    public static void MarkesrApi_FlushCache()
    {
        // Consolidated builds flush directly. Otherwise ViewerMaster flushes if it exists, and the
        // direct api is the fallback when it does not.
        if (StartupSettings.IsBinaryConsolidated)
        {
            vim.Marker.api.FlushCache();
            return;
        }
        if (ViewerMaster.instance != null)
        {
            ViewerMaster.instance.DoMarkersApi_FlushCache();
            return;
        }
        vim.Marker.api.FlushCache();
    }
    #endregion UpdateControl Methods
}
