using System;
using System.Collections.Generic;
using amazon.lib;
using ralveto;
using vim;

namespace DorviLin
{
    /// <summary>The flags of a clash view a CAD host shows with an issue (ClashToolbar's switches).</summary>
    [Flags]
    public enum ClashView { None = 0, Isolate = 1, SectionBox = 2, Transparent = 4 }

    /// <summary>
    /// The viewer's app in the local service (started by Initialize when the viewer runs with it): it
    /// takes the open project's lock (so the ShareGUI and the CAD hosts wait for it, and the viewer opens a
    /// project another app holds read-only), follows the host database lock, starts the editor, an import,
    /// the import scheduler or the ShareGUI (the uploader) through the service, asks the CAD hosts to show
    /// an issue, and reads the clipboard's image through the ShareGUI. Without the service (the instance
    /// not connected) nothing is locked and the project jobs run in this process.
    /// </summary>
    public class ViewerMaster : AppViewerMaster
    {
        const string lockProject = "LockHostProject";
        const string lockDB = "LockHostDB";

        static ViewerMaster single;

        /// <summary>The host database lock of the open project was taken (true) or released.</summary>
        public static event Action<bool> OnLockHostDB;

        public static ViewerMaster instance
        {
            get
            {
                if (single == null)
                    single = new ViewerMaster();
                return single;
            }
        }

        ProgressAsyncInterface projectLock;
        string lockedFolder;
        /// <summary>Started editors the viewer waits for (by peer id), with what to do when they leave.</summary>
        readonly Dictionary<int, Action> editorsAtWork = new Dictionary<int, Action>();

        /// <summary>The ShareGUI started for the uploader's jobs, null until it is.</summary>
        public AppClient CurrentUploaderApp { get; private set; }

        ViewerMaster() : base("viewer", 0L)
        {
            LoadedProject.OnProjectWasChanged += (from, to) =>
            {
                if (connected)
                    postProject(to);
            };
        }

        static bool initialized;

        /// <summary>
        /// Joins the service (the app is registered with the client once; a later start joins again) and
        /// mirrors its online state: the sign-in, two-factor step and sign-out go through the service,
        /// and Platform waits for its state.
        /// </summary>
        public static void Initialize()
        {
            if (!initialized)
                ServiceClient.Singleton.Init(instance, newAppMirror);
            initialized = true;
            amazon.lib.Web.ShareOnlineMirror = true;
            ServiceClient.Singleton.Begin(30, true, connected =>
            {
                SLog.Write("ViewerMaster: connected {0}", connected);
                if (connected)
                    instance.webShareOnlineRequestState(() => { });
            });
        }

        public static void OnAppQuit()
        {
            instance.LoadedProjectUnLock();
            ServiceClient.Singleton.End();
        }

        bool connected { get { return appShare != null; } }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            webShareOnlineOnConnected(app);
            if (app == appShare)
                appShare.eventOnLockHost += onLockHost;
            if (app == this && LoadedProject.Instance != null)
                postProject(LoadedProject.Instance);
        }

        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);
            Action done;
            lock (editorsAtWork)
                if (editorsAtWork.TryGetValue(app.PeerID, out done))
                    editorsAtWork.Remove(app.PeerID);
                else
                    done = null;
            if (done != null)
                done();
        }

        void onLockHost(string id, string folder, int peer)
        {
            var loaded = LoadedProject.Instance;
            if (id == lockDB && loaded != null && string.Equals(folder, projectFolder(loaded.GetProjectReference()), StringComparison.OrdinalIgnoreCase) && OnLockHostDB != null)
                MainThreadActions.Add(() => OnLockHostDB(peer >= 0));
        }

        /// <summary>The lock name of a project: its folder (the bucket for a cloud project not yet on disk), in lower case.</summary>
        static string projectFolder(ralveto.ProjectReference reference)
        {
            string folder = !string.IsNullOrEmpty(reference.BucketName) && string.IsNullOrEmpty(reference.FilePath)
                ? reference.BucketName
                : ralveto.ProjectReference.GetFolderName(reference.FilePath);
            return folder.ToLowerInvariant();
        }

        /// <summary>Whether another app holds the host database of the open project (it is being written).</summary>
        public bool IsLockHostDB
        {
            get
            {
                var loaded = LoadedProject.Instance;
                return loaded != null && IsLockHostDBProject(loaded.GetProjectReference());
            }
        }

        public bool IsLockHostDBProject(ralveto.ProjectReference reference)
        {
            return connected && appShare.IsLockHost(lockDB, projectFolder(reference));
        }

        /// <summary>
        /// Takes the lock of the project for this viewer (none for a read-only one). False when another app
        /// holds it: the project is then opened read-only.
        /// </summary>
        public bool LoadedProjectLock(ralveto.Project project, bool readOnly)
        {
            LoadedProjectUnLock();
            if (readOnly || !connected)
                return true;
            string folder = projectFolder(project.GetProjectReference());
            if (appShare.IsLockHost(lockProject, folder))
                return false;
            lockedFolder = folder;
            projectLock = appShare.rpc.requestLock("rpc" + lockProject, MsgArg.SerializeToBytes(new MsgArg { asString = folder }),
                res => SLog.Write("ViewerMaster: project {0} locked: {1}", folder, res));
            return true;
        }

        public void LoadedProjectUnLock()
        {
            if (projectLock == null)
                return;
            projectLock.CancelRequest();
            projectLock = null;
            lockedFolder = null;
        }

        /// <summary>Whether the viewer may clean the closed project's storage: not while another app writes its database.</summary>
        public bool IsEnableGC()
        {
            return !IsLockHostDB;
        }

        /// <summary>Opens the project's issues in this process (the issues database is the project's own).</summary>
        public ResultInfo DoMarkersApi_OpenProject(ralveto.ProjectReference projectReference, ralveto.Project project, bool autoFlush, bool enable_events, bool read_only)
        {
            return Marker.api.OpenProject(projectReference, project, autoFlush, enable_events, read_only);
        }

        public void DoMarkersApi_FlushCache()
        {
            Marker.api.FlushCache();
        }

        /// <summary>Syncs the project with its cloud revision (the given one, -1 for the latest); answer gets the project, the result and whether it changed.</summary>
        public void RequestSync(ralveto.Project project, ralveto.ProjectReference projectRef, int revision, Action<ralveto.Project, ResultInfo, bool> answer,
            ProgressAsyncInterface progress, bool alreadyLocked, bool checkPermissions)
        {
            amazon.lib.RevisionControl.SyncV4(project, projectRef, revision, true, answer, progress, alreadyLocked, checkPermissions);
        }

        /// <summary>Uploads a local project as a new cloud project (or to a shared location).</summary>
        public void RequestUploadProject(amazon.lib.RevisionControl.CreateProjectParams prms, ralveto.Project project, Action<ResultInfo, ralveto.Project> answer,
            ProgressAsyncInterface progress, bool answerInMainThread)
        {
            amazon.lib.RevisionControl.Prj4_RequestUploadProject(prms, project, answer, progress, answerInMainThread);
        }

        /// <summary>
        /// Has the service start the editor on the open project to apply the changes to its scene: finish
        /// gets Ok when the editor has done its work and left, an error when it could not start.
        /// </summary>
        public void LaunchEditorForApplyChanges(Action<ResultInfo> finish, ProgressAsyncInterface process)
        {
            var loaded = LoadedProject.Instance;
            if (!connected || loaded == null)
            {
                finish(new ResultInfo(Result.NoConnections, "The service is not running"));
                return;
            }
            rpc.request(appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = projectFolder(loaded.GetProjectReference()) }), (res, data) =>
            {
                int peer = data != null ? MsgArgInt.Deserialize(data).val : -1;
                if (peer < 0)
                {
                    MainThreadActions.Add(() => finish(new ResultInfo(Result.Error, "The editor did not start")));
                    return;
                }
                lock (editorsAtWork)
                    editorsAtWork[peer] = () => MainThreadActions.Add(() => finish(ResultInfo.Ok));
            });
        }

        /// <summary>Has the service import a file (IFC, FBX, OBJ, point cloud) into the open project through its importer.</summary>
        public void ActivateImport(string path)
        {
            if (!connected)
            {
                aux.Trace.Error(aux.UserText.GetLocalizedString("The service is not running"));
                return;
            }
            rpc.request(appShare, "rpcRequestImport", MsgArg.SerializeToBytes(new MsgArg { asString = path }), (res, data) =>
            {
                var arg = data != null ? MsgArg.Deserialize(data) : null;
                if (arg == null || arg.asInt == null || arg.asInt.val < 0)
                    MainThreadActions.Add(() => aux.Trace.Error(arg != null && arg.asString != null ? arg.asString : res.ToString()));
            });
        }

        /// <summary>Starts the import scheduler (the night sync of the project's CAD sources) in the service.</summary>
        public void ActivateImportSheduler()
        {
            if (connected)
                appShare.rpc.action("rpcActionActivateImportSheduler", null);
        }

        /// <summary>
        /// Shows the issues to publish: the issue tracker, as a CAD's or the ShareGUI's rpcActivateMarkers has
        /// it shown (no app has another handler of it).
        /// </summary>
        public void ShowPublishIssuesDialog()
        {
            rpcActivateMarkers(this, null);
        }

        /// <summary>Starts the ShareGUI (once) and gives it to then (not called when it cannot start).</summary>
        void WithUploader(Action<AppClient> then)
        {
            if (CurrentUploaderApp != null && CurrentUploaderApp.IsConnected)
            {
                then(CurrentUploaderApp);
                return;
            }
            if (!connected)
                return;
            rpc.request(appShare, "rpcRequestUploaderStart", null, (res, data) =>
            {
                var gui = data == null ? null : ServiceClient.Singleton.GetApp(MsgArg.Deserialize(data).asInt.val);
                CurrentUploaderApp = gui;
                if (gui != null)
                    then(gui);
            });
        }

        /// <summary>Stops the ShareGUI's uploader jobs (all of them, or only this viewer's when onlyMine); done runs after.</summary>
        public void RequestUploaderStop(bool onlyMine, Action done)
        {
            if (CurrentUploaderApp == null)
            {
                if (done != null) done();
                return;
            }
            CurrentUploaderApp.rpc.request("rpcRequestUploaderStop", MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = onlyMine } }),
                (res, data) => { if (done != null) MainThreadActions.Add(done); });
        }

        /// <summary>The clipboard's image (PNG) read by the ShareGUI; null when it holds none or the service is not running.</summary>
        public void RequestClipboardGetImage(Action<byte[]> answer)
        {
            if (!connected)
            {
                answer(null);
                return;
            }
            WithUploader(gui => gui.rpc.request("rpcRequestClipboardGetImage", null, (res, data) => answer(data)));
        }

        /// <summary>
        /// Asks the CAD hosts to show an issue's view (with the viewer's camera when given); onFinish gets
        /// their answer (-1 when no host answered).
        /// </summary>
        public void OpMarkerView(Marker marker, bool markerDoubleClick, ClashView flags, int clashIndex, Marker.CameraTransform camera, Action<int> onFinish)
        {
            var msg = new SMarkerApi { code = SMarkerApi.Code.MarkerView, marker = marker.create(false) };
            if (camera != null)
                msg.marker.camera = camera.create();
            bool any = false;
            ServiceClient.Singleton.EnumerateApps(app =>
            {
                if (app == this || app == appShare || app.config.type == AppType.Viewer || app.config.type == AppType.Share)
                    return true;
                any = true;
                app.rpc.request("rpcRequestMarker", SMarkerApi.SerializeToBytes(msg), (res, data) =>
                {
                    int result = data != null ? SMarkerApi.Deserialize(data).result : -1;
                    MainThreadActions.Add(() => onFinish(result));
                });
                return true;
            });
            if (!any)
                onFinish(-1);
        }

        // ------------------- what the CAD hosts and the ShareGUI ask of the viewer -------------------

        /// <summary>
        /// Tells the other apps (and the service's mirror) the open project, or that none is open, and
        /// whether the viewer is ready for a CAD's issue (the CAD holds its issue until then).
        /// </summary>
        void postProject(ralveto.Project project)
        {
            var msg = new MsgViewer { code = project == null ? MsgViewer.Code.CurProjectClose : MsgViewer.Code.CurProjectOpen };
            if (project != null)
            {
                var reference = project.GetProjectReference();
                msg.projectRef = new ProjectRef { bucketName = reference.BucketName, filePath = reference.FilePath };
                msg.projectTitle = project.Title;
            }
            PostBroadcast(MsgViewer.SerializeToBytes(msg));
            rpc.actionBroadcast("rpcOnGuiReady", MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = project != null } }));
        }

        /// <summary>A CAD's new issue (AppCadMasterClient.PostMarker): made in the open project, with the CAD's snapshot and camera.</summary>
        public void rpcMarker(AppCommon from, byte[] data)
        {
            var smarker = SMarkerApi.Deserialize(data).marker;
            if (smarker != null)
                MainThreadActions.Add(() => CreateExternalIssue(smarker));
        }

        /// <summary>The issue of a CAD's marker in the open project (null when none is open).</summary>
        public static MarkerComponent CreateExternalIssue(SMarker smarker)
        {
            if (LoadedProject.Instance == null)
                return null;
            var texture = new UnityEngine.Texture2D(2, 2);
            if (smarker.snapshot != null && smarker.snapshot.buffer_original != null)
                texture.LoadImage(smarker.snapshot.buffer_original);
            var template = NN<IssueTemplateData>.TryCreate(new IssueTemplateData(smarker.title)).Value;
            return aux.Singleton<Markers2>.Instance.UserFinishedExternalMarkerCreation(template, new aux.LocalTexture(texture), smarker, null);
        }

        /// <summary>A CAD or the ShareGUI (data: the CAD's peer) has the viewer show its issues.</summary>
        public void rpcActivateMarkers(AppCommon from, byte[] data)
        {
            MainThreadActions.Add(() =>
            {
                if (LoadedProject.Instance != null)
                    ui.screens.SceneScreen.Instance.OpenIssueTracker();
            });
        }

        RPC.ProgressAsync importClashes;

        /// <summary>
        /// The ShareGUI's clash import into the project this viewer has open: the viewer holds the lock,
        /// asks for the issues ("start"; "closed" when no issues are open here, so the ShareGUI writes the
        /// project itself), takes them in batches (rpcImportClashes actions) and says "end" after the last.
        /// </summary>
        public void rpcImportClashes(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            var task = (RPC.ProgressAsync)progress;
            progress.AddCancelRequestListener(() => answer(null));
            MainThreadActions.Add(() =>
            {
                if (!Marker.api.IsOpen())
                {
                    task.post("closed");
                    return;
                }
                importClashes = task;
                task.post("start");
            });
        }

        /// <summary>A batch of the clash import's issue operations; null after the last.</summary>
        public void rpcImportClashes(AppCommon from, byte[] data)
        {
            MainThreadActions.Add(() =>
            {
                if (data != null)
                {
                    foreach (var op in SMarkerOperations.Deserialize(data).operations)
                        Marker.api.addImportClashOp(op);
                    return;
                }
                Marker.api.FlushCache();
                if (importClashes != null)
                    importClashes.post("end");
                importClashes = null;
            });
        }

        /// <summary>
        /// The ShareGUI reads the project's issues (loadMarkers): the viewer writes its issue changes to the
        /// project ("flushed") and holds the lock until the ShareGUI is done; "viewer_busy" while opening.
        /// </summary>
        public void rpcFlushMarkesCache(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            var task = (RPC.ProgressAsync)progress;
            progress.AddCancelRequestListener(() => answer(null));
            MainThreadActions.Add(() =>
            {
                if (aux.Singleton<ProjectOpener>.Instance.Buzy)
                {
                    task.post("viewer_busy");
                    return;
                }
                if (Marker.api.IsOpen())
                    Marker.api.FlushCache();
                task.post("flushed");
            });
        }

        static byte[] resultArg(ResultInfo res)
        {
            return MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = (int)res.res }, asString = res.info });
        }

        /// <summary>The ShareGUI's import revision goes into the viewer's branch of the open project (it is written here, where the project is open).</summary>
        public void rpcRequestMoveImportToViewer(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var args = MoveImportToViewerArgs.Deserialize(data);
            MainThreadActions.Add(() =>
            {
                var project = LoadedProject.Instance;
                answer(resultArg(project == null ? new ResultInfo(Result.NoData, "no project open") : project.MoveImportToViewer(args)));
            });
        }

        /// <summary>After the ShareGUI synced the project, the open project's viewer branch takes the new revision.</summary>
        public void rpcRequestUpdateViewerRevizionBranch(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MainThreadActions.Add(() =>
            {
                var project = LoadedProject.Instance;
                bool done = project != null && project.UpdateViewerRevizionBranch(true);
                answer(resultArg(done ? ResultInfo.Ok : new ResultInfo(Result.Error, "can't update viewer revision")));
            });
        }

        /// <summary>An issue of the open project for a browser link (ShareGUI's issue_tracker command); no answer data when it is not there.</summary>
        public void rpcRequestCommentRead(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var id = Id_holder.Deserialize(data).id;
            MainThreadActions.Add(() =>
            {
                Marker marker = findIssue(id);
                answer(marker == null ? null : VimComment.SerializeToBytes(new VimComment { id = id, title = marker.Title }));
            });
        }

        public void rpcRequestCommentDelete(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var id = Id_holder.Deserialize(data).id;
            MainThreadActions.Add(() =>
            {
                Marker marker = findIssue(id);
                if (marker != null)
                    Marker.api.Delete(marker);
                answer(null);
            });
        }

        static Marker findIssue(ulong id)
        {
            if (LoadedProject.Instance == null || !Marker.api.IsOpen())
                return null;
            List<Marker> loaded;
            Marker.api.GetAllLoaded(out loaded);
            return loaded.Find(m => (ulong)m.Id == id);
        }

        /// <summary>Before the ShareGUI reads an issue again, the viewer leaves a panel or box over its scene.</summary>
        public void rpcRequestCloseControlPanel(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MainThreadActions.Add(() =>
            {
                var features = aux.Singleton<application.logic.FeaturesController>.Instance;
                if (LoadedProject.Instance != null && features.CurrentState != application.logic.ScreensEnum.SCENE_SCREEN)
                    features.ChangeCurrentState(application.logic.ScreensEnum.SCENE_SCREEN);
                answer(null);
            });
        }
    }
}
