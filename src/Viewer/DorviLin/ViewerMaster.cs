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
        }

        static bool initialized;

        /// <summary>Joins the service (the app is registered with the client once; a later start joins again).</summary>
        public static void Initialize()
        {
            if (!initialized)
                ServiceClient.Singleton.Init(instance, newAppMirror);
            initialized = true;
            ServiceClient.Singleton.Begin(30, true, connected => SLog.Write("ViewerMaster: connected {0}", connected));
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
            if (app == appShare)
                appShare.eventOnLockHost += onLockHost;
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

        /// <summary>Has the ShareGUI show the dialog that publishes the issues made in the CAD hosts.</summary>
        public void ShowPublishIssuesDialog()
        {
            WithUploader(gui => rpc.action("rpcActionActivateMarkers", null, gui));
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
    }
}
