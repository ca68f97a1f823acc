using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using DorviLin;
using ralveto;

namespace BribeRo
{
    /// <summary>A night export to run: the CAD model (cad_uuid) of a project folder, due at date.</summary>
    public class ImportTaskDefine
    {
        public DateTime date;
        public string bucketName;
        public string folderName;
        public string cad_uuid;
        public string cad_id;
        public string cad_file_path;
        public string project_title;
        public string model_name;
        /// <summary>The model's night options (its export options).</summary>
        public vim.ExportParams export_params;

        public ImportTaskDefine(DateTime date, Project.Cad cad)
        {
            var pr = cad.project.GetProjectReference();
            this.date = date;
            bucketName = pr.BucketName;
            folderName = pr.FolderName;
            cad_uuid = cad.external_uuid;
            cad_id = cad.import_local.cad_id;
            cad_file_path = cad.import_local.cad_file_path;
            project_title = cad.project.Title;
            model_name = cad.GetModelName();
            export_params = cad.import_local.export_params ?? new vim.ExportParams { model3d = true };
        }

        public string Key { get { return (folderName + "|" + cad_uuid).ToLowerInvariant(); } }
    }

    /// <summary>A night export being run: what, since when, and the CAD that does it.</summary>
    public class ImportTask
    {
        public ImportTaskDefine taskDefine;
        public DateTime started = DateTime.Now;
        public AppCadMirrorClient appCad;

        public ImportTask(ImportTaskDefine taskDefine)
        {
            this.taskDefine = taskDefine;
        }
    }

    public partial class AppShareGUIMaster
    {
        /// <summary>
        /// The night-export scheduler: each CAD model of the local projects may carry a weekly
        /// schedule (ImportLocalLocation days_of_week/time_of_day, days_exclude). The working
        /// folder's Import table keeps the marker (type 1: the time up to which the schedule was
        /// handled) and the history (type 2: one row per run, dated when it ended). A run handles
        /// every task due between the marker and its start, one at a time, then ends with the
        /// next wake-up time for the service.
        /// </summary>
        public partial class ImportSheduler
        {
            public const int MarkerRecord = 1;
            public const int HistoryRecord = 2;
            /// <summary>Longest wait for the CAD to open the model before the task is given up.</summary>
            public static TimeSpan CadLoadingTimeout = TimeSpan.FromMinutes(60.0);

            AppShareGUIMaster THIS;
            Action<byte[]> ended;
            WorkingFolderDB wfDB;
            bool checkLongMarker;
            DateTime periodEnd = DateTime.MinValue;
            bool activateGUI;

            public ImportTask CurrentTask { get; private set; }

            /// <summary>The time up to which the schedule was handled; MinValue before the first run.</summary>
            public DateTime ImportMarkerDate()
            {
                DateTime marker = DateTime.MinValue;
                withDB(db => db.try_transaction_rollback(dbc =>
                {
                    var row = dbc.Table<ralveto.db.Import>().Where(r => (Int32)r.type == MarkerRecord).FirstOrDefault();
                    if (row != null)
                        marker = row.date;
                    return ResultInfo.Ok;
                }));
                return marker;
            }

            /// <summary>The end of the period this run handles: when it started (now while idle).</summary>
            public DateTime ImportEnd()
            {
                return periodEnd == DateTime.MinValue ? DateTime.Now : periodEnd;
            }

            /// <summary>Whether the model's task of this period was already started by this run.</summary>
            public bool isSkipInPeriod(Project.Cad cad)
            {
                return startedTaskSet.Contains((cad.project.GetProjectReference().FolderName + "|" + cad.external_uuid).ToLowerInvariant());
            }

            /// <summary>
            /// The first scheduled time at or after from, within the next eight days; MinValue when
            /// the schedule is off or has no day. skipInPeriod: the task due up to end was already
            /// started, so the one after it is wanted. isPeriod: the time falls on an excluded day,
            /// which skipExcluded passes over.
            /// </summary>
            public static DateTime NextImportDateTime(vim.ImportLocalLocation import_local, DateTime from, bool skipInPeriod, DateTime end, bool skipExcluded, out bool isPeriod)
            {
                isPeriod = false;
                if (import_local == null || (import_local.days_of_week & 128) == 0 || (import_local.days_of_week & 127) == 0)
                    return DateTime.MinValue;
                for (int day = 0; day <= 8; ++day)
                {
                    DateTime date = from.Date.AddDays(day);
                    if ((import_local.days_of_week & (1 << (int)date.DayOfWeek)) == 0)
                        continue;
                    DateTime time = date + new TimeSpan(import_local.time_of_day);
                    if (time < from || (skipInPeriod && time <= end))
                        continue;
                    bool excluded = import_local.days_exclude != null && import_local.days_exclude.Contains(date.Ticks);
                    if (excluded && skipExcluded)
                        continue;
                    isPeriod = excluded;
                    return time;
                }
                return DateTime.MinValue;
            }

            /// <summary>Copies the logs written between from and to into a temp folder; null when none.</summary>
            public static string copySessionLogFilesToTmp(DateTime from, DateTime to)
            {
                try
                {
                    string logs = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "Logs");
                    if (!Directory.Exists(logs))
                        return null;
                    var files = new DirectoryInfo(logs).GetFiles().Where(f => f.LastWriteTime >= from && f.CreationTime <= to).ToList();
                    if (files.Count == 0)
                        return null;
                    string path = Path.Combine(Path.GetTempPath(), "EvvirelLogs");
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                    Directory.CreateDirectory(path);
                    foreach (var f in files)
                        f.CopyTo(Path.Combine(path, f.Name), true);
                    return path;
                }
                catch (Exception e)
                {
                    SLog.Error("{0}", e.ToString());
                    return null;
                }
            }

            /// <summary>A schedule changed: an idle or sleeping scheduler looks at the tasks again.</summary>
            public void Activate()
            {
                if (state == State.sleep || state == State.timeout)
                    loop(activateGUI);
            }

            /// <summary>Runs a task now (the night window's Run), unless one is running.</summary>
            public void Run(ImportTaskDefine taskDefine)
            {
                if (CurrentTask != null)
                    return;
                state = State.task;
                CurrentTask = new ImportTask(taskDefine);
                startedTaskSet.Add(taskDefine.Key);
                SLog.Write("ImportSheduler.Stage: task {0} {1} at {2}", taskDefine.folderName, taskDefine.cad_file_path, taskDefine.date);
                notifyWindow(true);
                launchCad(CurrentTask, (res, resInfo) => taskEnded(res, resInfo));
            }

            void loop(bool activateGUI)
            {
                this.activateGUI = activateGUI;
                if (isEnded() || CurrentTask != null)
                    return;
                if (activateGUI && !hasNightWindow)
                    showNightWindow();
                state = State.start;
                if (periodEnd == DateTime.MinValue)
                    periodEnd = DateTime.Now;
                DateTime marker = ImportMarkerDate();
                if (marker == DateTime.MinValue || (checkLongMarker && periodEnd - marker > TimeSpan.FromDays(7)))
                    marker = periodEnd; // a first run, or one after a long pause, starts from now
                checkLongMarker = false;

                ImportTaskDefine due = null;
                DateTime wakeup = DateTime.MaxValue;
                forEachScheduledCad(cad =>
                {
                    bool isPeriod;
                    DateTime next = NextImportDateTime(cad.import_local, marker, isSkipInPeriod(cad), periodEnd, true, out isPeriod);
                    if (next != DateTime.MinValue && next <= periodEnd && (due == null || next < due.date))
                        due = new ImportTaskDefine(next, cad);
                    DateTime later = NextImportDateTime(cad.import_local, periodEnd.AddTicks(1), false, periodEnd, true, out isPeriod);
                    if (later != DateTime.MinValue && later < wakeup)
                        wakeup = later;
                });
                if (due != null)
                {
                    Run(due);
                    return;
                }
                setMarker(periodEnd);
                periodEnd = DateTime.MinValue;
                startedTaskSet.Clear();
                notifyWindow(false);
                state = State.timeout;
                if (wakeup == DateTime.MaxValue)
                    tryEnd();
                else if (hasNightWindow && nightWindowVisible())
                    state = State.sleep;
                else
                    tryEnd(wakeup);
            }

            /// <summary>Calls action for each CAD model with a schedule in the working folder's projects.</summary>
            static void forEachScheduledCad(Action<Project.Cad> action)
            {
                var folder = amazon.lib.RevisionControl.cloudProjectsPath;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return;
                foreach (var dir in new DirectoryInfo(folder).GetDirectories())
                {
                    if (dir.Name.StartsWith("."))
                        continue;
                    try
                    {
                        using (var project = Project.TryOpen(dir.FullName + ".vimproj", null, false))
                        {
                            if (project == null || project.IsCleared || project.Params == null || String.Compare(project.Params.version, "v4.00") < 0)
                                continue;
                            project.Prj4_selectViewerRevision();
                            foreach (var cad in project.Prj4_GetCads(null))
                                if (cad.import_local != null && (cad.import_local.days_of_week & 128) != 0)
                                    action(cad);
                        }
                    }
                    catch (Exception e)
                    {
                        SLog.Write("ImportSheduler: {0}: {1}", dir.Name, e.ToString());
                    }
                }
            }

            /// <summary>
            /// Starts the task's CAD through the service (its location under the CADs registry key)
            /// with the model to open in its night-export setting (EVVIREL_EXPORT_FILE, as WelraRio
            /// starts it), waits for it to open the model, then has it export into the project
            /// without a window (exportNight), and closes it.
            /// </summary>
            void launchCad(ImportTask task, Action<RPC.Result, ResultInfo> done)
            {
                var td = task.taskDefine;
                var keyCAD = @"Software\" + vim.AppInfo.Company + @"\" + vim.AppInfo.ShortName + @"\" + "CADs" + @"\" + td.cad_id;
                string cadPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, keyCAD, "Location", false);
                if (String.IsNullOrEmpty(cadPath))
                    cadPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, keyCAD, "Location", false);
                if (String.IsNullOrEmpty(cadPath))
                {
                    done(RPC.Result.Ok, new ResultInfo(Result.NotFound, "CAD location not found: " + td.cad_id));
                    return;
                }
                var p = td.export_params;
                var nightEnv = new vim.ExportNightEnv
                {
                    path = td.cad_file_path,
                    view_uuid = p.view_uuid,
                    suppress_popups = p.night_suppress_all_popups,
                    file_descrip = vim.ObjectDescripData.ToDictionary(p.file_descrip),
                };
                if (p.night_worksets != null && p.night_worksets.Count > 0)
                {
                    nightEnv.worksetUUIDs = p.night_worksets.Select(w => w.uuid).ToList();
                    nightEnv.sync_with_central = true;
                    nightEnv.sync_with_central_relinquish = p.night_sync_with_central_relinquish;
                }
                var arg = new MsgArg
                {
                    asStrings = new MsgStrings { list = new List<string> { cadPath, LitJson.JsonMapper.ToJson(nightEnv), "EVVIREL_EXPORT_FILE" } },
                    asBool = new MsgArgBool { val = true },
                };
                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchCad", arg.SerializeToBytes(), (res_launch, data_launch) =>
                {
                    vim.MainThreadActions.Add(() =>
                    {
                        int peer = res_launch == RPC.Result.Ok && data_launch != null ? MsgArgInt.Deserialize(data_launch).val : -1;
                        task.appCad = peer < 0 ? null : ServiceClient.Singleton.GetApp(peer) as AppCadMirrorClient;
                        if (task.appCad == null)
                        {
                            done(res_launch, new ResultInfo(Result.NotFound, "CAD not launched: " + td.cad_id));
                            return;
                        }
                        waitCad(task, DateTime.Now, done);
                    });
                });
            }

            void waitCad(ImportTask task, DateTime startLoading, Action<RPC.Result, ResultInfo> done)
            {
                var td = task.taskDefine;
                if (String.Equals(task.appCad.documentActive, td.cad_file_path, StringComparison.InvariantCultureIgnoreCase))
                {
                    exportNight(task, (res, resInfo) =>
                    {
                        THIS.rpc.action("rpcActionCloseCad", MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = task.appCad.PeerID } }), THIS.appShare);
                        done(res, resInfo);
                    });
                    return;
                }
                if (!task.appCad.IsConnected)
                {
                    done(RPC.Result.Disconnected, new ResultInfo(Result.Failed, "CAD ended while opening the model"));
                    return;
                }
                if (DateTime.Now - startLoading > CadLoadingTimeout)
                {
                    done(RPC.Result.Ok, new ResultInfo(Result.Timeout, "CAD did not open the model"));
                    return;
                }
                vim.MainThreadActions.Add(1.0, () => waitCad(task, startLoading, done));
            }

            /// <summary>
            /// The export of a due task, as the export flow does it after its windows (Export
            /// doExport), unattended: the project's database locked, an import branch, the CAD's
            /// rpcExport of the model's scene with its night options (is_night), then the editor
            /// (hidden), whose end commits the branch to the viewer revision.
            /// </summary>
            void exportNight(ImportTask task, Action<RPC.Result, ResultInfo> done)
            {
                var td = task.taskDefine;
                var projectReference = new ProjectReference(td.bucketName, ProjectReference.MakeFilePath(td.folderName), null);
                THIS.lockDB(projectReference, (rpcLock, lockProgress) => vim.MainThreadActions.Add(() =>
                {
                    Project project = null;
                    Action<RPC.Result, ResultInfo, string> end = (res, resInfo, custom) =>
                    {
                        if (project != null)
                        {
                            if (res != RPC.Result.Ok || !resInfo.IsOk)
                                THIS.doDeleteBranch(project);
                            project.Dispose();
                        }
                        if (lockProgress != null)
                            lockProgress.CancelRequest();
                        done(res, resInfo);
                    };
                    if (rpcLock != RPC.Result.Ok)
                    {
                        end(rpcLock, ResultInfo.Ok, null);
                        return;
                    }
                    project = RevisionControl.TryOpenProject(projectReference, false);
                    var cad = project == null ? null : project.Prj4_GetCad(td.cad_uuid, null);
                    var moveImportToViewerArgs = cad == null ? null : _doCreateBranch(project);
                    if (moveImportToViewerArgs == null)
                    {
                        end(RPC.Result.Ok, new ResultInfo(Result.NotFound, cad == null ? "model not found: " + td.cad_uuid : "Not create import branch"), null);
                        return;
                    }
                    moveImportToViewerArgs.imported_cad_id = cad.id;
                    moveImportToViewerArgs.import_local = cad.import_local;
                    var exportArgs = new vim.ExportArgs
                    {
                        project_folder_name = td.folderName,
                        project_revision_id = project.currentProjectRev.id,
                        document_cad_id = cad.id,
                        export_params = td.export_params,
                        bucket_name = td.bucketName,
                        scene_merge_params = cad.import_local.scene_merge_params,
                        is_night = true,
                    };
                    var progress = new RPC.ProgressAsync(null, true);
                    SLog.Write("ImportSheduler.Stage: export {0} {1}", td.folderName, td.cad_file_path);
                    task.appCad.rpc.task("rpcExport", vim.ExportArgs.SerializeToBytes(exportArgs), (res, data) => vim.MainThreadActions.Add(() =>
                    {
                        var answer = res == RPC.Result.Ok && data != null ? vim.ExportArgs.Deserialize(data) : null;
                        if (answer == null || answer.res != (int)Result.ok)
                        {
                            end(res, answer == null ? new ResultInfo(Result.exportResultDataNull, "exporter return data == null") : new ResultInfo((Result)answer.res, answer.error_message), null);
                            return;
                        }
                        SLog.Write("ImportSheduler.Stage: editor");
                        THIS.doLaunchEditor(project, moveImportToViewerArgs, new MsgArg { asBool = new MsgArgBool { val = true } }, progress, end, false);
                    }), progress);
                }));
            }

            /// <summary>Writes the run into the history, then goes on with the next due task.</summary>
            void taskEnded(RPC.Result res, ResultInfo resInfo)
            {
                var td = CurrentTask.taskDefine;
                var row = new ralveto.db.Import
                {
                    type = (ralveto.db.ImportRecordType)HistoryRecord,
                    date = DateTime.Now,
                    bucketName = td.bucketName,
                    folderName = td.folderName,
                    cad_uuid = td.cad_uuid,
                    cad_file_path = td.cad_file_path,
                    project_title = td.project_title,
                    model_name = td.model_name,
                    result = res == RPC.Result.Ok ? (int)resInfo.res : (int)Result.Failed,
                    result_info = res == RPC.Result.Ok ? resInfo.info : res.ToString(),
                    export_time = (DateTime.Now - CurrentTask.started).Ticks,
                };
                SLog.Write("ImportSheduler.Stage: task ended {0}: {1}", td.cad_file_path, row.result_info);
                withDB(db => db.try_transaction_commit(dbc => { dbc.Insert(row); return ResultInfo.Ok; }));
                CurrentTask = null;
                notifyWindow(false);
                loop(activateGUI);
            }

            void setMarker(DateTime date)
            {
                withDB(db => db.try_transaction_commit(dbc =>
                {
                    dbc.Execute("DELETE FROM Import WHERE type = ?", MarkerRecord);
                    dbc.Insert(new ralveto.db.Import { type = (ralveto.db.ImportRecordType)MarkerRecord, date = date });
                    return ResultInfo.Ok;
                }));
            }

            void withDB(Action<WorkingFolderDB> action)
            {
                if (wfDB != null)
                {
                    action(wfDB);
                    return;
                }
                using (var db = new WorkingFolderDB())
                    action(db);
            }

            // The night window's parts stand in methods of their own: Mono loads a method's types
            // when it compiles it, and the scheduler runs without WPF when no window is shown.
            static bool hasNightWindow { get { return App.THIS != null && App.THIS.HasNightWindow; } }

            static void showNightWindow()
            {
                new NightWindow().Show();
            }

            static bool nightWindowVisible()
            {
                return App.THIS.nightWindow.IsVisible;
            }

            static void notifyWindow(bool started)
            {
                if (hasNightWindow)
                    notifyNightWindow(started);
            }

            static void notifyNightWindow(bool started)
            {
                var nw = App.THIS.nightWindow;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (started)
                        nw.OnExportStarted(true);
                    else
                        nw.OnExportEnded();
                }));
            }
        }
    }
}
