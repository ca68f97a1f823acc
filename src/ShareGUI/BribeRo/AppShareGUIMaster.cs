using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ralveto;
using LogStopwatch = ralveto.Utils.LogStopwatch;
using LogHelper = ralveto.Utils.LogHelper;
using MainThreadActions = vim.MainThreadActions;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
        public bool active = false;

        Action<List<string>> answerLogFiles = null;
        public Action<AppClient> OnAppDisconnected = null;

        vim.SMarkerApi answerClashesParts = null;

        Export export = null;
        AppCommon preview_cad_app = null;
        AppViewerMirrorClient viewerMirrorClient = null;
        public ImportSheduler importSheduler = null;

        AppCommon uploader_viewer_app = null;

        /// <summary>
        /// Locks the project for the CAD peer, then loads its markers. The answer always runs on
        /// the main thread and gets the lock progress so the caller can release it.
        /// </summary>
#if false
        void loadMarkers(AppCadMirrorClient appCad, Project project, Action<RPC.Result, ResultInfo, ralveto.ProgressAsyncInterface> answer)
        {
            ProgressAsyncInterface lockProgress = null;
            int try_counter = 0;
            Action lockMarkers = null;
            lockMarkers = new Action(() =>
            {
                appCad.DoCadMirrorLoadMarkers(lockProgress, new Action<RPC.Result, ResultInfo>((RPC.Result res, ResultInfo resInfo) =>
                {
                    MainThreadActions.Add(new Action(() =>
                    {
                        // Cancelling the lock progress stops the chain. Neither a retry nor the
                        // answer runs after a cancel.
                        if (lockProgress == null || !lockProgress.isCancelRequest())
                        {
                            // An interrupted model load still counts as an answer rather than an
                            // error. The message is only cleared on full success.
                            if (resInfo.IsOk || res == RPC.Result.LoadModelInterrupted)
                            {
                                if (res == RPC.Result.Ok)
                                {
                                    App.THIS.markersWindow.show_message(null);
                                }
                                answer.Invoke(res, resInfo, lockProgress);
                            }
                            else if (resInfo.res == Result.AnotherCadProcess && try_counter < 100)
                            {
                                ++try_counter;
                                MainThreadActions.Add(1000, lockMarkers);
                            }
                            else
                            {
                                SLog.Write("loadMarkers.lockMarkers.DoCadMirrorLoadMarkers: {0}", resInfo);
                                // Any other failure is logged and reported as an RPC success. The
                                // caller sees the failure only through resInfo.
                                answer.Invoke(RPC.Result.Ok, resInfo, lockProgress);
                            }
                        }
                    }));
                }));
            });

            lockProgress = appCad.DoCadMirrorLock(project, new Action<RPC.Result, ProgressAsyncInterface>((RPC.Result res, ProgressAsyncInterface lockedProgress) =>
            {
                MainThreadActions.Add(new Action(() =>
                {
                    if (lockProgress == null || !lockProgress.isCancelRequest())
                    {
                        if (res == RPC.Result.Ok)
                        {
                            lockMarkers();
                        }
                        else // LoadModelInterrupted, LoadModelCanceled or any other RPC error
                        {
                            answer.Invoke(res, ResultInfo.Ok, lockProgress);
                        }
                    }
                }));
            }));
        }
#endif // rival of AppShareGUIMaster.ImportShedulerAndLoadMarkers.cs loadMarkers (the fuller copy is built)

        /// <summary>
        /// Saves marker changes. When this process holds the lock they go to the project file. When
        /// a viewer holds the project they are streamed to it. The answer's last argument is the
        /// viewer peer id, or -1.
        /// </summary>
        void saveMarkers(AppCadMirrorClient appCad, Project project, LinkedList<vim.SMarkerOperation> saved_log, ralveto.ProgressAsyncInterface lockProgress,
            vim.SyncClashesOptions syncClashesOptions, Action<RPC.Result, ResultInfo, int> answer)
        {
            ProgressAsyncInterface lockViewerProgress = null;
            ProgressAsyncInterface lockTrancferProgress = null;

            Action requestLock = null;

            int try_counter = 0;
            AppViewerMirrorClient viewer = null;

            Action updateSyncClashesOptions = new Action(() =>
            {
                Project.SceneDesc desc = project.Prj4_GetSceneDesc();
                if (desc != null)
                {
                    vim.SyncClashesOptions default_sync_clashes_options = new vim.SyncClashesOptions();
                    default_sync_clashes_options.SetDefault(true);
                    // Options equal to the defaults are stored as null, so a scene that keeps the
                    // defaults does not store an explicit copy of them.
                    if(vim.SyncClashesOptions.IsEquals(syncClashesOptions, default_sync_clashes_options, true))
                        syncClashesOptions = null;
                    // The scene is only rewritten when either stored copy differs from the options
                    // in use. Both copies are then set to the same value.
                    if (!vim.SyncClashesOptions.IsEquals(desc.Data.prev_sync_clashes_options, syncClashesOptions, true) ||
                        !vim.SyncClashesOptions.IsEquals(desc.Data.sync_clashes_options, syncClashesOptions, true))
                    {
                        desc.Data.sync_clashes_options = syncClashesOptions;
                        desc.Data.prev_sync_clashes_options = syncClashesOptions;
                        project.Prj4_UpdateSceneDesc(desc.Data);
                    }
                }
                else 
                {
                    vim.SyncClashesOptions default_sync_clashes_options = new vim.SyncClashesOptions();
                    default_sync_clashes_options.SetDefault(true);
                    // With no scene description yet, one is created only when the options differ
                    // from the defaults.
                    if (!vim.SyncClashesOptions.IsEquals(syncClashesOptions, default_sync_clashes_options, true))
                    {
                        vim.SceneDescContent content = new vim.SceneDescContent()
                        {
                            apply_project_location = true,
                            sync_clashes_options = syncClashesOptions,
                            prev_sync_clashes_options = syncClashesOptions
                        };
                        project.Prj4_UpdateSceneDesc(content); 
                    }
                }
            });

            Action saveToProject = new Action(() =>
            {
                LinkedList<vim.SMarkerOperation> cache_list = vim.Marker.api.getCache().getLogChanges();
                if (cache_list.Count > 0)
                {
                    Dictionary<string, string> properties = new Dictionary<string, string>();
                    properties.Add("count", cache_list.Count.ToString());
                    Statistic.Add(vim.StatActionType.MARKER_CHANGES_SAVE, 0, properties);
                    if (saved_log.Count > 0)
                    {
                        // Walks the saved log from its last node back to the first and pushes each
                        // to the front, so the earlier saved operations end up ahead of the new
                        // cache changes in their original order. For saved A,B and cache C this
                        // gives A,B,C.
                        for (LinkedListNode<vim.SMarkerOperation> it = saved_log.Last; it != null; it = it.Previous)
                            cache_list.AddFirst(it.Value);
                    }
                    vim.Marker.api.FlushCache();
                }

                vim.Marker.api.CloseProject();
                updateSyncClashesOptions();

                // Both project locks are cancelled before the viewer is launched, so the viewer
                // can open the project.
                if (lockProgress != null)
                    lockProgress.CancelRequest();
                if (lockViewerProgress != null)
                    lockViewerProgress.CancelRequest();

                //include new changes
                    launchViewer(project.GetProjectReference(), null, (ResultInfo resInfo, AppViewerMirrorClient _viewer) =>
                    {
                        if (_viewer != null)
                        {
                            // Tells the viewer which CAD peer's markers to activate. A peer id of
                            // -1 is reported when no viewer could be found or started.
                            _viewer.rpc.action("rpcActivateMarkers",
                                MsgArg.SerializeToBytes(new MsgArg()
                                {
                                    asInt = new MsgArgInt()
                                    {
                                        val = appCad.PeerID
                                    }
                                }), _viewer, false);

                            answer(RPC.Result.Ok, ResultInfo.Ok, _viewer.PeerID);
                        }
                        else
                        {
                            answer(RPC.Result.Ok, ResultInfo.Ok, -1);
                        }
                    });
            });

            Action saveToViewer = new Action(() =>
            {
                if (viewer != null)
                {
                    LinkedList<vim.SMarkerOperation> cache_list = vim.Marker.api.getCache().getLogChanges();
                    int count = cache_list.Count, it = 0;
                    LinkedListNode<vim.SMarkerOperation> cache_item = cache_list.First;
                    if (count > 0)
                    {
                        Dictionary<string, string> properties = new Dictionary<string, string>();
                        properties.Add("count", count.ToString());
                        Statistic.Add(vim.StatActionType.MARKER_CHANGES_SAVE, 0, properties);
                    }
                    while (it < count)
                    {
                        vim.SMarkerOperations send_list = new vim.SMarkerOperations();
                        send_list.operations = new List<vim.SMarkerOperation>();
                        // Sends the changes in batches of at most 32 operations per call. For 70
                        // changes that is three calls carrying 32, 32 and 6 operations.
                        for (int i = 0; i < 32 && it < count; ++i)
                        {
                            send_list.operations.Add(cache_item.Value);
                            ++it;
                            cache_item = cache_item.Next;
                        }
                        viewer.rpc.action("rpcImportClashes", vim.SMarkerOperations.SerializeToBytes(send_list), viewer, false);
                    }

                    updateSyncClashesOptions();

                    //end to ac-viewer
                    viewer.rpc.action("rpcImportClashes", null, viewer, false);
                    vim.Marker.api.CloseProject();
                }
            });

            Action requestTransfer = new Action(() =>
            {
                lockTrancferProgress = viewer.rpc.requestLock("rpcImportClashes", null,
                        (ralveto.ProgressAsyncInterface prs, int peerId) =>
                        {

                        },
                        (ProgressAsyncInterface prs) =>
                        {

                        },
                        (ralveto.ProgressAsyncInterface prs, int peerId) =>
                        {

                        },
                        (RPC.Result res) =>
                        {
                            if (res != RPC.Result.Ok)
                            {
                                MainThreadActions.Add(new Action(() =>
                                {
                                    if (lockTrancferProgress == null || !lockTrancferProgress.isCancelRequest())
                                    {
                                        SLog.Write("saveToViewer: rpc.error: {0}", res.ToString());
                                        answer(res, ResultInfo.Ok, -1);
                                    }
                                }));
                            }
                        },
                        (ProgressAsyncInterface prs, string message) =>
                        {
                            MainThreadActions.Add(new Action(() =>
                                {
                                    // The lock holder's messages drive the transfer. "closed"
                                    // means the viewer let go, so the save goes to the project.
                                    // "start" sends the batches, and "end" releases the lock and
                                    // reports success with no viewer id.
                                    if ("closed".Equals(message))
                                    {
                                        saveToProject();
                                    }
                                    else if ("start".Equals(message))
                                    {
                                        saveToViewer();
                                    }
                                    else if ("end".Equals(message))
                                    {
                                        prs.CancelRequest();
                                        answer(RPC.Result.Ok, ResultInfo.Ok, -1);                                        
                                    }
                                    
                                }));
                        });               
            });

            requestLock = new Action(() =>
            {
                string folder = project.GetProjectReference().FolderName;
                lockViewerProgress = appShare.rpc.requestLock("rpcLockHostProject",
                    MsgArg.SerializeToBytes(new MsgArg() { asString = folder }), 
                    (ProgressAsyncInterface prs, int peerId) =>
                    {
                        MainThreadActions.Add(new Action(() =>
                            {
                                if (!prs.isCancelRequest())
                                {
                                    viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;                                    
                                    // The lock is only used to find the holder, so it is cancelled
                                    // at once. Later callbacks check the cancel flag and return
                                    // without acting.
                                    prs.CancelRequest();
                                    // Only a viewer with no custom id or with the "EDITOR" id may
                                    // take the changes. Any other holder is retried every half
                                    // second, up to 100 times, before the project is reported as
                                    // locked.
                                    if (viewer == null || (!string.IsNullOrEmpty(viewer.config.custom_id) && viewer.config.custom_id != "EDITOR"))
                                    {
                                        if (try_counter < 100)
                                        {
                                            ++try_counter;
                                            MainThreadActions.Add(0.5, requestLock);
                                        }
                                        else
                                        {
                                            ResultInfo resInfo = new ResultInfo(Result.LoadModelDatabaseIsLocked, "project locked not viewer process");
                                            SLog.Write("saveMarkers.requestLock: {0}", resInfo);
                                            answer(RPC.Result.Ok, resInfo, -1);
                                        }
                                    }
                                    else
                                        requestTransfer();
                                }
                            }));
                    },
                    (ProgressAsyncInterface prs) =>
                    {
                        // The lock was granted to this process, which means no viewer holds the
                        // project, so the changes are written to the project file.
                        MainThreadActions.Add(new Action(() =>
                        {
                            if (!prs.isCancelRequest())
                            {
                                saveToProject();
                            }
                        }));
                    },
                    (ProgressAsyncInterface prs, int peerId) =>
                    {

                    },
                    (RPC.Result res) =>
                    {
                        if (res != RPC.Result.Ok)
                        {
                            MainThreadActions.Add(new Action(() =>
                            {
                                if (lockViewerProgress == null || !lockViewerProgress.isCancelRequest())
                                {
                                    SLog.Write("saveMarkers.requestLock: rpc.error: {0}", res);
                                    viewer = null;
                                    answer(res, ResultInfo.Ok, -1);
                                }
                            }));
                        }
                    }, null);
            });

            // A lock that is still live, not cancelled and not ended means this process already
            // holds the project, so it writes straight to the project. Otherwise it first asks
            // which process holds the project and whether it is a viewer.
            if (lockProgress != null && !lockProgress.isCancelRequest() && !lockProgress.TaskEnded)
                saveToProject();
            else
                requestLock();
        }

        [System.Runtime.InteropServices.DllImport("Kernel32.dll")]
        public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        void dialogClashes(AppCadMirrorClient appCad, Project project, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesOptions prevSyncClashesOptions, Action<bool> answer)
        {
            ClashesWindow dlg = new ClashesWindow();
            dlg.Init(appCad, project, syncClashesOptions, prevSyncClashesOptions, (bool res) =>
            {
                dlg.close();

                answer(res);
            });

            App.THIS.clashesWindow = dlg;
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;
            dlg.Show();
        }

        /// <summary>
        /// Sends the project's marker changes to the CAD peer in batches on a pool thread, with a
        /// cancellable wait dialog, then tells it the export's end. The answer gets the result and
        /// the viewer's peer id (-1: none), or (-1, -1) when cancelled.
        /// </summary>
        void doExportClashes(AppCadMirrorClient appCad, Project project, Action<int, int> answer)
        {
            object lock_answer = new object();

            // Both the wait-dialog cancel and the progress path call this. The lock together with
            // the null check on answerClashesParts makes sure the marker API is disposed once and
            // the answer is given only once.
            Action<int, int, ProgressAsyncInterface> doAnswer = (int total_count, int part_count, ProgressAsyncInterface prs) =>
            {
                bool done = false;
                lock (lock_answer)
                {
                    if (answerClashesParts != null)
                    {
                        done = true;
                        answerClashesParts.Dispose();
                        answerClashesParts = null;
                    }
                }
                if (done)
                {
                    if (prs != null)
                        prs.CancelRequest();
                    answer(total_count, part_count);
                }
            };

            App.THIS.markersWindow.show_wait(new Action(() =>
                {
                    doAnswer(-1, -1, null);
                }), MarkersWindow.WaitMessageId.LoadMarkers, true);

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((object state) =>
                {
                    Action<Result, ResultInfo, ProgressAsyncInterface> anwerMarkers =
                    (Result res, ResultInfo resInfo, ProgressAsyncInterface prs) =>
                    {
                        MainThreadActions.Add(new Action(() =>
                        {
                            float prog = project.Prj4_PropAsInt((ralveto.db.ProjectPropType)2) - 10;
                            const int total_count = 8;
                            if (resInfo.IsOk)
                            {
                                LinkedList<vim.SMarkerOperation> cache_list = vim.Marker.api.getCache().getLogChanges();
                                prog += 10 * cache_list.Count / total_count;
                                int it = 0;
                                LinkedListNode<vim.SMarkerOperation> cache_item = cache_list.First;
                                while (it < cache_list.Count)
                                {
                                    vim.SMarkerOperations send_list = new vim.SMarkerOperations();
                                    send_list.operations = new List<vim.SMarkerOperation>();
                                    for (int i = 0; i < 32 && it < cache_list.Count; ++i)
                                    {
                                        send_list.operations.Add(cache_item.Value);
                                        ++it;
                                        cache_item = cache_item.Next;
                                    }
                                    appCad.DoCadMirror_SendToEvvirel_UpdateClashesParts(vim.SMarkerOperations.SerializeToBytes(send_list));

                                    // When the user has already cancelled and the API is released,
                                    // sending stops partway through.
                                    lock (lock_answer)
                                    {
                                        if (answerClashesParts == null)
                                            return;
                                    }

                                    prog = (State.FileTransferring - 10) + (prog * 10 / total_count);
                                    //update progress
                                    BackgroundFileTransferringWindow wnd = App.THIS.markersWindow.fileTransfer as BackgroundFileTransferringWindow;
                                    if (wnd != null)
                                        wnd.setProg((int)prog);

                                    // Short pause between batches so the receiver is not flooded.
                                    System.Threading.Thread.Sleep(20);
                                }
                                vim.Marker.api.FlushCache();                                
                            }
                            appCad.DoCadMirror_SendToEvvirel_SetStateDone(resInfo, doAnswer);
                        }));
                    };

                    // answerClashesParts is set inside the callback under the same lock that the
                    // answer path uses.
                    lock (lock_answer)
                    {
                        project.RequestMarkersData_KeepOpenAndCall((Result res, ResultInfo resInfo, vim.SMarkerApi markerApi, ProgressAsyncInterface prs) =>
                            {
                                answerClashesParts = markerApi;
                                MainThreadActions.Add(new Action(() =>
                                {
                                    appCad.DoCadMirror_SendToEvvirel_SetLock(project, res, resInfo, prs, anwerMarkers);
                                }));
                            });
                    }
                }));
        }

        void sessionLogFilesOnConnected(AppClient app)
        {
            app.rpc.request("rpcRequestLogFiles", null, (RPC.Result rpcRes, byte[] data) =>
            {
                if (data != null)
                {
                    List<string> anw = DorviLin.MsgStrings.Deserialize(data).list;
                    // The list is filled by RPC callbacks and read when logs are copied, so both
                    // sides lock on it.
                    lock (sessionLogFiles)
                    {
                        sessionLogFiles.AddRange(anw);
                    }
                }
            });
        }

        public override void RequestLogFiles(Action<List<string>> answer)
        {
            // While the host log path is not known yet, the callback is kept. OnHostInited then
            // serves it once the path exists.
            if (string.IsNullOrEmpty(LogHelper.LogFilePath))
            {
                answerLogFiles = answer;
            }
            else
            {
                LogHelper.RequestLogFiles(answer);
            }
        }
        public void OnHostInited()
        {
            if(answerLogFiles != null)
                LogHelper.RequestLogFiles(answerLogFiles);
        }

        /// <summary>
        /// Gathers the known session log files into a fresh temp folder. Returns null on any
        /// failure.
        /// </summary>
        private string copySessionLogFilesToTmp()
        {
            try
            {
                List<string> files = new List<string>();
                lock (sessionLogFiles)
                {
                    files.AddRange(sessionLogFiles);
                }
                if (!string.IsNullOrEmpty(LogHelper.LogFilePath))
                {
                    files.Add(LogHelper.LogFilePath);
                }
                string path = System.IO.Path.GetTempPath();
                path = System.IO.Path.Combine(path, "EvvirelLogs");
                // The temp folder is deleted and created again each time, so it only holds files
                // from this gathering. A file name that repeats overwrites the earlier copy.
                if (System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.Delete(path, true);
                }
                System.IO.Directory.CreateDirectory(path);
                foreach (string it in files)
                {
                    string tmp = System.IO.Path.Combine(path, System.IO.Path.GetFileName(it));
                    System.IO.File.Copy(it, tmp, true);
                }

                return path;
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                return null;
            }
        }

        public void ShowFolderLogFiles()
        {
            // Falls back to the working folder's ".logs" when nothing could be gathered or copying
            // failed.
            string path = copySessionLogFilesToTmp(App.TimeStarted, DateTime.Now);
            if (string.IsNullOrEmpty(path))
                path = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, ".logs");

            System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
        }

        /// <summary>
        /// Copies .log and .png files from the working log folder that were active within the given
        /// time window.
        /// </summary>
        public static string copySessionLogFilesToTmp(DateTime beginDate, DateTime endDate)
        {
            try
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(System.IO.Path.Combine(ralveto.Utils.GlobalConfig.GetWorkingFolder(), ".logs"));

                string[] extensions = new string[] { ".log", ".png" };
                var files = from fi in di.GetFiles()
                            where extensions.Contains(fi.Extension)
                            select fi;

                List<System.IO.FileInfo> logFiles = new List<System.IO.FileInfo>();
                using (new LogStopwatch(String.Format("Gathering log files from beginDate = {0} to endDate = {1}", beginDate, endDate), () =>
                {
                    SLog.Flush();
                }, true, false))
                {
                    foreach (var fi in files)
                    {
                        fi.Refresh();
                        // Keeps files whose lifetime overlaps the window: created no later than
                        // the end and last written no earlier than the start.
                        if (fi.CreationTime <= endDate && fi.LastWriteTime >= beginDate)
                            logFiles.Add(fi);
                    }

                    // Returns null when no file matches, and callers take null as "use the
                    // fallback folder".
                    if (logFiles.Count == 0)
                        return null;

                    SLog.Write("{0} log files found", logFiles.Count);
                    SLog.Flush();

                    string path = System.IO.Path.GetTempPath();
                    path = System.IO.Path.Combine(path, "EvvirelLogs");
                    if (System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.Delete(path, true);
                        // Short waits after deleting and creating the folder, before the copy
                        // starts.
                        System.Threading.Thread.Sleep(500);
                    }
                    System.IO.Directory.CreateDirectory(path);

                    System.Threading.Thread.Sleep(100);

                    string last_error = String.Empty;
                    foreach (var fi in logFiles)
                    {
                        string tmp = System.IO.Path.Combine(path, fi.Name);
                        int i = 0;
                        // Each copy gets three tries 100 ms apart, since a log file may still be
                        // open for writing. A file that fails all three is logged and skipped, so
                        // the rest are still copied.
                        for (; i < 3; ++i)
                        {
                            try
                            {
                                System.IO.File.Copy(fi.FullName, tmp, true);
                                break;
                            }
                            catch (Exception e)
                            {
                                last_error = e.Message;
                                System.Threading.Thread.Sleep(100);
                            }
                        }
                        // i reaches 3 only when no try succeeded, because a success breaks out of
                        // the loop early.
                        if (i == 3)
                        {
                            SLog.Write("Can't copy from : {0} to {1}; {2}", fi.FullName, tmp, last_error);
                            SLog.Flush();
                        }
                    }

                    return path;
                }
            }
            catch (Exception e)
            {
                SLog.Error("{0}", e.ToString());
                return null;
            }
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            sessionLogFilesOnConnected(app);
            webShareOnlineOnConnected(app);
        }

        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);

            if (OnAppDisconnected != null)
                OnAppDisconnected.Invoke(app);
        }

        void requestProject(IntPtr parent, Action<amazon.lib.RevisionControl.ProjectItem, bool?> answer)
        {
            ProjectsWindow dlg = new ProjectsWindow();
            dlg.Init((amazon.lib.RevisionControl.ProjectItem item, bool? ok) =>
            {
                dlg.close();

                answer(item, ok);
            });
            if (parent != IntPtr.Zero)
            {
                WindowInteropHelper helper = new WindowInteropHelper(dlg);
                helper.Owner = parent;
            }
            App.THIS.projectsWindow = dlg;
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;
            dlg.Show();
        }

        public void showMarkersWindow(IntPtr parent, string title = null)
        {
            MarkersWindow markers = new MarkersWindow();
            if (parent != IntPtr.Zero)
            {
                WindowInteropHelper helper = new WindowInteropHelper(markers);
                helper.Owner = parent;                
            }
            if (title != null)
                markers.Title = title;
            App.THIS.markersWindow = markers;
            markers.Show();
        }

        public void showError(string custom)
        {
            showError(RPC.Result.Ok, ResultInfo.Ok, custom);
        }

        public void showError(RPC.Result rpcRes)
        {
            showError(rpcRes, ResultInfo.Ok, null);
        }

        public void showError(ResultInfo resInfo)
        {
            showError(RPC.Result.Ok, resInfo, null);
        }

        public void showError(RPC.Result rpcRes, ResultInfo resInfo, string custom)
        {
            string str = String.Format("rpc: {0}, result: {1}, custom: {2}", rpcRes.ToString(), resInfo.ToString(), custom);
            SLog.Write("Error: {0}", str);

            // Errors cancelled by the user are logged but never shown.
            if (resInfo.res == Result.CanceledByUser)
                return;

            if (App.THIS.markersWindow != null)
            {
                if (resInfo.res == Result.NoInternetConnection)
                    App.THIS.markersWindow.show_warning(LocResources.Resources.Error_NoInternet1, LocResources.Resources.Error_NoInternet2);
                else if (resInfo.res == Result.NoSceneContent)
                    App.THIS.markersWindow.show_warning("The export failed because the scene is empty.", "");
                else if (resInfo.res == Result.InvalidSubscription && !String.IsNullOrEmpty(custom) && !String.Equals(custom, resInfo.info))
                    App.THIS.markersWindow.show_warning(custom, "");
                else if (resInfo.res == Result.UploadTooLong)
                    App.THIS.markersWindow.show_warning(resInfo.info, "");
                else
                    App.THIS.markersWindow.show_error(str);
            }
        }

        void requestCreateProject(string project_name, Action<ResultInfo, Project, bool> answer)
        {
            App.THIS.markersWindow.show_new(project_name, (amazon.lib.RevisionControl.CreateProjectParams prm, bool back) =>
            {
                // back = the user chose to go back. A null prm with no back is a plain cancel.
                // Both answer Ok with no project.
                if (back)
                {
                    answer(ResultInfo.Ok, null, true);
                }
                else if (prm == null)
                {
                    answer(ResultInfo.Ok, null, false);
                }
                else
                {
                    RevisionControl.Prj4_RequestCreateProject(prm, (ResultInfo res, Project prj) =>
                        {
                            // The creation result comes back off the UI thread, so the answer is
                            // moved to the main thread.
                            MainThreadActions.Add(new Action(() =>
                                {
                                    if (!res.IsOk)
                                    {
                                        SLog.Write("BribeRo: Create Project error {0}", res.ToString());
                                    }
                                    else
                                    {
                                        Statistic.Add(vim.StatActionType.CREATE_PROJECT);
                                    }

                                    answer(res, prj, false);
                                }));
                        }, false);
                }
            });
        }

        /// <summary>
        /// Finds the viewer that holds the project's lock. The answer runs once, with null when no
        /// usable viewer is found.
        /// </summary>
        void requestFindViewer(ralveto.ProjectReference reference, Action<AppViewerMirrorClient> answer)
        {           
            string folder = projectFolder(reference);
            appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg() { asString = folder }),
                (ProgressAsyncInterface prs, int peerId) =>
                {
                    prs.CancelRequest();
                    // answer is cleared before it is called, so the final result callback does not
                    // answer a second time after a lock callback already did.
                    Action<AppViewerMirrorClient> tmp_answer = answer;
                    answer = null;
                    AppViewerMirrorClient viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
                    // Viewers with a custom id other than "EDITOR" or "DEBUG" are not treated as
                    // usable viewers.
                    if(viewer != null && !string.IsNullOrEmpty(viewer.config.custom_id) && viewer.config.custom_id != "EDITOR" && viewer.config.custom_id != "DEBUG")
                        viewer = null;
                    tmp_answer(viewer);
                }, (ProgressAsyncInterface prs) =>
                {
                    prs.CancelRequest();
                    Action<AppViewerMirrorClient> tmp_answer = answer;
                    answer = null;
                    tmp_answer(null);
                }, (ProgressAsyncInterface prs, int peerId) =>
                {
                }, (RPC.Result res) =>
                {
                    if (answer != null)
                    {
                        answer(null);
                    }
                }, null);
        }

        void lockDB(ralveto.ProjectReference projectReference, Action<RPC.Result, ProgressAsyncInterface> answer)
        {
            ProgressAsyncInterface lockProgress = null;
            string folder = projectFolder(projectReference);
            // The lock progress is only passed on when the lock succeeds. On failure the caller
            // gets null.
            lockProgress = appShare.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg() { asString = folder }), (RPC.Result res) =>
            {
                if (res != RPC.Result.Ok)
                {
                    SLog.Write("BribeRo: Lock DB rpc.error {0}", res.ToString());
                    answer(res, null);
                }
                else
                    answer(res, lockProgress);                    
            });
        }

        void moveImportToViewer(ralveto.Project project, vim.MoveImportToViewerArgs moveImportToViewerArgs, Action<ResultInfo, AppViewerMirrorClient> answer)
        {
            Action<ResultInfo, AppViewerMirrorClient> doAnswer = (ResultInfo res, AppViewerMirrorClient viewer) =>
            {
                answer(res, viewer);
            };
            requestFindViewer(project.GetProjectReference(), (AppViewerMirrorClient viewer) =>
            {
                if (viewer != null)
                {
                    viewer.rpc.request("rpcRequestMoveImportToViewer", vim.MoveImportToViewerArgs.SerializeToBytes(moveImportToViewerArgs),
                        (RPC.Result res, byte[] data) =>
                        {
                            MainThreadActions.Add(new Action(() =>
                                {
                                    // When the viewer fails or refuses the move, the import is
                                    // moved locally instead. The viewer is still passed on.
                                    if (res != RPC.Result.Ok)
                                    {
                                        SLog.Write("MoveImportToViewer rpc.error {0} - try move local", res.ToString());
                                    }
                                    else
                                    {
                                        MsgArg msgRes = MsgArg.Deserialize(data);
                                        ResultInfo resInfo = new ResultInfo((Result)msgRes.asInt.val, msgRes.asString);
                                        if (resInfo.IsOk)
                                        {
                                            doAnswer(resInfo, viewer);
                                            return;
                                        }
                                        else
                                        {
                                            SLog.Write("MoveImportToViewer error {0} - try move local", resInfo.ToString());
                                        }
                                    }

                                    doAnswer(project.MoveImportToViewer(moveImportToViewerArgs), viewer);                                    
                                }));
                        });
                }
                else
                {
                    doAnswer(project.MoveImportToViewer(moveImportToViewerArgs), null);
                }
            });
        }

        /// <summary>
        /// Uses a running viewer for the project or starts one. The answer gets the viewer, or an
        /// error result with null.
        /// </summary>
        public void launchViewer(ralveto.ProjectReference reference, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> answer)
        {
            Action<ResultInfo, AppViewerMirrorClient> doAnswer = (ResultInfo resInfo, AppViewerMirrorClient viewer) =>
                {
                    answer(resInfo, viewer);
                };

            //request viewer
            requestFindViewer(reference, (AppViewerMirrorClient viewer) =>
            {
                if (viewer != null)
                {
                    doAnswer(ResultInfo.Ok, viewer);
                }
                else
                {
                    // When no viewer holds the project, one is started with the EDITOR id and the
                    // log arguments. After 2 seconds it is looked up once more. If it still is not
                    // found, a "can't start" error is reported.
                    ResultInfo resInfo = amazon.lib.WinServices.CreateProcess(amazon.lib.WinServices.ViewerLocation(),
                        String.Format("--custom_id:EDITOR --log_cach:{0} \"{1}\"",
                        LogHelper.LogFilePath,
                        reference.FilePath),
                        1);
                    if (!resInfo.IsOk)
                    {
                        doAnswer(resInfo, null);
                    }
                    else
                    {
                        MainThreadActions.Add(2000, () =>
                        {
                            requestFindViewer(reference, (AppViewerMirrorClient viewer2) =>
                                {
                                    if (viewer2 != null)
                                        doAnswer(ResultInfo.Ok, viewer2);
                                    else
                                        doAnswer(new ResultInfo(Result.ExternalError, "Can't start ac-viewer!"), null);
                                });
                        });
                    }
                }
            });
        }

        /// <summary>
        /// answer is called once with the title, or with null. preview is called only when an image
        /// was loaded, and it may arrive later from a download.
        /// </summary>
        void projectTitleAndPreview(ralveto.ProjectReference projectReference, Action<string> answer, Action<BitmapImage> preview)
        {
            if (projectReference == null)
            {
                answer(null);
                return;
            }

            if (!String.IsNullOrEmpty(projectReference.FilePath))
            {
                string title = null;
                try
                {
                    string link = null;

                    // Opened only to read the title and thumbnail link. It is disposed before any
                    // download or answer is made.
                    using (Project prj = ralveto.Project.Open(projectReference.FilePath, null, true))
                    {
                        title = prj.Title;
                        if (!prj.IsCleared)
                        {
                            link = prj.Prj4_GetTrumbUrlOrFilePath(); 
                        }
                    }

                    answer(title);

                    if (!String.IsNullOrEmpty(link))
                    {
                        // A link that contains "://" past its first character is downloaded
                        // through the cache. Any other link is read as a local file.
                        if (link.IndexOf("://") > 0)
                        {
                            amazon.lib.Web.RequestCachedDowloadUrl(link, (Result res, string path) =>
                                {
                                    if (res == Result.Success && !String.IsNullOrEmpty(path))
                                    {
                                        BitmapImage bitmap = App.BitmapImageFromFile(path);
                                        preview(bitmap);
                                    }
                                });
                        }
                        else
                        {
                            BitmapImage bitmap = App.BitmapImageFromByteArray(System.IO.File.ReadAllBytes(link));
                            if (bitmap != null)
                            {
                                preview(bitmap);
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    // An exception still answers with the title when it was read before the
                    // failure.
                    SLog.Write(e1.ToString());
                    answer(title);
                }
            }
            else if (projectReference.IsCloudProject())
            {
                amazon.lib.BelbevikProjectInfo info = null;
                // The cloud info is looked up by reference. A missing result answers null.
                RevisionControl.GetProjectInfo(projectReference, out info);
                if (info != null)
                {
                    answer(info.Name);

                    if (!String.IsNullOrEmpty(info.SmallPreviewLink))
                    {
                        amazon.lib.Web.RequestCachedDowloadUrl(info.SmallPreviewLink, (Result res, string path) =>
                        {
                            if (res == Result.Success && !String.IsNullOrEmpty(path))
                            {
                                BitmapImage bitmap = App.BitmapImageFromFile(path);
                                preview(bitmap);
                            }
                        });
                    }
                }
                else
                {
                    answer(null);
                }
            }
            else
            {
                answer(null);
            }
        }

        /// <summary>
        /// Returns null for projects that are not cloud projects, for projects without a local
        /// file, or when the file can't be opened.
        /// </summary>
        string projectRegion(ralveto.ProjectReference projectReference)
        {
            if (!projectReference.IsCloudProject())
                return null;

            if (String.IsNullOrEmpty(projectReference.FilePath))
                return null;

            try
            {
                using (Project prj = ralveto.Project.Open(projectReference.FilePath, null, true))
                {
                    return prj.Prj4_PropAsString(ralveto.db.ProjectPropType.region);
                }
            }
            catch (Exception e1)
            {
                SLog.Write(e1.ToString());
                return null;
            }
        }
    }
}
