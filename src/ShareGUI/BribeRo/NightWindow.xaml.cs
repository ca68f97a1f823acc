/*
 * Lists night-import tasks and edits the weekly import schedule of a project's CAD file. Past runs
 * come from Import rows in the working-folder database that are no more than 7 days old. Upcoming
 * runs are computed for the next 7 days from the import_local schedule of every CAD in each
 * project under the cloud projects folder. fill_tasks rebuilds ui_tasks and reselects an entry;
 * the list's SelectionChanged handler passes the selected entry to selectTask, which loads the
 * matching Cad into cur_cad and fills the status panel and the schedule editor. The buttons and
 * the editor act on cur_cad and then call fill_tasks again, while onUpdateProgress drives the
 * progress bar of the running import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

using ralveto;
using vim;
using amazon.lib;

using System.IO;
using DorviLin;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using static BribeRo.AppShareGUIMaster;
using System.Diagnostics;
using LocResources;

namespace BribeRo {
    /// <summary>
    /// Interaction logic for NightWindow.xaml
    /// </summary>
    public partial class NightWindow : Window {

        /// <summary>
        /// Subscribes to the connection and user-info events and registers itself in
        /// App.THIS.nightWindow. It then binds the list to ui_tasks, sets up grouping and sorting,
        /// fills the list and starts the periodic status refresh. OnClosed removes both event
        /// handlers again.
        /// </summary>
        public NightWindow() {
            InitializeComponent();
            Closing += OnWindowClosing;
            App.SetWindowIco(this);
            amazon.lib.Web.OnConnectionChanged += OnConnectionChanged;
            vim.UserInfo.OnChange += updateSignControl;
            App.THIS.nightWindow = this;
            updateSignControl();
            lstTasks.ItemsSource = ui_tasks;
            // The default view of an ObservableCollection is a ListCollectionView, so this cast
            // does not yield null. Grouping on date_day puts every task of one calendar day under
            // one header. Sorting on date orders the tasks inside each group, whatever order
            // fill_tasks added them in.
            System.Windows.Data.ListCollectionView collectionView = (System.Windows.Data.CollectionViewSource.GetDefaultView(lstTasks.ItemsSource) as System.Windows.Data.ListCollectionView);
            collectionView.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("date_day"));
            collectionView.SortDescriptions.Add(new SortDescription("date", ListSortDirection.Ascending));
            // fill_tasks runs first so update_tasks has items to check; update_tasks then queues
            // itself again on each pass.
            fill_tasks();
            update_tasks();
        }

        /// <summary>
        /// Backing list of lstTasks. fill_tasks clears it and creates new UITask objects each time,
        /// so a previous selection can only be found again by comparing keys, never by reference.
        /// </summary>
        ObservableCollection<UITask> ui_tasks = new ObservableCollection<UITask>();

        /// <summary>
        /// Cancelling the close keeps the window object alive so it can be shown again; hiding it
        /// also reactivates the import scheduler.
        /// </summary>
        void OnWindowClosing(object sender, CancelEventArgs e) {
            e.Cancel = true;
            if(IsVisible) Hide();
            if(App.ShareGUI != null) App.ShareGUI.ActivateImportSheduler();
        }

        /// <summary>
        /// Removes the handlers on the static events added in the constructor, so those events no
        /// longer reach this window, and detaches from the progress source. Clearing
        /// App.THIS.nightWindow also stops the self-requeueing update_tasks loop.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            if(App.THIS != null)
                App.THIS.nightWindow = null;
            amazon.lib.Web.OnConnectionChanged -= OnConnectionChanged;
            vim.UserInfo.OnChange -= updateSignControl;
            if(progressa!=null) {
                progressa.update -= onUpdateProgress;
                progressa = null;
            }
            if(App.ShareGUI != null) App.ShareGUI.ActivateImportSheduler();
            base.OnClosed(e);
        }

        /// <summary>
        /// Together with Window_Initialized, this raises the window above others when it first
        /// appears, then releases Topmost once content has rendered so it does not stay pinned.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e) {
            Topmost = false;
        }

        private void Window_Initialized(object sender, EventArgs e) {
            Topmost = true;
        }

        /// <summary>
        /// The refresh is queued through MainThreadActions instead of being called inside the
        /// connection event.
        /// </summary>
        void OnConnectionChanged(bool isConnected) {
            vim.MainThreadActions.Add(new Action(() => {
                updateSignControl();
            }));
        }

        /// <summary>
        /// Also subscribed directly to UserInfo.OnChange, so on that path it runs without being
        /// queued.
        /// </summary>
        public void updateSignControl() {
            sing0.updateProperties();
        }

        //====================================================== Выбор задачи в списке
        ralveto.Project.Cad _cur_cad = null;
        /// <summary>
        /// The window owns the project of the current Cad. Assigning a different Cad disposes the
        /// previous Cad's project, and assigning null releases it. Re-assigning the same object
        /// does nothing, so a project still in use is not disposed.
        /// </summary>
        ralveto.Project.Cad cur_cad {
            get {
                return _cur_cad;
            }
            set {
                if(_cur_cad == value) return;
                if(_cur_cad != null) _cur_cad.project.Dispose();
                _cur_cad = value;
            }
        }

        /// <summary>
        /// Reloads the current Cad from its own project after selecting the viewer revision.
        /// Returns true only when the Cad still exists and still has import_local. On failure,
        /// cur_cad = null disposes the project. cur_cad must be non-null on entry, and every caller
        /// checks this first.
        /// </summary>
        bool check_cur_cad() {
            cur_cad.project.Prj4_selectViewerRevision();
            var tmp = cur_cad.project.Prj4_GetCad(cur_cad.external_uuid, null);
            if(tmp != null && tmp.import_local != null) {
                // Writes the field and not the property: tmp comes from the same project, and the
                // setter would dispose that project.
                _cur_cad = tmp;
                return true;
            }
            cur_cad = null;
            return false;
        }

        /// <summary>
        /// import_cur_task is the list entry standing for the import now running (status Progress),
        /// set by fill_tasks; cur_task is the entry shown in the detail panel.
        /// </summary>
        UITask import_cur_task = null;
        UITask cur_task = null;
        /// <summary>
        /// days_exclude stores the Ticks of excluded day dates (midnight), as added by
        /// buttonSkip_Click. The day counts as skipped if any entry equals cur_task.date_day. A
        /// null list means no exclusions. Both cur_cad and cur_task must be non-null.
        /// </summary>
        bool curTaskIsSkiped() {
            if(cur_cad.import_local.days_exclude == null) return false;
            DateTime date_day = cur_task.date_day;
            foreach(long exclude_day in cur_cad.import_local.days_exclude) {
                if(new DateTime(exclude_day) == date_day) return true;
            }
            return false;
        }

        /// <summary>
        /// With null, hides every action button and shows the empty page. Otherwise it opens the
        /// task's project and takes the Cad with the task's cad_uuid. It keeps the Cad only when
        /// import_local exists and its cad_file_path matches the task's path, ignoring case. It
        /// then fills the info texts, the buttons, the single visible status panel and the schedule
        /// editor.
        /// </summary>
        void selectTask(UITask uit) {
            cur_task = uit;
            // Setting null here disposes the project of the previous selection before another one
            // is opened.
            cur_cad = null;
            if(uit == null) {
                buttonOptions.Visibility = Visibility.Hidden;
                buttonRun.Visibility = Visibility.Hidden;
                buttonSkip.Visibility = Visibility.Hidden;
                buttonUnSkip.Visibility = Visibility.Hidden;
                buttonUnschedule.Visibility = Visibility.Hidden;
                PageTasksEmpty.Visibility = Visibility.Visible;
                PageTasks.Visibility = Visibility.Hidden;
                return;
            }
            PageTasksEmpty.Visibility = Visibility.Hidden;
            PageTasks.Visibility = Visibility.Visible;
            //================= cur_cad
            ralveto.Project.Cad cad = null;
            var project = ralveto.Project.TryOpen(new ProjectReference(uit.bucketName, ProjectReference.MakeFilePath(uit.folderName), null).FilePath, null, false);
            if(project!=null && !project.IsCleared) {
                project.Prj4_selectViewerRevision();
                cad = project.Prj4_GetCad(uit.cad_uuid, null);
                if(cad != null && cad.import_local != null) {
                    // A path mismatch means the Cad now imports a different file, so this task's
                    // schedule no longer applies to it.
                    if(String.Compare(cad.import_local.cad_file_path, uit.cad_file_path, true) != 0)
                        cad = null;
                } else cad = null;
            }
            // When no Cad is kept, the project is disposed here. Otherwise the cur_cad setter
            // takes ownership of it through the Cad.
            if(cad == null && project != null) {
                project.Dispose();
                project = null;
            }
            cur_cad = cad;
            //================= cur_cad
            InfoEvvirelProject.Text = uit.project_title;
            InfoEvvirelProject.ToolTip = uit.project_title;
            InfoSourceFile.Text = uit.cad_file_name;
            InfoSourceFile.ToolTip = uit.cad_file_path;
            if(cur_cad == null) {
                InfoNextExport.Text = LocResources.Resources.NotScheduled;
                buttonOptions.Visibility = Visibility.Hidden;
                buttonRun.Visibility = Visibility.Hidden;
                buttonSkip.Visibility = Visibility.Hidden;
                buttonUnSkip.Visibility = Visibility.Hidden;
                buttonUnschedule.Visibility = Visibility.Hidden;
            } else {
                var importSheduler = App.ShareGUI.importSheduler;
                DateTime ImportMark_tmp = importSheduler.ImportMarkerDate();
                bool skipInPeriod_tmp = importSheduler.isSkipInPeriod(cur_cad);
                DateTime ImportEnd_tmp = importSheduler.ImportEnd();
                // A MinValue marker means there is no marker, so the next run is computed from now
                // with skip-in-period turned off.
                if(ImportMark_tmp == DateTime.MinValue) {
                    ImportMark_tmp = DateTime.Now;
                    skipInPeriod_tmp = false;
                }
                bool isPeriod_tmp;
                // Passes true here where fill_tasks passes false. A MinValue result means no run
                // is scheduled.
                DateTime next_tmp = ImportSheduler.NextImportDateTime(cur_cad.import_local, ImportMark_tmp, skipInPeriod_tmp, ImportEnd_tmp, true, out isPeriod_tmp);
                if(next_tmp == DateTime.MinValue) {
                    InfoNextExport.Text = LocResources.Resources.NotScheduled;
                    buttonOptions.Visibility = Visibility.Hidden;
                    buttonRun.Visibility = Visibility.Hidden;
                    buttonSkip.Visibility = Visibility.Hidden;
                    buttonUnSkip.Visibility = Visibility.Hidden;
                    buttonUnschedule.Visibility = Visibility.Hidden;
                } else {
                    // Shows day, abbreviated month and 12-hour time with AM/PM, formatted with the
                    // current culture.
                    InfoNextExport.Text = String.Format("{0:dd MMM, hh:mm tt}", next_tmp);
                }
                // Options and Run appear only while no import is running, because both start work
                // on the Cad.
                buttonOptions.Visibility = importSheduler.CurrentTask == null ? Visibility.Visible : Visibility.Hidden;
                buttonRun.Visibility = importSheduler.CurrentTask == null ? Visibility.Visible : Visibility.Hidden;
                // History entries (import set) cannot be skipped. The running entry's Skip depends
                // on whether progress is attached. Other planned entries toggle between Skip and
                // UnSkip depending on whether their day is excluded.
                if(uit.import != null) {
                    buttonSkip.Visibility = Visibility.Hidden;
                    buttonUnSkip.Visibility = Visibility.Hidden;
                } else if(uit == import_cur_task) {
                    updateProgressButtonSkipState();
                } else if(curTaskIsSkiped()) {
                    buttonSkip.Visibility = Visibility.Hidden;
                    buttonUnSkip.Visibility = Visibility.Visible;
                } else {
                    buttonSkip.Visibility = Visibility.Visible;
                    buttonUnSkip.Visibility = Visibility.Hidden;
                }
                // Unschedule is offered only while the night_Active bit (0x0080) is set in
                // days_of_week.
                if((cur_cad.import_local.days_of_week & night_Active) != 0) buttonUnschedule.Visibility = Visibility.Visible;
                else buttonUnschedule.Visibility = Visibility.Hidden;
            }
            // Every status panel is collapsed first, so only the one picked by the switch below is
            // visible.
            status_Ended.Visibility = Visibility.Collapsed;
            status_OfflineCanceled.Visibility = Visibility.Collapsed;
            status_UserCanceled.Visibility = Visibility.Collapsed;
            status_ErrorCanceled.Visibility = Visibility.Collapsed;
            status_AccessDenied.Visibility = Visibility.Collapsed;
            status_WrongVersion.Visibility = Visibility.Collapsed;
            status_Progress.Visibility = Visibility.Collapsed;
            status_Delayed.Visibility = Visibility.Collapsed;
            status_Planned.Visibility = Visibility.Collapsed;
            status_Exclude.Visibility = Visibility.Collapsed;
            switch(uit.status) {
                case UITask.Status.Ended:
                    status_Ended.Visibility = Visibility.Visible;
                    status_started.Text = String.Format("{0:hh:mm tt}", uit.date);
                    // The four durations are stored as ticks. The UITask history constructor
                    // subtracted the same four from import.date to get uit.date, so date + elapsed
                    // gives back the recorded end time. Example: 2 + 10 + 5 + 3 minutes give 20
                    // minutes, shown with the minutes-only text; 75 minutes would show 1 hour 15
                    // minutes. When elapsed is zero, status_export_time is not assigned here.
                    var elapsed = new System.TimeSpan(uit.import.update_time) + new System.TimeSpan(uit.import.export_time) + new System.TimeSpan(uit.import.convert_time) + new System.TimeSpan(uit.import.commit_time);
                    status_finished.Text = String.Format("{0:hh:mm tt}", uit.date + elapsed);
                    if(elapsed.TotalMinutes > 0.0) {
                        if(elapsed.Hours > 0)
                            status_export_time.Text = String.Format(LocResources.Resources.ElapsedTimeHoursMinutes, elapsed.Hours, elapsed.Minutes);
                        else
                            status_export_time.Text = String.Format(LocResources.Resources.ElapsedTimeMinutesOnly, elapsed.Minutes);
                    }
                    break;
                case UITask.Status.UserCanceled:
                    status_UserCanceled.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.OfflineCanceled:
                    status_OfflineCanceled.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.ErrorCanceled:
                    status_ErrorCanceled.Visibility = Visibility.Visible;
                    status_ErrorCanceled_DefaultText.Visibility = Visibility.Visible;
                    status_ErrorCanceled_UserText.Visibility = Visibility.Collapsed;
                    if(uit.import != null && !String.IsNullOrEmpty(uit.import.user_info)) {
                        // Text after the "user_info:" marker replaces the default error message.
                        // Example: "x user_info:Disk full" shows "Disk full". Without the marker,
                        // the default text stays.
                        var pos = uit.import.user_info.IndexOf("user_info:");
                        if(pos >= 0) {
                            var text = uit.import.user_info.Substring(pos + "user_info:".Length);
                            status_ErrorCanceled_DefaultText.Visibility = Visibility.Collapsed;
                            status_ErrorCanceled_UserText.Visibility = Visibility.Visible;
                            status_ErrorCanceled_UserText.Text = text;
                            status_ErrorCanceled_UserText.ToolTip = text;
                        }
                    }
                    break;
                case UITask.Status.ErrorAccessDenied:
                    status_AccessDenied.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.ErrorVersion:
                    status_WrongVersion.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.Progress:
                    status_Progress.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.Delayed:
                    status_Delayed.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.Planned:
                    status_Planned.Visibility = Visibility.Visible;
                    break;
                case UITask.Status.Exclude:
                    status_Exclude.Visibility = Visibility.Visible;
                    break;
            }
            // The schedule editor exists only for a loaded Cad. night_put copies the stored
            // schedule into it, and the apply/cancel buttons stay hidden until an edit differs.
            if(cur_cad == null) {
                PageScheduler.Visibility = Visibility.Collapsed;
            } else {
                PageScheduler.Visibility = Visibility.Visible;
                var il = cur_cad.import_local;
                night_put(il);
                buttons_scheduler.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// A null selection, such as the one fill_tasks sets before clearing the list, is ignored.
        /// fill_tasks calls selectTask(null) itself when nothing is left to select.
        /// </summary>
        private void lstTasks_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var item = lstTasks.SelectedItem as UITask;
            if(item != null)
                selectTask(item);
        }

        /// <summary>
        /// Resets the progress display for the running import and rebuilds the list. With
        /// selectStarted, it moves the selection to the running entry unless that entry is already
        /// selected.
        /// </summary>
        public void OnExportStarted(bool selectStarted) {
            if(App.ShareGUI.importSheduler.CurrentTask != null) {
                onStartProgress(App.ShareGUI.importSheduler.CurrentTask);
            }
            fill_tasks();
            if(selectStarted && cur_task != import_cur_task && import_cur_task != null) {
                lstTasks.SelectedItem = import_cur_task;
                lstTasks.ScrollIntoView(import_cur_task);
            }
        }

        /// <summary>
        /// The finished run now appears as a history row, so the whole list is rebuilt.
        /// </summary>
        public void OnExportEnded() {
            fill_tasks();
        }

        public void OnActivate() {
            fill_tasks();
        }

        /// <summary>
        /// Rebuilds ui_tasks in three passes: history rows, scheduled runs found by scanning
        /// projects, and the running task if the scan did not produce it. It then reselects the
        /// previously shown task or the one nearest in time. Both the list and selection state are
        /// reset at the start, so anything tied to old UITask objects is dropped.
        /// </summary>
        void fill_tasks() {
            // Captured before import_cur_task is reset. It is also true when both are null.
            bool isSelectCurTask = import_cur_task == cur_task;
            // Cleared before ui_tasks.Clear; SelectionChanged ignores null, so no detail refresh
            // happens mid-rebuild.
            lstTasks.SelectedItem = null;
            import_cur_task = null;
            // Releases the project of the previous Cad; selectTask will open a fresh one.
            cur_cad = null;
            ui_tasks.Clear();
            var ish = App.ShareGUI.importSheduler;
            using(var db = new ralveto.WorkingFolderDB()) {
                // History older than 7 days is not shown.
                DateTime from_date = DateTime.Now - new TimeSpan(7, 0, 0, 0);//7 дней назад можно только видеть в истории
                db.try_transaction_rollback(dbc => {
                    var table = dbc.Table<ralveto.db.Import>()
                        .Where(row => (Int32)row.type == 2);
                    if(table != null) {
                        foreach(ralveto.db.Import row in table) {
                            if(row.date >= from_date) {
                                ui_tasks.Add(new UITask(row));
                            }
                        }
                    }
                    // Rows are only read here, so the delegate always reports success.
                    return ResultInfo.Ok;
                });
            }
            try {
                DirectoryInfo di = new DirectoryInfo(amazon.lib.RevisionControl.cloudProjectsPath);
                if(Directory.Exists(amazon.lib.RevisionControl.cloudProjectsPath)) {
                    var folders = di.GetDirectories();
                    if(folders != null) {
                        for(int i = 0; i < folders.Length; ++i) {
                            var folder = folders[i];
                            // Folders whose names begin with a dot are skipped.
                            if(folder.Name.StartsWith(".")) continue;//відфільтровувати .offline
                            try {
                                string path = folder.FullName;
                                if(path.EndsWith(System.IO.Path.PathSeparator.ToString())) {
                                    path = path.Substring(0, path.Length - 1);
                                }
                                // The project file sits next to the folder, named after it with a
                                // .vimproj extension.
                                var project = Project.TryOpen(path + ".vimproj", null, false);
                                if(project != null && !project.IsCleared) {
                                    // The project is disposed after scanning. UITask copies only
                                    // strings and dates from it.
                                    using(project) {
                                        // Projects without Params, or whose version string
                                        // compares below "v4.00", are skipped.
                                        if(project.Params != null && String.Compare(project.Params.version, "v4.00") >= 0) {
                                            project.Prj4_selectViewerRevision();
                                            var cads = project.Prj4_GetCads(null);
                                            foreach(var cad in cads) {
                                                if(cad.import_local != null) {
                                                    {
                                                        // Runs more than 7 days from now are not listed.
                                                        DateTime IMLast = DateTime.Now + new TimeSpan(7, 0, 0, 0, 0);
                                                        DateTime ImportMark_tmp = ish.ImportMarkerDate();
                                                        bool skipInPeriod_tmp = ish.isSkipInPeriod(cad);
                                                        DateTime ImportEnd_tmp = ish.ImportEnd();
                                                        if(ImportMark_tmp == DateTime.MinValue) {
                                                            ImportMark_tmp = DateTime.Now;
                                                            skipInPeriod_tmp = false;
                                                        }

                                                        // Lists at most 7 runs per Cad. Each pass asks for
                                                        // the first run after ImportMark_tmp, then moves the
                                                        // mark past it. The loop stops early on MinValue (no
                                                        // more runs) or a run beyond IMLast.
                                                        const int MAX_COUNT_DAYS = 7;
                                                        for(int day_offs = 0; day_offs < MAX_COUNT_DAYS; ++day_offs) {
                                                            bool isPeriod_tmp;

                                                            DateTime next_tmp = ImportSheduler.NextImportDateTime(cad.import_local, ImportMark_tmp, skipInPeriod_tmp, ImportEnd_tmp, false, out isPeriod_tmp);
                                                            if(next_tmp == DateTime.MinValue) break;
                                                            if(next_tmp > IMLast) break;
                                                            UITask.Status status = UITask.Status.Planned;
                                                            // Skip-in-period applies only to the first run
                                                            // found. That run is marked Progress when the
                                                            // scheduler's current task has the same folder
                                                            // (ignoring case), the same cad uuid and the same
                                                            // start time.
                                                            if(skipInPeriod_tmp) {
                                                                skipInPeriod_tmp = false;
                                                                if(ish.CurrentTask != null && string.Equals(ish.CurrentTask.taskDefine.folderName, project.GetProjectReference().FolderName, StringComparison.InvariantCultureIgnoreCase)
                                                                    && string.Equals(ish.CurrentTask.taskDefine.cad_uuid, cad.external_uuid) && next_tmp == ish.CurrentTask.taskDefine.date
                                                                    ) {
                                                                    status = UITask.Status.Progress;
                                                                }
                                                            }
                                                            // Moving the mark one tick past the run makes the
                                                            // next call return the following one. Example: a run
                                                            // at 02:00 gives a mark of 02:00 plus 1 tick, so the
                                                            // next result is the next scheduled 02:00 after it.
                                                            ImportMark_tmp = next_tmp + new TimeSpan(1L);
                                                            if(status == UITask.Status.Planned) {
                                                                // An entry that is neither running nor excluded by
                                                                // the period becomes Delayed when its time has
                                                                // already passed.
                                                                if(isPeriod_tmp) status = UITask.Status.Exclude;
                                                                else if(next_tmp < DateTime.Now) status = UITask.Status.Delayed;
                                                            }
                                                            var uit = new UITask(project, cad, next_tmp, status);
                                                            ui_tasks.Add(uit);
                                                            // Remembers the running entry for selection and for
                                                            // the Skip button, which then cancels progress.
                                                            if(uit.status == UITask.Status.Progress) import_cur_task = uit;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            } catch(Exception e) {
                                // Caught per folder, so one unreadable project does not stop the
                                // scan of the others.
                                SLog.Write("fill_tasks exception 0: {0}", e.ToString());
                            }
                        }
                    }
                }
            } catch(Exception e) {
                SLog.Write("fill_tasks exception 1: {0}", e.ToString());
            }
            // The running task was not found by the scan, for example a run that buttonRun_Click
            // started at the current time. It is added directly from the task definition. If
            // opening the project fails, the exception is logged and the entry is left out.
            if(ish.CurrentTask != null && import_cur_task==null) {
                try {
                    using(var project = ralveto.Project.Open(ProjectReference.MakeFilePath(ish.CurrentTask.taskDefine.folderName), null, false)) {
                        project.Prj4_selectViewerRevision();
                        var cad = project.Prj4_GetCad(ish.CurrentTask.taskDefine.cad_uuid, null);
                        var uit = new UITask(project, cad, ish.CurrentTask.taskDefine.date, UITask.Status.Progress);
                        import_cur_task = uit;
                        ui_tasks.Add(uit);
                    }
                } catch(Exception e) {
                    SLog.Write("fill_tasks exception 2: {0}", e.ToString());
                }
            }
            // Reselection works by keys. A history entry is found again by import.id. A planned
            // entry is found by folder (ignoring case), cad uuid and day. If that planned entry is
            // gone, a history entry with the same keys is used instead, and when the running task
            // was selected the last such match is kept rather than the first.
            UITask new_selection = null;
            var sel = cur_task;
            if(cur_task != null) {
                cur_task = null;
                if(sel.import != null) {
                    foreach(UITask uit in ui_tasks) {
                        if(uit.import != null && uit.import.id == sel.import.id) {
                            new_selection = uit;
                            break;
                        }
                    }
                } else {
                    foreach(UITask uit in ui_tasks) {
                        if(uit.import == null && string.Equals(uit.folderName,sel.folderName,StringComparison.InvariantCultureIgnoreCase) 
                            && String.Equals(uit.cad_uuid, sel.cad_uuid) && uit.date_day == sel.date_day) {
                            new_selection = uit;
                            break;
                        }
                    }
                    if(new_selection == null) {
                        foreach(UITask uit in ui_tasks) {
                            if(uit.import != null && string.Equals(uit.folderName, sel.folderName, StringComparison.InvariantCultureIgnoreCase)
                                && String.Equals(uit.cad_uuid, sel.cad_uuid) && uit.date_day == sel.date_day) {
                                new_selection = uit;
                                if(!isSelectCurTask) break;
                            }
                        }
                    }
                }
            }
            // Fallback: the latest task at or before the reference time (the old selection's date,
            // else now). If there is none, the earliest task after it is used.
            if(new_selection == null && ui_tasks.Count > 0) {
                DateTime date = DateTime.Now;//Что бы выбрать фокус
                if(sel != null) date = sel.date;
                //============================================== Найти ближайшую задачу до date
                foreach(UITask uit in ui_tasks) {
                    if(uit.date > date) continue;
                    if(new_selection == null) new_selection = uit;
                    else if(new_selection.date < uit.date) new_selection = uit;
                }
                //============================================== Найти ближайшую задачу после current
                if(new_selection == null) {
                    foreach(UITask uit in ui_tasks) {
                        if(uit.date > date) {
                            if(new_selection == null) new_selection = uit;
                            else if(new_selection.date > uit.date) new_selection = uit;
                        }
                    }
                }
            }
            //=============================================
            if(new_selection != null) {
                // Setting SelectedItem raises SelectionChanged, and that handler calls selectTask
                // for the new entry.
                lstTasks.SelectedItem = new_selection;
                lstTasks.ScrollIntoView(new_selection);
            } else {
                selectTask(null);
            }
            //=============================================
            if(ui_tasks.Count > 0) {
                PageTasks.Visibility = Visibility.Visible;
                PageTasksEmpty.Visibility = Visibility.Hidden;
            } else {
                PageTasks.Visibility = Visibility.Hidden;
                PageTasksEmpty.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Marks planned entries whose time has passed as Delayed. The status and icon properties
        /// are computed from status, and UITask raises no change events by itself, so each
        /// dependent name is notified explicitly. The method queues itself again with a 60.0 delay
        /// and stops once the window has unregistered in OnClosed.
        /// </summary>
        void update_tasks() {
            foreach(UITask uit in ui_tasks) {
                if(uit.status == UITask.Status.Planned && uit.date < DateTime.Now) {
                    uit.status = UITask.Status.Delayed;
                    uit.NotifyPropertyChanged("status");
                    uit.NotifyPropertyChanged("statusText");
                    uit.NotifyPropertyChanged("isIconOk");
                    uit.NotifyPropertyChanged("isIconCancel");
                    uit.NotifyPropertyChanged("isIconError");
                    uit.NotifyPropertyChanged("isIconWarning");
                    uit.NotifyPropertyChanged("isIconPlanned");
                    uit.NotifyPropertyChanged("isIconProgress");
                }
            }
            vim.MainThreadActions.Add(60.0, () => {
                if(App.THIS.nightWindow != null) update_tasks();
            });
        }

        /// <summary>
        /// Launches the CAD application on the task's file and, once that file is open, asks it to
        /// show the night-import options.
        /// </summary>
        private void buttonOptions_Click(object sender, RoutedEventArgs e) {
            if(cur_cad == null) return;
            if(check_cur_cad()) {
                var task = new OptionsTask(cur_cad);
                task.Run();
            }
        }

        /// <summary>
        /// Runs the options flow across asynchronous callbacks. The closures hold the only
        /// references, so the object lives until the last callback stops requeueing.
        /// </summary>
        class OptionsTask {
            ralveto.Project.Cad cad;
            AppCadMirrorClient appCad;
            public OptionsTask(ralveto.Project.Cad cad) {
                this.cad = cad;
            }

            /// <summary>
            /// Polls until the CAD reports the task's file as its active document (ignoring case),
            /// then sends rpcActionNightOptions with the bucket name ("" when null) and the project
            /// file path. It gives up after 60 minutes or when the CAD connection drops, and
            /// otherwise retries with a 1.0 delay.
            /// </summary>
            void tryLoadingCad(DateTime startLoading) {
                if(String.Equals(appCad.documentActive, cad.import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase)) {
                    var arg = new MsgArg() { asStrings = new MsgStrings() { list = new System.Collections.Generic.List<string>(2) } };
                    var pr = cad.project.GetProjectReference();
                    arg.asStrings.list.Add(pr.BucketName ?? "");
                    arg.asStrings.list.Add(pr.FilePath);
                    appCad.rpc.action("rpcActionNightOptions", arg.SerializeToBytes(), appCad, false);
                    return;
                }
                if((DateTime.Now - startLoading) > TimeSpan.FromMinutes(60.0)) {
                    SLog.Write("OptionsTask: Timeout Cad loading scene");
                    return;
                }
                if(!appCad.IsConnected) {
                    SLog.Write("OptionsTask: Cad ended on open scene");
                    return;
                }
                vim.MainThreadActions.Add(1.0, () => {
                    tryLoadingCad(startLoading);
                });
            }

            public void Run() {
                SLog.Write(String.Format("OptionsTask: LaunchCad: {0}", DateTime.Now));
                // The CAD install location is read from the Location value under
                // Software\Company\ShortName\CADs\cad_id, first from the current user's hive and
                // then from the machine hive.
                var keyCAD = @"Software\" + vim.AppInfo.Company + @"\" + vim.AppInfo.ShortName + @"\" + "CADs" + @"\" + cad.import_local.cad_id;
                string cadPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, keyCAD, "Location", false);
                if(String.IsNullOrEmpty(cadPath)) {
                    cadPath = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, keyCAD, "Location", false);
                }
                if(String.IsNullOrEmpty(cadPath)) {
                    SLog.Write(String.Format("OptionsTask: LaunchCad: Location for cad_id='{0}' not found", cad.import_local.cad_id));
                    return;
                }
                var arg = new MsgArg();
                arg.asStrings = new MsgStrings() { list = new System.Collections.Generic.List<string>(2) };
                arg.asStrings.list.Add(cadPath);
                // The file path is quoted so a path with spaces stays one argument.
                arg.asStrings.list.Add(String.Format("\"{0}\"", cad.import_local.cad_file_path));
                // Asks the shared app to launch the CAD. The reply is handled through
                // MainThreadActions and carries an int port, where a negative value means failure.
                // The port selects the client that tryLoadingCad polls.
                App.ShareGUI.rpc.request(App.ShareGUI.appShare, "rpcRequestLaunchCad", arg.SerializeToBytes(), (res_launch, data_launch) => {
                    vim.MainThreadActions.Add(() => {
                        if(res_launch != RPC.Result.Ok) {
                            SLog.Write(String.Format("OptionsTask: Error launch {0}: {1} {2}", cad.import_local.cad_id, cadPath, cad.import_local.cad_file_path));
                            return;
                        }
                        int port_launch = MsgArgInt.Deserialize(data_launch).val;
                        if(port_launch < 0) {
                            SLog.Write(String.Format("OptionsTask: Error launch {0}: {1} {2}", cad.import_local.cad_id, cadPath, cad.import_local.cad_file_path));
                            return;
                        }
                        appCad = ServiceClient.Singleton.GetApp(port_launch) as AppCadMirrorClient;
                        SLog.Write(String.Format("OptionsTask: LoadingCad: {0}", DateTime.Now));
                        tryLoadingCad(DateTime.Now);
                    });
                });
            }
        }

        /// <summary>
        /// Starts an immediate import of the current Cad, timestamped now, unless an import is
        /// already running.
        /// </summary>
        private void buttonRun_Click(object sender, RoutedEventArgs e) {
            if(cur_cad == null || App.ShareGUI.importSheduler.CurrentTask != null) return;
            if(check_cur_cad()) {
                ImportTaskDefine td = new ImportTaskDefine(DateTime.Now, cur_cad);
                App.ShareGUI.importSheduler.Run(td);
            }
        }

        /// <summary>
        /// For the running entry this cancels its progress instead. Otherwise it toggles the
        /// exclusion of the entry's day: it removes the first matching tick value, or adds the
        /// day's ticks. It then saves import_local, reactivates the scheduler and rebuilds the
        /// list.
        /// </summary>
        private void buttonSkip_Click(object sender, RoutedEventArgs e) {
            if(cur_cad == null) return;
            if(cur_task == import_cur_task) {
                skip_progress_Click();
                updateProgressButtonSkipState();
                return;
            }
            if(check_cur_cad()) {
                DateTime day = cur_task.date_day;
                if(curTaskIsSkiped()) {
                    for(int i = 0, l = cur_cad.import_local.days_exclude.Count; i < l; ++i) {
                        if(new DateTime(cur_cad.import_local.days_exclude[i]) == day) {
                            cur_cad.import_local.days_exclude.RemoveAt(i);
                            break;
                        }
                    }
                    // An emptied list goes back to null, the state curTaskIsSkiped reads as no
                    // exclusions.
                    if(cur_cad.import_local.days_exclude.Count == 0)
                        cur_cad.import_local.days_exclude = null;
                } else {
                    if(cur_cad.import_local.days_exclude == null) cur_cad.import_local.days_exclude = new List<long>();
                    cur_cad.import_local.days_exclude.Add(day.Ticks);
                }
                cur_cad.ImportLocalUpdate(cur_cad.import_local, true);
                App.ShareGUI.importSheduler.Activate();
                fill_tasks();
            }
        }

        private void buttonUnschedule_Click(object sender, RoutedEventArgs e) {
            if(cur_cad == null) return;
            if(check_cur_cad()) {
                // Zero clears every day bit and the night_Active bit, so no further runs are
                // computed for this Cad.
                cur_cad.import_local.days_of_week = 0;
                cur_cad.ImportLocalUpdate(cur_cad.import_local, true);
                // Reloads the editor from the just-saved values so it shows no days selected.
                schedule_cancel_Click(null, null);
                App.ShareGUI.importSheduler.Activate();
                fill_tasks();
            }
        }

        /// <summary>
        /// For a history entry, copies that session's logs to a temporary folder. If that gives no
        /// path, or the entry is not history, it opens the general .logs folder of the working
        /// folder. The path is quoted for Explorer.
        /// </summary>
        private void log_Click(object sender, RoutedEventArgs e) {
            string cacheLogFilePath = null;
            if(cur_task != null && cur_task.import != null) {
                cacheLogFilePath = ImportSheduler.copySessionLogFilesToTmp(cur_task.date, cur_task.import.date);
            }
            if(String.IsNullOrEmpty(cacheLogFilePath)) {
                cacheLogFilePath = System.IO.Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, ".logs");
            }
            System.Diagnostics.Process.Start("explorer.exe", "\"" + cacheLogFilePath + "\"");
        }

        //====================================================== Progress

        DateTime time_start = DateTime.Now;
        /// <summary>
        /// Resets the elapsed-time base, the texts and the bar to 0% for a new run.
        /// </summary>
        public void onStartProgress(ImportTask task) {
            time_start = DateTime.Now;
            export_label.Text = "";
            export_time.Text = "";
            progress_progress.Value = 0.0;
            progress_percent.Text = String.Format(LocResources.Resources.Export_Progress, 0);
        }

        public void onStopProgress(ImportTask task) {
        }

        /// <summary>
        /// Current progress source. Its value is mapped into the overall bar as offset + clamp(v,
        /// 0, 1) * scale. Example: offset 0.5, scale 0.25, v 0.4 give 0.6, shown as 60%.
        /// </summary>
        ralveto.ProgressAsyncBase progressa = null;
        float progress_offset = 0.0f;
        float progress_scale = 1.0f;
        int curr_ival = 0;
        /// <summary>
        /// May be called from another thread, so the work is posted to the dispatcher. progressa is
        /// checked again there because it may have been detached meanwhile. The log line is written
        /// only when the whole percentage changes.
        /// </summary>
        void onUpdateProgress(ralveto.ProgressAsyncInterface _progressa) {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => {
                if(progressa == null) return;
                string pmsg;
                float valf = progressa.Get(out pmsg);
                if(valf < 0.0f) valf = 0.0f;
                if(valf > 1.0f) valf = 1.0f;
                valf = progress_offset + valf * progress_scale;
                progress_progress.Value = valf;
                export_label.Text = pmsg;
                int val = (int)(valf * 100.0f);
                if(curr_ival != val) {
                    curr_ival = val;
                    SLog.Write("progress: {0}", val);
                }
                progress_percent.Text = String.Format(LocResources.Resources.Export_Progress, val);
                var elapsed = DateTime.Now - time_start;
                if(elapsed.TotalMinutes > 0.0) {
                    if(elapsed.Hours > 0)
                        export_time.Text = String.Format(LocResources.Resources.ElapsedTimeHoursMinutes, elapsed.Hours, elapsed.Minutes);
                    else
                        export_time.Text = String.Format(LocResources.Resources.ElapsedTimeMinutesOnly, elapsed.Minutes);
                }
            }));
        }

        /// <summary>
        /// Replaces the current subscription with the given source; null only detaches. The Skip
        /// button is refreshed because its visibility for the running entry depends on progressa.
        /// </summary>
        public void show_progress(ralveto.ProgressAsyncBase progressa) {
            if(this.progressa != null) {
                this.progressa.update -= onUpdateProgress;
                this.progressa = null;
            }
            if(progressa != null) {
                this.progressa = progressa;
                progressa.update += onUpdateProgress;
            }
            updateProgressButtonSkipState();
        }

        public void set_progress(float offset, float scale) {
            progress_offset = offset;
            progress_scale = scale;
        }

        /// <summary>
        /// Requests cancellation and detaches, so later updates from that source no longer reach
        /// the bar.
        /// </summary>
        void skip_progress_Click() {
            if(progressa != null) {
                progressa.CancelRequest();
                progressa.update -= onUpdateProgress;
                progressa = null;
            }
        }

        /// <summary>
        /// Skip is visible only for the running entry while a progress source is attached. UnSkip
        /// never applies to it.
        /// </summary>
        void updateProgressButtonSkipState() {
            if(cur_task == import_cur_task) {
                if(progressa != null) {
                    buttonSkip.Visibility = Visibility.Visible;
                    buttonUnSkip.Visibility = Visibility.Hidden;
                } else {
                    buttonSkip.Visibility = Visibility.Hidden;
                    buttonUnSkip.Visibility = Visibility.Hidden;
                }
            } else {
                buttonSkip.Visibility = Visibility.Hidden;
                buttonUnSkip.Visibility = Visibility.Hidden;
            }
        }

        //====================================================== Scheduler

        public const int night_Active = 0x0080;
        /// <summary>
        /// Set while night_put writes the controls, so the change handlers do not treat those
        /// writes as user edits.
        /// </summary>
        bool night_ignore_event = false;
        void night_day_Checked(object sender, RoutedEventArgs e) {
            if(night_ignore_event) return;
            schedule_check();
        }

        void night_day_Unchecked(object sender, RoutedEventArgs e) {
            if(night_ignore_event) return;
            schedule_check();
        }

        /// <summary>
        /// Keeps the hour within 1..12 while typing: an edit giving a non-number or an out-of-range
        /// value has the characters it added removed. Example: "1" then typing "3" gives "13", and
        /// the "3" is removed. The assignment raises this handler again with the restored text.
        /// Blank text is allowed while editing.
        /// </summary>
        void night_h_TextChanged(object sender, TextChangedEventArgs e) {
            if(night_ignore_event) return;
            TextBox tb = sender as TextBox;
            int h = -1;
            if(String.IsNullOrWhiteSpace(tb.Text)) return;
            bool isOk = int.TryParse(tb.Text, out h);
            if(isOk) {
                if(h < 1 || h > 12) isOk = false;
            }
            if(!isOk) {
                var change = e.Changes.ElementAt(0);
                var addLength = change.AddedLength;
                var offset = change.Offset;
                tb.Text = tb.Text.Remove(offset, addLength);
            }
            schedule_check();
        }

        /// <summary>
        /// Runs even while night_ignore_event is set. Blank or invalid text becomes "12".
        /// </summary>
        void night_h_LostFocus(object sender, RoutedEventArgs e) {
            int h = -1;
            bool isOk = int.TryParse(night_h.Text, out h);
            if(isOk) {
                if(h < 1 || h > 12) isOk = false;
            }
            if(!isOk)
                night_h.Text = "12";
            schedule_check();
        }

        /// <summary>
        /// Same filtering as the hour box, with a range of 0..59.
        /// </summary>
        void night_m_TextChanged(object sender, TextChangedEventArgs e) {
            if(night_ignore_event) return;
            TextBox tb = sender as TextBox;
            int m = -1;
            if(String.IsNullOrWhiteSpace(tb.Text)) return;
            bool isOk = int.TryParse(tb.Text, out m);
            if(isOk) {
                if(m < 0 || m > 59) isOk = false;
            }
            if(!isOk) {
                var change = e.Changes.ElementAt(0);
                var addLength = change.AddedLength;
                var offset = change.Offset;
                tb.Text = tb.Text.Remove(offset, addLength);
            }
            schedule_check();
        }

        /// <summary>
        /// Blank or invalid minutes become "0".
        /// </summary>
        void night_m_LostFocus(object sender, RoutedEventArgs e) {
            int m = -1;
            bool isOk = int.TryParse(night_m.Text, out m);
            if(isOk) {
                if(m < 0 || m > 59) isOk = false;
            }
            if(!isOk)
                night_m.Text = "0";
            schedule_check();
        }

        /// <summary>
        /// Clicking the visible AM marker switches to PM; night_get reads the half of the day from
        /// which marker is visible.
        /// </summary>
        void night_am_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            night_am.Visibility = Visibility.Collapsed;
            night_pm.Visibility = Visibility.Visible;
            schedule_check();
        }

        void night_pm_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            night_am.Visibility = Visibility.Visible;
            night_pm.Visibility = Visibility.Collapsed;
            schedule_check();
        }

        /// <summary>
        /// Builds a new location holding only days_of_week and time_of_day from the editor; the
        /// night_Active bit is always set. The 12-hour input becomes a 24-hour TimeSpan stored as
        /// ticks: 12 AM gives 0, 12 PM gives 12, 7:30 PM gives 19:30.
        /// </summary>
        vim.ImportLocalLocation night_get() {
            vim.ImportLocalLocation result = new ImportLocalLocation();
            result.days_of_week |= night_Active;
            if(night_mon.IsChecked == true) result.days_of_week |= 0x0002; else result.days_of_week &= ~0x0002;
            if(night_tue.IsChecked == true) result.days_of_week |= 0x0004; else result.days_of_week &= ~0x0004;
            if(night_wed.IsChecked == true) result.days_of_week |= 0x0008; else result.days_of_week &= ~0x0008;
            if(night_thu.IsChecked == true) result.days_of_week |= 0x0010; else result.days_of_week &= ~0x0010;
            if(night_fri.IsChecked == true) result.days_of_week |= 0x0020; else result.days_of_week &= ~0x0020;
            if(night_sat.IsChecked == true) result.days_of_week |= 0x0040; else result.days_of_week &= ~0x0040;
            if(night_sun.IsChecked == true) result.days_of_week |= 0x0001; else result.days_of_week &= ~0x0001;
            int h = 0;
            int.TryParse(night_h.Text, out h); if(h < 1) h = 1; if(h > 12) h = 12;
            if(h == 12) h = 0;
            if(night_pm.Visibility == Visibility.Visible) h += 12;
            int m = 0;
            int.TryParse(night_m.Text, out m); if(m < 0) m = 0; if(m > 59) m = 59;
            TimeSpan t_local = new TimeSpan(h, m, 0);
            result.time_of_day = t_local.Ticks;
            return result;
        }

        /// <summary>
        /// Loads a schedule into the editor. When night_Active is clear, it writes 0 into the
        /// passed object's days_of_week so no day box is checked. Hours 0..11 show as AM and 12..23
        /// as PM, with 0 and 12 shown as 12: 0 gives 12 AM, 13 gives 1 PM.
        /// </summary>
        void night_put(vim.ImportLocalLocation night_params) {
            night_ignore_event = true;
            if((night_params.days_of_week & night_Active) == 0) {
                night_params.days_of_week = 0;
            }
            night_mon.IsChecked = (night_params.days_of_week & 0x0002) != 0;
            night_tue.IsChecked = (night_params.days_of_week & 0x0004) != 0;
            night_wed.IsChecked = (night_params.days_of_week & 0x0008) != 0;
            night_thu.IsChecked = (night_params.days_of_week & 0x0010) != 0;
            night_fri.IsChecked = (night_params.days_of_week & 0x0020) != 0;
            night_sat.IsChecked = (night_params.days_of_week & 0x0040) != 0;
            night_sun.IsChecked = (night_params.days_of_week & 0x0001) != 0;
            TimeSpan t_utc = new TimeSpan(night_params.time_of_day);
            night_m.Text = t_utc.Minutes.ToString();
            int h = t_utc.Hours;
            if(h < 12) {
                night_am.Visibility = Visibility.Visible;
                night_pm.Visibility = Visibility.Collapsed;
            } else {
                night_am.Visibility = Visibility.Collapsed;
                night_pm.Visibility = Visibility.Visible;
                h -= 12;
            }
            if(h == 0) h = 12;
            night_h.Text = h.ToString();
            buttons_scheduler.Visibility = Visibility.Hidden;
            night_ignore_event = false;
        }

        /// <summary>
        /// Queued so it runs after the current input event has finished, including any text
        /// correction. It shows apply/cancel only when the editor's days or time differ from the
        /// stored import_local. A stored schedule without night_Active always differs, because
        /// night_get sets that bit.
        /// </summary>
        void schedule_check() {
            vim.MainThreadActions.Add((() => {
                if(cur_cad == null) {
                    buttons_scheduler.Visibility = Visibility.Hidden;
                    return;
                }
                if(check_cur_cad()) {
                    var tmp = night_get();
                    if(tmp.days_of_week != cur_cad.import_local.days_of_week || tmp.time_of_day != cur_cad.import_local.time_of_day) {
                        buttons_scheduler.Visibility = Visibility.Visible;
                    } else buttons_scheduler.Visibility = Visibility.Hidden;
                } else buttons_scheduler.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Copies only the time and days into the stored import_local, saves it, reactivates the
        /// scheduler and rebuilds the list.
        /// </summary>
        void schedule_ok_Click(object sender, RoutedEventArgs e) {
            if(cur_cad == null) return;
            if(check_cur_cad()) {
                var tmp = night_get();
                cur_cad.import_local.time_of_day = tmp.time_of_day;
                cur_cad.import_local.days_of_week = tmp.days_of_week;
                cur_cad.ImportLocalUpdate(cur_cad.import_local, true);
                buttons_scheduler.Visibility = Visibility.Hidden;
                App.ShareGUI.importSheduler.Activate();
                fill_tasks();
            }
        }

        /// <summary>
        /// Discards edits by reloading the stored schedule into the editor.
        /// </summary>
        void schedule_cancel_Click(object sender, RoutedEventArgs e) {
            if(cur_cad == null) return;
            if(check_cur_cad()) {
                night_put(cur_cad.import_local);
            }
        }

        //==================================================================

        public class UITask : INotifyPropertyChanged {
            /// <summary>
            /// Set only for history entries. null marks a planned or running entry, and the window
            /// tells the two kinds apart by this.
            /// </summary>
            public ralveto.db.Import import;
            public DateTime date { get; set; }
            /// <summary>
            /// date at midnight; used for grouping, for matching days_exclude and for reselection.
            /// </summary>
            public DateTime date_day { get; set; }
            public enum Status { Ended, OfflineCanceled, UserCanceled, ErrorCanceled, ErrorAccessDenied, ErrorVersion, Progress, Delayed, Planned, Exclude };
            public Status status { get; set; }
            public String statusText { get { return status.ToString(); } }
            public bool isIconOk { get { return status == Status.Ended; } }
            /// <summary>
            /// Exclude shares the cancel icon with a user cancel.
            /// </summary>
            public bool isIconCancel { get { return status == Status.UserCanceled || status == Status.Exclude; } }
            public bool isIconError { get { return status == Status.ErrorCanceled || status == Status.OfflineCanceled || status == Status.ErrorAccessDenied || status == Status.ErrorVersion; } }
            public bool isIconWarning { get { return status == Status.Delayed; } }
            public bool isIconPlanned { get { return status == Status.Planned; } }
            public bool isIconProgress { get { return status == Status.Progress; } }
            public String cad_file_path { get; set; }
            public String cad_file_name { get; set; }
            public String project_title { get; set; }
            public String title { get { return cad_file_name + " -> " + project_title; } }
            public String bucketName { get; set; }
            public String folderName { get; set; }
            public String cad_uuid { get; set; }
            public bool isCurrentDay {
                get {
                    // True when date_day is today's date at midnight.
                    return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day) == date_day;
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills the name when called from inside a property; update_tasks
            /// passes names explicitly.
            /// </summary>
            public void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
                if(PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
            }

            public bool isExclude { get { return status == Status.Exclude; } }

            /// <summary>
            /// History entry. import.date is taken as the end time and the four durations are
            /// subtracted to get the start. Example: an end at 03:20 with 20 minutes in total gives
            /// a start of 03:00. Result codes not listed map to ErrorCanceled.
            /// </summary>
            public UITask(ralveto.db.Import import) {
                this.import = import;
                var ts = import.date;
                ts -= new System.TimeSpan(import.update_time);
                ts -= new System.TimeSpan(import.export_time);
                ts -= new System.TimeSpan(import.convert_time);
                ts -= new System.TimeSpan(import.commit_time);
                date = ts;
                date_day = new DateTime(date.Year, date.Month, date.Day);
                switch(import.result) {
                    case (int)amazon.lib.Result.Ok:
                        status = Status.Ended;
                        break;
                    case (int)amazon.lib.Result.Canceled:
                        status = Status.UserCanceled;
                        break;
                    case (int)amazon.lib.Result.NoConnections:
                        status = Status.OfflineCanceled;
                        break;
                    case (int)amazon.lib.Result.AccessDenied:
                        status = Status.ErrorAccessDenied;
                        break;
                    case (int)amazon.lib.Result.UnsupportedVersion:
                        status = Status.ErrorVersion;
                        break;
                    default:
                        status = Status.ErrorCanceled;
                        break;
                }
                cad_file_path = import.cad_file_path;
                cad_file_name = import.model_name;
                project_title = import.project_title;
                bucketName = import.bucketName;
                folderName = import.folderName;
                cad_uuid = import.cad_uuid;
            }

            /// <summary>
            /// Planned or running entry built from a project's Cad. import stays null, and the
            /// texts are copied so the project can be disposed afterwards.
            /// </summary>
            public UITask(ralveto.Project project, ralveto.Project.Cad cad, DateTime date, Status status) {
                this.date = date;
                date_day = new DateTime(date.Year, date.Month, date.Day);
                this.status = status;
                cad_file_path = cad.import_local.cad_file_path;
                cad_file_name = cad.GetModelName();
                project_title = project.Title;
                bucketName = project.GetProjectReference().BucketName;
                folderName = project.GetProjectReference().FolderName;
                cad_uuid = cad.external_uuid;
            }
        }
    }
}
