/*
 * Merges cloud-project information into the shared projectsList and models the access roles and
 * permissions a project team uses. ProjectItem gets its cloud fields from a server ProjectInfo,
 * and unsubscribe and clearCache strip the cloud or cache state off an existing item.
 * Work_GetProjectsList is a state machine advanced by repeated update calls. It marks every
 * current list entry with itself, scans local project folders in short time slices, then pages
 * through the server listing, clearing the mark on every entry it matches. At the end it removes
 * the entries still marked and raises the added, changed and deleted events. TaskDublicate copies
 * a project revision into the user's own folder and can then run a sheet-unlink task, deleting the
 * copy if that task fails; the remaining classes parse and serialize role headers, permission
 * flags and statistics from JsonData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using amazon.lib.WebStorage;
using ICSharpCode.SharpZipLib.Zip;
using LitJson;
using ralveto;
using ralveto.db;
using ProjectInfo = amazon.lib.WebStorage.ProjectInfo;
using vim;
namespace amazon.lib
{
    /// <summary>
    /// Работа с проектами из облака
    /// </summary>
    public static partial class RevisionControl
    {
        public partial class ProjectItem
        {
            /// <summary>
            /// Builds an item from one server listing entry. The reference gets the bucket name and
            /// local storage path but no file path, the integer revision is kept as a string, and
            /// the access integer is cast straight to ProjectAccess. Title and SmallPreviewLink
            /// start equal to the cloud values, which stay in cloud_title and cloud_trumb.
            /// </summary>
            protected internal ProjectItem(ProjectInfo projectInfo)
            {
                Reference = new ProjectReference(projectInfo.bucketName, null, projectInfo.localStorage);

                Author = projectInfo.author;

                CloudCreated = projectInfo.created;
                CloudModified = projectInfo.date;
                CloudUUID = projectInfo.uuid;
                CloudRevizion = projectInfo.revision.ToString();
                CloudAccess = (ProjectAccess) projectInfo.access;
                CloudArchived = projectInfo.archived;
                CloudSuspended = projectInfo.suspended;
                CloudEnableDelete = projectInfo.enableDelete;
                CloudEnableArchive = projectInfo.enableArchive;
                CloudEnableShare = projectInfo.enableShare;

                cloud_title = projectInfo.name;
                this.Title = cloud_title;

                cloud_trumb = projectInfo.smallPreviewLink;
                SmallPreviewLink = cloud_trumb;
            }

            /// <summary>
            /// Removes every cloud-side fact from the item while keeping the local file: dates
            /// become DateTime.MinValue, flags become false, access becomes NONE, and UUID,
            /// revision and preview link become null. Title is left as it is.
            /// </summary>
            protected internal void unsubscribe()
            {
                CloudUUID = null;
                CloudRevizion = null;

                CloudCreated = DateTime.MinValue;
                CloudModified = DateTime.MinValue;

                SmallPreviewLink = null;

                CloudAccess = ProjectAccess.NONE;
                CloudArchived = false;
                CloudSuspended = false;

                // Rebuilds the reference with only FilePath, so BucketName and LocalStoragePath
                // become null. Reference must be non-null when this runs, because its FilePath is
                // read first.
                Reference = new ProjectReference(null, Reference.FilePath, null);
                CloudEnableDelete = false;
                CloudEnableArchive = false;
                CloudEnableShare = false;
            }

            /// <summary>
            /// Resets the cached revision and timestamps to null and DateTime.MinValue, and always
            /// drops Parameters. With clearPath true, only the file path is taken out of the
            /// reference: bucket name and local storage path are carried over, or both are null
            /// when Reference was null.
            /// </summary>
            protected internal void clearCache(bool clearPath)
            {
                CacheRevizion = null;
                CacheCreated = DateTime.MinValue;
                CacheModified = DateTime.MinValue;
                CacheLastLoadFull = DateTime.MinValue;
                CacheLastUpdateDB = DateTime.MinValue;

                if (clearPath) {
                    string localStoragePath = null;
                    string bucketName = null;
                    if (Reference != null)
                    {
                        localStoragePath = Reference.LocalStoragePath;
                        bucketName = Reference.BucketName;
                    }
                    Reference = new ProjectReference(bucketName, null, localStoragePath);
                }

                Parameters = null;
            }
        }

        /// <summary>
        /// Incremental refresh of projectsList, advanced one step per update call. The stamp field
        /// is the removal marker: after Init every listed item has stamp == this, each item found
        /// locally or in the cloud gets it cleared, and whatever still carries it at Ended is
        /// deleted. The cloud phase runs inside request callbacks, not through update's switch.
        /// </summary>
        private class Work_GetProjectsList : WorkersQueue.Work
        {
            /// <summary>
            /// Must be non-null for the cloud phase to start and for updateEnded to send the
            /// confirmation event.
            /// </summary>
            public ITicket ticket;
            private State state;
            /// <summary>
            /// Snapshot of the project folders taken in updateInit. It stays null when the folder
            /// does not exist, and updateDirs then goes straight to BeginCloud.
            /// </summary>
            private DirectoryInfo[] dirs;
            /// <summary>
            /// Cursor into dirs that persists across update calls, so each time slice resumes where
            /// the previous one stopped.
            /// </summary>
            private int iDir;
            /// <summary>
            /// Zero-based page of the current cloud request, reset to 0 in updateBeginCloud.
            /// </summary>
            private int page;
            private int pageSize = 24;
            /// <summary>
            /// Total count reported by the server in the latest response. It is the only input to
            /// the paging stop test.
            /// </summary>
            private int total;

            /// <summary>
            /// Set by end when the work is canceled during Cloud. Each callback checks it first, so
            /// a pending response ends the work instead of requesting another page.
            /// </summary>
            private bool requestCancel;

            /// <summary>
            /// Does no setup; all work starts from State.Init on the first update call.
            /// </summary>
            public override bool start()
            {
                return true;
            }

            /// <summary>
            /// States run in the order Init, Dirs (repeated until all folders are done),
            /// BeginCloud, Cloud (driven by callbacks), Ended. An exception in Init jumps straight
            /// to BeginCloud.
            /// </summary>
            private enum State
            {
                Init,
                Dirs,
                Files,
                BeginCloud,
                Cloud,
                Ended
            }

            /// <summary>
            /// Copies the list before raising the event, so handlers get a snapshot. This matters
            /// in updateInit, which passes the live projectsList that later scans keep appending
            /// to. Empty lists raise nothing.
            /// </summary>
            private void postAdded(List<ProjectItem> list)
            {
                if (OnProjectsListAdded != null && list.Count > 0)
                {
                    list = new List<ProjectItem>(list);
                    OnProjectsListAdded(list);
                }
            }

            /// <summary>
            /// Passes the list as is. Callers always hand over a fresh per-batch list, and empty
            /// lists raise nothing.
            /// </summary>
            private void postChanged(List<ProjectItem> list)
            {
                if (OnProjectsListChanged != null && list.Count > 0)
                {
                    OnProjectsListChanged(list);
                }
            }

            /// <summary>
            /// Stamps every existing item, so anything not seen again by the scans is removed at
            /// Ended. It then announces the whole current list as added and reads the subfolders of
            /// cloudProjectsPath.
            /// </summary>
            private void updateInit()
            {
                requestCancel = false;

                foreach (ProjectItem item in projectsList)
                {
                    item.stamp = this;
                }
                
                postAdded(projectsList);

                try
                {
                    // The DirectoryInfo is built before the existence check. An invalid path
                    // throws here, and the catch moves on to the cloud phase without a local scan.
                    DirectoryInfo dir_projects_info = new DirectoryInfo(cloudProjectsPath);
                    if (Directory.Exists(cloudProjectsPath))
                    {
                        dirs = dir_projects_info.GetDirectories();
                    }

                    iDir = 0;
                    state = State.Dirs;
                }
                catch (Exception e)
                {
                    Log.Write("Work_GetProjectsList.updateInit exception: {0}", e.ToString());
                    state = State.BeginCloud;
                }
            }

            /// <summary>
            /// Returns the elapsed milliseconds between two Environment.TickCount readings and
            /// survives wrap-around. Masking with Int32.MaxValue clears the sign bit, so a negative
            /// count becomes a large positive one. Example: prev 1000, cur 1500 gives 500; prev
            /// 2147483600, cur 50 gives 50 + (2147483647 - 2147483600) = 97.
            /// </summary>
            private int DeltaTicks(int cur, int prev)
            {
                cur = cur & System.Int32.MaxValue;
                prev = prev & System.Int32.MaxValue;

                if (cur >= prev)
                {
                    return cur - prev;
                }
                else
                {
                    return (cur + (System.Int32.MaxValue - prev));
                }
            }

            /// <summary>
            /// Handles folders until more than 100 ms have passed. The time is checked only after
            /// each folder, so every call handles at least one. Each batch of additions and changes
            /// is posted before returning, and the state moves to BeginCloud once iDir reaches the
            /// end or dirs is null.
            /// </summary>
            private void updateDirs()
            {
                if (dirs != null && iDir < dirs.Length)
                {
                    int t0 = Environment.TickCount;
                    var list_add = new List<ProjectItem>();
                    var list_changed = new List<ProjectItem>();

                    while (iDir < dirs.Length)
                    {
                        DirectoryInfo di = dirs[iDir];
                        try
                        {        
                            // Folders whose names start with "." and the folder named "cdetmp" are
                            // skipped. The cursor still advances past them.
                            if (di.Name.StartsWith(".") || String.Equals(di.Name,"cdetmp"))
                            {
                                iDir++;
                                continue;
                            }

                            ProjectItem projectItem = null;

                            string path = di.FullName;
                            // Drops a trailing Path.PathSeparator character so the project file is
                            // looked up next to the folder: folder X is opened as X.vimproj.
                            if (path.EndsWith(Path.PathSeparator.ToString()))
                            {
                                path = path.Substring(0, path.Length - 1);
                            }

                            // A null result means no openable project for this folder, which is
                            // then skipped without any event.
                            Project p = Project.TryOpen(path + ".vimproj", null, true);
                            if (p != null)
                            {
                                using (p)
                                {
                                    // если проект публикуемый    
                                    if (p.Prj4_PropAsBool(ProjectPropType.PROP_IsPublished))
                                    {
                                        // Only projects whose published property is true get an
                                        // item. A project with a bucket name is kept only when the
                                        // current user's server region id equals the project's
                                        // region property, so a null server region excludes every
                                        // project with a bucket. Projects without a bucket name
                                        // skip the region test.
                                        bool server_region_error = false;

                                        if (!String.IsNullOrEmpty(p.Params.bucketName))
                                        {
                                            // проект в облаке - проверяем регион назначения проекта и регион сервера
                                            if (vim.UserInfo.CurrentUser.ServerRegion == null)
                                            {
                                                server_region_error = true;
                                            }
                                            else
                                            {
                                                string region = p.Prj4_PropAsString(ProjectPropType.PROP_ProjectRegion);
                                                server_region_error = !String.Equals(vim.UserInfo.CurrentUser.ServerRegion.id, region);
                                            }
                                        }

                                        if (!server_region_error)
                                        {
                                            if (!p.IsCleared)
                                            {
                                                // The viewer revision is selected before the item is
                                                // built, unless the project is cleared.
                                                p.Prj4_selectViewerRevision();
                                            }
                                            projectItem = new ProjectItem(di, p);
                                        }
                                    }
                                }
                                
                                if (projectItem != null)
                                {
                                    // Looks for an existing entry, first by the full reference and
                                    // then, when the project has a bucket, by bucket name alone. A
                                    // bucket-name match whose item HasCache makes this folder be
                                    // ignored; that item's stamp is not cleared here, so it
                                    // survives only if the cloud phase matches it.
                                    bool skip_by_cached = false;
                                    int readed_index = projectsListIndexOf(projectItem.Reference);
                                    if (readed_index < 0)
                                    {
                                        if (!String.IsNullOrEmpty(projectItem.Reference.BucketName))
                                        {
                                            readed_index = projectsListIndexOf(projectItem.Reference.BucketName);
                                            skip_by_cached = readed_index >= 0 && projectsList[readed_index].HasCache;
                                        }
                                    }

                                    if (!skip_by_cached)
                                    {
                                        // Попадает ли проект в категорию "Открытые в S360 проекты"
                                        // на данный момент - проект для данного аккаунта - импортированный не в S360 или для которого
                                        // есть кеш не подключенного облака и пользователь присутствует в списке приглашенных в облаке
                                        bool is_dst_project = false;
                                        // Decides inclusion. No bucket name means the project was
                                        // never uploaded and is always included. With a bucket, a
                                        // cached team list includes the project only if it holds
                                        // the current user's e-mail (exact, case-sensitive match),
                                        // and no cached team list includes it.
                                        if (String.IsNullOrEmpty(p.Params.bucketName))
                                        {
                                            // Проект не был (не мог быть) в облаке - не залит
                                            is_dst_project = true;
                                        }
                                        else
                                        {
                                            // Если в кэше есть информация по команде данного проекта в облаке - 
                                            // проверяем наличие в ней пользователя
                                            List<Project.TeamUser> team = MarkerAPI.Cache.TeamLoad(projectItem.Reference);
                                            if (team != null)
                                            {
                                                foreach (Project.TeamUser teamUser in team)
                                                {
                                                    if (String.Equals(UserInfo.CurrentUserEMail, teamUser.EMail))
                                                    {
                                                        is_dst_project = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // данные о команде проекта не закешированы - вероятно проект был открыт ранее
                                                // но к облаку он не подключался никогда - поэтому папаметры облака для него не проставлены
                                                // является ли пользователь членом команды - в этом случае мы не знаем
                                                // поэтому считаем, что проект в категории - чтобы пользователь его увидел
                                                // и ввиду автоматического подключения он уже не будет присутствовать
                                                is_dst_project = true;
                                            }
                                        }

                                        if (is_dst_project)
                                        {
                                            // A matched item is merged through changeFromCache,
                                            // reported only if that returns true, and unstamped
                                            // only if this work stamped it. An unmatched project
                                            // is appended both to projectsList and to the batch of
                                            // additions.
                                            if (readed_index >= 0)
                                            {
                                                ProjectItem readedItem = projectsList[readed_index];
                                                if (readedItem.changeFromCache(projectItem))
                                                {
                                                    list_changed.Add(readedItem);
                                                }

                                                if (readedItem.stamp == this)
                                                {
                                                    readedItem.stamp = null;
                                                }
                                            }
                                            else
                                            {
                                                projectsList.Add(projectItem);
                                                list_add.Add(projectItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure in one folder is logged and the scan continues with the
                            // next folder.
                            Log.Write("Work_GetProjectsList.updateDirs exception: {0}", e.ToString());
                        }

                        iDir++;
                        if (DeltaTicks(Environment.TickCount, t0) > 100)
                        {
                            break;
                        }
                    }

                    postAdded(list_add);
                    postChanged(list_changed);

                    // When folders remain, the state stays Dirs and the next update call continues
                    // from iDir.
                    if (iDir >= dirs.Length)
                    {
                        state = State.BeginCloud;
                    }
                }
                else
                {
                    state = State.BeginCloud;
                }
            }

            /// <summary>
            /// Requires a last successful web connection, a ticket, a current user and a non-empty
            /// server region id; otherwise it goes straight to Ended. In that case items known only
            /// from an earlier cloud listing and not found locally are still stamped, so Ended
            /// removes them.
            /// </summary>
            private void updateBeginCloud()
            {
                if (!Web.LastConnected || ticket == null ||
                    UserInfo.CurrentUser == null ||
                    UserInfo.CurrentUser.ServerRegion == null ||
                    string.IsNullOrEmpty(UserInfo.CurrentUser.ServerRegion.id))
                {
                    state = State.Ended;
                    return;
                }

                page = 0;
                state = State.Cloud;
                // Requests the first page immediately. Later pages are chained from the callback,
                // and update has no Cloud case, so update calls during this phase just return
                // true.
                updateCloud();
            }

            /// <summary>
            /// Each callback processes one page of results and then either requests the next page
            /// or sets Ended, which the next update call turns into the final cleanup.
            /// </summary>
            private void updateCloud()
            {
                RequestListProjects(page, pageSize, true, 
                    (ResultInfo resInfo, ICollection<ProjectInfo> lst, int _total) =>
                {
                    if (requestCancel)
                    {
                        state = State.Ended;
                        return;
                    }

                    // A failed request raises OnProjectsListBelbeVikror with the result and stops
                    // paging. Items merged from earlier pages stay merged, and the cleanup at
                    // Ended still runs.
                    if (resInfo.IsOk == false)
                    {
                        if (OnProjectsListBelbeVikror != null)
                        {
                            OnProjectsListBelbeVikror(resInfo);
                        }                            
                        state = State.Ended;
                        return;
                    }

                    total = _total;

                    var list_add = new List<ProjectItem>();
                    var list_changed = new List<ProjectItem>();

                    // добавляем высчитанные
                    foreach (ProjectInfo serverOne in lst)
                    {
                        // Each server entry is matched by full reference and then by bucket name;
                        // unlike the local scan, there is no cache condition here. A match is
                        // merged through changeFromCloud and unstamped, and an unmatched entry is
                        // appended.
                        ProjectItem item = new ProjectItem(serverOne);

                        int indexInList = projectsListIndexOf(item.Reference);
                        if (indexInList < 0)
                        {
                            indexInList = projectsListIndexOf(item.Reference.BucketName);
                        }
                        
                        if (indexInList >= 0)
                        {
                            ProjectItem readedItem = projectsList[indexInList];
                            if (readedItem.changeFromCloud(item))
                            {
                                list_changed.Add(readedItem);
                            }

                            if (readedItem.stamp == this)
                            {
                                readedItem.stamp = null;
                            }
                        }
                        else
                        {
                            projectsList.Add(item);
                            list_add.Add(item);
                        }
                    }

                    postAdded(list_add);
                    postChanged(list_changed);

                    // Paging stops once page * pageSize exceeds total. With total 50: after page
                    // 0, 24 > 50 is false; after page 1, 48 > 50 is false; after page 2, 72 > 50
                    // stops, so three requests are made. With total 48 a fourth request (items 48
                    // to 71) is made before 72 > 48 stops it; with total 0 one request is made.
                    page++;
                    if (page * pageSize > total)
                    {                            
                        state = State.Ended;
                        return;
                    }
                    updateCloud();
                });
            }

            /// <summary>
            /// Runs once: update returns false right after it. It first deletes every item still
            /// stamped by this work and reports them through OnProjectsListDeleted. When the client
            /// was connected with a ticket, it then flags every item not yet CloudUpdated and
            /// reports those through OnProjectsListChanged, so items known only locally are
            /// announced as confirmed.
            /// </summary>
            private void updateEnded()
            {
                List<ProjectItem> removed = new List<ProjectItem>();

                foreach (ProjectItem item in projectsList)
                {
                    if (item.stamp == this)
                    {
                        removed.Add(item);
                    }
                }

                if (removed.Count > 0)
                {
                    // Removal happens after the scan because removing from a List while
                    // enumerating it with foreach throws.
                    foreach (ProjectItem item in removed)
                    {
                        projectsList.Remove(item);
                    }

                    if (OnProjectsListDeleted != null)
                    {
                        OnProjectsListDeleted(removed);
                    }
                }

                // На случай если список сформирован только на локальных данных
                // посылаем сообщения о том, что эти данные подтверждены обновлением из облака
                if (Web.LastConnected && ticket != null)
                {
                    List<ProjectItem> confirmed = new List<ProjectItem>();

                    // в приниипе сюда могли бы прийти только Added из Добавлений в cloudUpdate - не вижу почему бы не использовать ещё раз
                    foreach (ProjectItem item in projectsList)
                    {
                        if (!item.CloudUpdated)
                        {
                            item.CloudUpdated = true;
                            confirmed.Add(item);
                        }
                    }

                    if (confirmed.Count > 0)
                    {
                        if (OnProjectsListChanged != null)
                        {
                            OnProjectsListChanged(confirmed);
                        }
                    }
                }
            }

            /// <summary>
            /// Progress is always reported as 0. Returning false only after the Ended step tells
            /// the caller the work is finished.
            /// </summary>
            public override bool update(out float progress)
            {
                progress = 0;

                switch (state)
                {
                case State.Init:
                    updateInit();
                    break;
                case State.Dirs:
                    updateDirs();
                    break;
                case State.BeginCloud:
                    updateBeginCloud();
                    break;
                case State.Ended:
                    updateEnded();
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Cancellation acts only during the Cloud state. It sets requestCancel so the next
            /// callback ends the work, and registers the work through WorkersQueue.AddWaitCancel.
            /// Canceling in any other state does nothing here.
            /// </summary>
            public override void end(bool canceled)
            {
                if (canceled)
                {
                    if (state == State.Cloud)
                    {
                        requestCancel = true;                        
                        WorkersQueue.AddWaitCancel(this);
                    }
                }
            }

            /// <summary>
            /// Returns true while a cloud callback is still expected, that is until the callback
            /// sees requestCancel and sets Ended.
            /// </summary>
            public override bool endWaitCancel()
            {
                return state == State.Cloud;
            }
        }

        private partial class TaskDublicate
        {
            /// <summary>
            /// Copies the given revision of srcRef into cloudProjectsPath/&lt;current user
            /// e-mail&gt;/&lt;folder name&gt; and, when taskSheetsUnlinkFromZENROVEX is given, runs
            /// it on the copy's sheets. It returns Res with the project, Res(CallResult.cancel)
            /// when the copy yields null, and Res(CallResultUnknownErr) after an exception. An
            /// unlink failure deletes the copied folder and marker folder and returns Res wrapping
            /// null.
            /// </summary>
            public async Task<Res> DoAsync(ProjectReference srcRef, int revision, bool exclude_editor_content,
                ProgressAsyncInterface progressAsync, ITaskSheetsUnlinkFromZENROVEX taskSheetsUnlinkFromZENROVEX)  // taskSheetsUnlinkFromZENROVEX = null - если не требуется
            {
                string folderPath = null;
                string folderMarkersPath = null;
                string folderName = srcRef.FolderName, markersPath = vim.MarkerAPI.Cache.FolderStorage.folder_path;
                try
                {
                    ProgressAsyncInterface progress;

                    // Share of overall progress given to the copy and to the sheet unlink. Without
                    // an unlink task the copy takes the whole range (1.0); with one, the values
                    // are recomputed from the merged sub-range widths, e.g. if the 0.9 to 1.0
                    // range has Width 0.1, progressCopy becomes 0.9 and progressUnlinkSheets 0.1.
                    float progressCopy = 0.8f;
                    float progressUnlinkSheets = 0.1f;

                    if (taskSheetsUnlinkFromZENROVEX != null)
                    {
                        // Here progress comes from the merge object and is used only to link
                        // cancellation; reported progress always goes to the original
                        // progressAsync.
                        ProgressAsyncMerge progressAsyncMerge = new ProgressAsyncMerge(progressAsync, out progress);

                        progressAsyncMerge.add(0f, (1f - progressUnlinkSheets), out ProgressAsyncInterface progressCopy_prs);
                        progressAsyncMerge.add((1f - progressUnlinkSheets), 1f, out ProgressAsyncInterface progressUnlinkSheets_prs);

                        progressCopy = (1f - progressUnlinkSheets_prs.Width);
                        progressUnlinkSheets = (1f - progressCopy);
                    }
                    else
                    {
                        progress = progressAsync;
                        progressCopy = 1f;
                    }

                    // обновляем прогресс в методе CopyAsync
                    ralveto.ProgressAsyncInterface progress_copy = new ralveto.ProgressAsyncInterface();

                    // Cancellation is linked both ways, so canceling either the outer progress or
                    // the copy's progress cancels the other.
                    progress_copy.CancelRequested += () =>
                    {
                        progress.CancelRequest();
                    };

                    progress.CancelRequested += () =>
                    {
                        progress_copy.CancelRequest();
                    };

                    // Copy progress is scaled into the copy's share, e.g. copy at 0.5 with
                    // progressCopy 0.9 reports 0.45.
                    progress_copy.ActivitySet += (prs) =>
                    {
                        string act;
                        float prog = prs.Get(out act);
                        progressAsync.@set(prog * progressCopy, act);
                    };

                    Project res = await ralveto.Project.CopyAsync_from3D(srcRef, cloudProjectsPath + "/" + UserInfo.CurrentUserEMail + "/", folderName, folderName, revision, exclude_editor_content, progress_copy);

                    // A null copy result is treated as cancellation, not as an error.
                    if (res != null)
                    {
                        // The folder paths are set only after a successful copy, so the cleanup
                        // code can delete only what this call created.
                        folderPath = cloudProjectsPath + "/" + UserInfo.CurrentUserEMail + "/" + folderName;
                        folderMarkersPath = markersPath + "/" + folderName;

                        if (taskSheetsUnlinkFromZENROVEX != null)
                        {
                            // Боевая задача:
                            // - потребовалось в чужой проект добавить лист
                            //      - из чужого проекта привелось копирование в свой собственный
                            //      - сводка о дополнительных листах из ревита почему то сформировались кривые - 
                            //      - ID уже присутствующего листа как ID для вновь добавляемого
                            //      
                            // В таком случае - мы и привязали файлы из ZENROVEX в локальный проект
                            // а потом такие же файлы, только с другим ID привязали из ревита для создаваемого просто на диске
                            // ну и понабежали ошибки загрузки
                            // Отсюда вывод - должны привязывать файлы в проект только из нашей сборки сводки
                            // А в ZENROVEX должны быть файлы согласно копии проекта со S360

                            ralveto.ProgressAsyncInterface progressSheetsUnlink = new ralveto.ProgressAsyncInterface();

                            progressSheetsUnlink.CancelRequested += () =>
                            {
                                progress.CancelRequest();
                            };

                            progressSheetsUnlink.ActivitySet += (prs) =>
                            {
                                string act;
                                float prog = prs.Get(out act);
                                progressAsync.@set(progressCopy + prog * (1f - progressCopy - progressUnlinkSheets), act);
                            };

                            // The unlink task starts on the sheet list of the freshly copied
                            // project.
                            System.Threading.Tasks.Task<TaskSheetsUnlinkFromZENROVEXRes> t_sheets_unlink = taskSheetsUnlinkFromZENROVEX.DoAsync(res.GetListSheets(), false, progressSheetsUnlink);

                            // Cancellation of the outer progress is linked to the unlink task only
                            // after that task has been started.
                            progress.CancelRequested += () =>
                            {
                                progressSheetsUnlink.CancelRequest();
                            };

                            TaskSheetsUnlinkFromZENROVEXRes errZENROVEX = await t_sheets_unlink;

                            // When the unlink fails, the copy is discarded: res becomes null and
                            // both folders are deleted, with deletion errors ignored.
                            if (!errZENROVEX.resInfo.IsOk)
                            {
                                res = null;

                                if (!String.IsNullOrEmpty(folderPath))
                                {
                                    try
                                    {
                                        Directory.Delete(folderPath, true);
                                    }
                                    catch { }
                                }

                                if (!String.IsNullOrEmpty(folderMarkersPath))
                                {
                                    try
                                    {
                                        Directory.Delete(folderMarkersPath, true);
                                    }
                                    catch { }
                                }
                            }
                        }

                        return new Res(res);
                    }
                    else
                    {
                        return new Res(CallResult.cancel);
                    }
                }
                catch(Exception ex)
                {
                    if (!String.IsNullOrEmpty(folderPath))
                    {
                        try
                        {
                            Directory.Delete(folderPath, true);
                        }
                        catch { }
                    }

                    if (!String.IsNullOrEmpty(folderMarkersPath))
                    {
                        try
                        {
                            Directory.Delete(folderMarkersPath, true);
                        }
                        catch { }
                    }

                    Log.Exception(ex);
                }

                return new Res(CallResultUnknownErr);
            }
        }

        /// <summary>
        /// Identity of an access role. A role is valid only with a positive Id, and assignable only
        /// when System is 0 or negative.
        /// </summary>
        public class EdAccessRoleHeader
        {
            public int Id { get; private set; }
            public string Name { get; set; }
            public int System { get; private set; } // if != 0 - isn't assignable - 0 is ordinary

            public override string ToString()
            {
                return Name;
            }

            public bool IsValid()
            {
                return Id > 0;
            }

            public bool IsAssignable()
            {
                return System <= 0;
            }

            /// <summary>
            /// Copies all three values from other; other must be non-null.
            /// </summary>
            public void set(EdAccessRoleHeader other)
            {
                Id = other.Id;
                Name = other.Name;
                System = other.System;
            }

            /// <summary>
            /// System stays 0, so a header built this way is assignable.
            /// </summary>
            public EdAccessRoleHeader(int id, string name)
            {
                this.Id = id;
                this.Name = name;
            }

            /// <summary>
            /// Missing keys keep defaults: a missing "id" leaves Id 0, which makes the header
            /// invalid, and a missing "name" becomes an empty string. Null data leaves Name null.
            /// </summary>
            public EdAccessRoleHeader(JsonData data)
            {
                if (data != null)
                {
                    string s;
                    int i;

                    if (data.TryGetValue("id", out i))
                    {
                        Id = i;
                    }

                    if (data.TryGetValue("name", out s))
                    {
                        Name = s;
                    }
                    if (Name == null)
                    {
                        Name = String.Empty;
                    }

                    if (data.TryGetValue("system", out i))
                    {
                        System = i;
                    }
                }
            }
        }

        /// <summary>
        /// A role with its header, permission flags and usage statistics. IsValid needs all three
        /// parts present and a positive header Id.
        /// </summary>
        public class EdAccessRole
        {
            public EdAccessRoleHeader header { get; private set; }
            public Permissions permissions { get; private set; }
            public Stats stats { get; private set; }

            public bool IsValid()
            {
                return
                    header != null &&
                    permissions != null &&
                    stats != null &&
                    header.Id > 0;
            }

            public void set(EdAccessRoleHeader header)
            {
                this.header = header;
            }

            public void set(Permissions permissions)
            {
                this.permissions = permissions;
            }

            public void set(Stats stats)
            {
                this.stats = stats;
            }

            /// <summary>
            /// Assigns the same instances that other holds, so both roles share the header,
            /// permissions and stats objects afterwards.
            /// </summary>
            public void set(EdAccessRole other)
            {
                set(other.header);
                set(other.permissions);
                set(other.stats);
            }

            /// <summary>
            /// Replaces permissions or stats only when the matching key is present, and never
            /// touches the header. A role built from a header alone stays invalid until both keys
            /// have been applied.
            /// </summary>
            public void set(JsonData data)
            {
                if (data != null)
                {
                    JsonData jd;

                    if (data.TryGetValue("permissions", out jd))
                    {
                        permissions = new Permissions(jd);
                    }
                    if (data.TryGetValue("statistics", out jd))
                    {
                        stats = new Stats(jd);
                    }
                }
            }

            public EdAccessRole(EdAccessRoleHeader header)
            {
                this.header = header;
            }

            /// <summary>
            /// Permission flags that round-trip through JSON as 1 or 0. Several fields use a
            /// different JSON key than their own name: rename_and_remove_tags maps to
            /// "manage_issue_tags_across_project", edit_issue_filter_preset to
            /// "manage_issue_filter_set", and the two export flags to keys prefixed "manage_".
            /// toJson and the JsonData constructor use the same keys.
            /// </summary>
            public class Permissions
            {
                public bool
                    edit_3d,
                    append_3d,
                    edit_2d,
                    append_2d,
                    add_edit_viewpoints,
                    add_edit_videotracks,
                    view_public_issues,
                    create_issue,
                    comment_issue,
                    edit_issue_status,
                    close_issue,
                    edit_issue_title,
                    edit_issue_priority,
                    edit_issue_deadline,
                    edit_issue_assignee,
                    edit_issue_reporter,
                    edit_issue_watchers,
                    edit_issue_visibility,
                    tag_issue,
                    create_new_tags,
                    rename_and_remove_tags,
                    edit_issue_markup,
                    delete_issue,
                    manage_project_rights,
                    revert_project_to_older_revision,
                    edit_issue_filter_preset,
                    export_sheets_to_pdf,
                    export_project_to_exe,
                    manage_issue_preset,
                    export_to_ifc;

                /// <summary>
                /// Emits one "name":1 or "name":0 pair, with a trailing comma unless last is true.
                /// </summary>
                private string toJson(string field_name, bool field, bool last)
                {
                    return String.Format("\"{0}\":{1}{2}", field_name, field ? 1 : 0, last ? "" : ",");
                }

                /// <summary>
                /// Writes the flags in a fixed order; only the final entry is passed last = true so
                /// the object has no dangling comma.
                /// </summary>
                public string toJson()
                {
                    var sb = new StringBuilder();

                    sb.Append("{");

                    sb.Append(toJson("edit_3d", edit_3d, false));
                    sb.Append(toJson("append_3d", append_3d, false));
                    sb.Append(toJson("edit_2d", edit_2d, false));
                    sb.Append(toJson("append_2d", append_2d, false));
                    sb.Append(toJson("add_edit_viewpoints", add_edit_viewpoints, false));
                    sb.Append(toJson("add_edit_videotracks", add_edit_videotracks, false));
                    sb.Append(toJson("view_public_issues", view_public_issues, false));
                    sb.Append(toJson("create_issue", create_issue, false));
                    sb.Append(toJson("comment_issue", comment_issue, false));
                    sb.Append(toJson("edit_issue_status", edit_issue_status, false));
                    sb.Append(toJson("close_issue", close_issue, false));
                    sb.Append(toJson("edit_issue_title", edit_issue_title, false));
                    sb.Append(toJson("edit_issue_priority", edit_issue_priority, false));
                    sb.Append(toJson("edit_issue_deadline", edit_issue_deadline, false));
                    sb.Append(toJson("edit_issue_assignee", edit_issue_assignee, false));
                    sb.Append(toJson("edit_issue_reporter", edit_issue_reporter, false));
                    sb.Append(toJson("edit_issue_watchers", edit_issue_watchers, false));
                    sb.Append(toJson("edit_issue_visibility", edit_issue_visibility, false));
                    sb.Append(toJson("tag_issue", tag_issue, false));
                    sb.Append(toJson("create_new_tags", create_new_tags, false));
                    sb.Append(toJson("manage_issue_tags_across_project", rename_and_remove_tags, false));
                    sb.Append(toJson("edit_issue_markup", edit_issue_markup, false));
                    sb.Append(toJson("delete_issue", delete_issue, false));
                    sb.Append(toJson("manage_project_rights", manage_project_rights, false));
                    sb.Append(toJson("revert_project_to_older_revision", revert_project_to_older_revision, false));
                    sb.Append(toJson("manage_issue_filter_set", edit_issue_filter_preset, false));
                    sb.Append(toJson("manage_export_sheets_to_pdf", export_sheets_to_pdf, false));
                    sb.Append(toJson("manage_export_project_to_exe", export_project_to_exe, false));
                    sb.Append(toJson("manage_issue_preset", manage_issue_preset, false));
                    sb.Append(toJson("export_to_ifc", export_to_ifc, true));

                    sb.Append("}");

                    return sb.ToString();
                }

                /// <summary>
                /// Overwrites the field with whether the parsed integer is nonzero, so any nonzero
                /// number means true.
                /// </summary>
                private void fromJson(JsonData data, string field_name, ref bool field)
                {
                    int i;
                    data.TryGetValue(field_name, out i);
                    field = i != 0;
                }

                public Permissions(JsonData data)
                {
                    if (data != null)
                    {
                        fromJson(data, "edit_3d", ref edit_3d);
                        fromJson(data, "append_3d", ref append_3d);
                        fromJson(data, "edit_2d", ref edit_2d);
                        fromJson(data, "append_2d", ref append_2d);
                        fromJson(data, "add_edit_viewpoints", ref add_edit_viewpoints);
                        fromJson(data, "add_edit_videotracks", ref add_edit_videotracks);
                        fromJson(data, "view_public_issues", ref view_public_issues);
                        fromJson(data, "create_issue", ref create_issue);
                        fromJson(data, "comment_issue", ref comment_issue);
                        fromJson(data, "edit_issue_status", ref edit_issue_status);
                        fromJson(data, "close_issue", ref close_issue);
                        fromJson(data, "edit_issue_title", ref edit_issue_title);
                        fromJson(data, "edit_issue_priority", ref edit_issue_priority);
                        fromJson(data, "edit_issue_deadline", ref edit_issue_deadline);
                        fromJson(data, "edit_issue_assignee", ref edit_issue_assignee);
                        fromJson(data, "edit_issue_reporter", ref edit_issue_reporter);
                        fromJson(data, "edit_issue_watchers", ref edit_issue_watchers);
                        fromJson(data, "edit_issue_visibility", ref edit_issue_visibility);
                        fromJson(data, "tag_issue", ref tag_issue);
                        fromJson(data, "create_new_tags", ref create_new_tags);
                        fromJson(data, "manage_issue_tags_across_project", ref rename_and_remove_tags);
                        fromJson(data, "edit_issue_markup", ref edit_issue_markup);
                        fromJson(data, "delete_issue", ref delete_issue);
                        fromJson(data, "manage_project_rights", ref manage_project_rights);
                        fromJson(data, "revert_project_to_older_revision", ref revert_project_to_older_revision);
                        fromJson(data, "manage_issue_filter_set", ref edit_issue_filter_preset);
                        fromJson(data, "manage_export_sheets_to_pdf", ref export_sheets_to_pdf);
                        fromJson(data, "manage_export_project_to_exe", ref export_project_to_exe);
                        fromJson(data, "manage_issue_preset", ref manage_issue_preset);
                        fromJson(data, "export_to_ifc", ref export_to_ifc);
                    }
                }

                /// <summary>
                /// All flags start false.
                /// </summary>
                public Permissions()
                {
                }

            }

            public class Stats
            {
                public int projects;
                public int members;

                /// <summary>
                /// Null data leaves both counts at 0.
                /// </summary>
                public Stats(JsonData data)
                {
                    if (data != null)
                    {
                        data.TryGetValue("projects", out projects);
                        data.TryGetValue("members", out members);
                    }
                }

                public Stats()
                {

                }
            }
        }

        /// <summary>
        /// Outcome of inviting members to a project role. members starts as an empty list, never
        /// null; slots_busy and slots_total are counts sent with it, and link is a string field.
        /// </summary>
        public class ProjectTeamRoleInviteResult
        {
            public List<Member> members = new List<Member>();
            public int slots_busy;
            public int slots_total;
            public string link;

            public class Member
            {
                /// <summary>
                /// Guest is an alias with the same value as Guests, so the two compare equal.
                /// </summary>
                public enum Category {Invited, Added, Guests, Changed, Guest = Guests}
                public Category category;

                public string email;
                public Result result;
            }
        }

        public class ProjectReportMember
        {
            public string email;
            public int period; // in days
            public bool active;

            /// <summary>
            /// Fields are filled only when json is a non-null object; otherwise email stays null,
            /// period 0 and active false.
            /// </summary>
            public ProjectReportMember(JsonData json)
            {
                if (json != null && json.IsObject)
                {
                    json.TryGetValue("email", out email);
                    json.TryGetValue("period", out period);
                    json.TryGetValue("active", out active);

                }
            }
        }

        /// <summary>
        /// Options for creating a project; is_cloud and is_full_scene default to false.
        /// </summary>
        public class CreateProjectParams
        {
            public string name;
            public UserInfo.License license;
            public bool is_cloud = false;
            public string shared_location_path;
            public bool is_full_scene = false;
        }
    }
}
