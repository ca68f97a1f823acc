/*
 * Keeps the shared in-memory projectsList in step with project events, and runs asynchronous web
 * requests for project headers, project fields, license roles and teams. The event handlers return
 * early while projectsList_worker is queued or busy. Otherwise they find the matching ProjectItem
 * by reference, update it, and notify subscribers through OnProjectsListAdded,
 * OnProjectsListChanged or OnProjectsListDeleted. Most Request_* methods follow one pattern: a do*
 * method wrapped in Try runs on a pool thread through delegate BeginInvoke, and its callback calls
 * EndInvoke and posts answer to MainThreadActions, turning exceptions into network_error. The
 * cache-date handlers only run after Request_GetProjectsList has subscribed them, which it does on
 * its first call.
 */
using System;
using System.Collections.Generic;
using vim;
using System.IO;
using ralveto;
using LitJson;
using ProjectParams = ralveto.ProjectParams;

namespace amazon.lib {
public static partial class RevisionControl {
    /// <summary>
    /// Adds a newly created project to projectsList. It builds a ProjectItem from the project's
    /// cache folder, merges cloud header data for cloud projects, then adds the item and raises
    /// OnProjectsListAdded on the main thread.
    /// </summary>
    public static void OpProjectListProjectCreated(Project project)
    {
        if(projectsList_worker != null && (projectsList_worker.state == WorkersQueue.Worker.State.Queue || projectsList_worker.state == WorkersQueue.Worker.State.Busy)) {
            // ... work in progress, ignore changes
            return;
        }

        // With no Added subscriber the item is never built, so the project stays out of
        // projectsList until something else adds it.
        if(OnProjectsListAdded == null)
            return;
        ProjectReference projectReference = project.GetProjectReference();
        // A project with no file path is not tracked in the list.
        if(string.IsNullOrEmpty(projectReference.FilePath))
            return;
        // Duplicate guard: if a reference equal to this one is already listed, a repeated created
        // event adds nothing.
        if(projectsListIndexOf(projectReference) >= 0)
            return;

        try {
            // The item's directory is cloudProjectsPath joined with the reference's FolderName.
            // Constructing a DirectoryInfo does not require that folder to exist yet.
            string path = Path.Combine(cloudProjectsPath, projectReference.FolderName);
            DirectoryInfo directory = new DirectoryInfo(path);

            ProjectItem res = new ProjectItem(directory, project);
            if(projectReference.IsCloudProject()) {
                // if cloud project create header from cloud
                BelbevikProjectInfo header;
                BelbevikProject.GetHeader(projectReference, out header);

                // The cloud snapshot starts as a copy of the new item, and its cloud dates and
                // revision are taken from the cache values. A just-created project therefore
                // appears in sync with the cloud, and is neither archived nor suspended.
                ProjectItem cloud = new ProjectItem(res);
                cloud.CloudCreated = res.CacheCreated;
                cloud.CloudModified = res.CacheModified;
                cloud.CloudRevizion = res.CacheRevizion;
                cloud.CloudAccess = header.accessLevel;
                cloud.CloudArchived = false;
                cloud.CloudSuspended = false;
                cloud.cloud_title = header.Name;
                cloud.cloud_trumb = header.SmallPreviewLink;

                res.changeFromCloud(cloud);
            }

            // The list mutation and the notification run on the main thread. The handler is
            // checked for null again there because it can be unsubscribed between queuing and
            // running.
            MainThreadActions.Add(() => {
                projectsList.Add(res);
                List<ProjectItem> list = new List<ProjectItem>(1);
                list.Add(res);
                if(OnProjectsListAdded != null)
                    OnProjectsListAdded(list);
            });
        } catch(Exception e) {
            // If anything fails while building the item, the error is logged and the project is
            // not added.
            Log.Write(e.ToString());
        }
    }

    /// <summary>
    /// Refreshes an existing list entry after a project upload by merging a cloud snapshot built
    /// from the project's current state. The entry is changed on the calling thread, and only the
    /// Changed notification is posted to the main thread.
    /// </summary>
    public static void OpProjectListProjectUploaded(Project project)
    {
        if(projectsList_worker != null && (projectsList_worker.state == WorkersQueue.Worker.State.Queue || projectsList_worker.state == WorkersQueue.Worker.State.Busy)) {
            // ... work in progress, ignore changes
            return;
        }

        if(OnProjectsListChanged == null)
            return;
        ProjectReference projectReference = project.GetProjectReference();
        if(string.IsNullOrEmpty(projectReference.FilePath))
            return;

        // The lookup uses a fresh reference built only from the file path, not the project's own
        // reference object. The full reference is then written into the snapshot.
        ProjectReference newRef = new ProjectReference(projectReference.FilePath);

        int index = projectsListIndexOf(newRef);
        if(index < 0)
            return;

        try {

            ProjectItem local = projectsList[index];

            // if cloud project create header from cloud
            BelbevikProjectInfo header;
            BelbevikProject.GetHeader(projectReference, out header);

            ProjectItem cloud = new ProjectItem(local);
            cloud.Reference = projectReference;
            cloud.Title = project.Title;
            cloud.CloudCreated = local.CacheCreated;
            cloud.CloudModified = local.CacheModified;
            // The cloud revision comes from the project's params, which hold the uploaded
            // revision, rather than from the cached revision that the created handler uses.
            cloud.CloudRevizion = project.Params.revision;
            cloud.CloudAccess = header.accessLevel;
            cloud.CloudArchived = false;
            cloud.CloudSuspended = false;
            cloud.cloud_title = header.Name;
            cloud.cloud_trumb = header.SmallPreviewLink;

            // changeFromCloud applies the snapshot to the item already stored in projectsList, so
            // the list keeps the same instance.
            local.changeFromCloud(cloud);

            // Only the notification is deferred. The item's fields have already changed by the
            // time subscribers are told.
            MainThreadActions.Add(() => {
                List<ProjectItem> list = new List<ProjectItem>(1);
                list.Add(local);
                if(OnProjectsListChanged != null)
                    OnProjectsListChanged(list);
            });
        } catch(Exception e) {
            Log.Write(e.ToString());
        }
    }

    /// <summary>
    /// Subscribed to Project.OnLastDateLoadFullCache by Request_GetProjectsList. It copies the
    /// project's last full-cache-load date into the matching list item and raises
    /// OnProjectsListChanged directly on whatever thread fired the event.
    /// </summary>
    static void OpLastDateLoadFullCache(Project project)
    {
        if(projectsList_worker != null && (projectsList_worker.state == WorkersQueue.Worker.State.Queue || projectsList_worker.state == WorkersQueue.Worker.State.Busy)) {
            // ... work in progress, ignore changes
            return;
        }

        if(OnProjectsListChanged == null)
            return;
        ProjectReference projectReference = project.GetProjectReference();
        if(string.IsNullOrEmpty(projectReference.FilePath))
            return;

        // The item is matched through a reference rebuilt from the file path, as in the upload
        // handler.
        ProjectReference newRef = new ProjectReference(projectReference.FilePath);

        int index = projectsListIndexOf(newRef);
        if(index < 0)
            return;

        ProjectItem local = projectsList[index];
        local.CacheLastLoadFull = project.LastDateLoadFullCache;

        List<ProjectItem> list = new List<ProjectItem>(1);
        list.Add(local);
        OnProjectsListChanged(list);
    }

    /// <summary>
    /// Subscribed to Project.OnLastDateUpdateDB by Request_GetProjectsList. It copies the last DB
    /// update date into the matching item and raises Changed on the calling thread, without going
    /// through MainThreadActions.
    /// </summary>
    static void OpLastDateUpdateDB(Project project)
    {
        if(projectsList_worker != null && (projectsList_worker.state == WorkersQueue.Worker.State.Queue || projectsList_worker.state == WorkersQueue.Worker.State.Busy)) {
            // ... work in progress, ignore changes
            return;
        }

        if(OnProjectsListChanged == null)
            return;
        ProjectReference projectReference = project.GetProjectReference();
        if(string.IsNullOrEmpty(projectReference.FilePath))
            return;

        ProjectReference newRef = new ProjectReference(projectReference.FilePath);

        int index = projectsListIndexOf(newRef);
        if(index < 0)
            return;

        ProjectItem local = projectsList[index];
        local.CacheLastUpdateDB = project.LastDateUpdateDB;

        List<ProjectItem> list = new List<ProjectItem>(1);
        list.Add(local);
        OnProjectsListChanged(list);
    }


    /// <summary>
    /// Linear search comparing each item's Reference with Equals. It returns the first match's
    /// index, or -1 when nothing matches or the list is empty.
    /// </summary>
    static int  projectsListIndexOf(ProjectReference item)
    {
        for(int i = 0; i < projectsList.Count; i++)
            if(projectsList[i].Reference.Equals(item))
                return i;
        return -1;
    }

    /// <summary>
    /// Matches on BucketName with ordinal string.Equals, so case matters, and a null name matches
    /// an item whose BucketName is null.
    /// </summary>
    static int  projectsListIndexOf(string backedName)
    {
        for(int i = 0; i < projectsList.Count; i++)
            if(string.Equals(backedName, projectsList[i].Reference.BucketName))
                return i;
        return -1;
    }

    /// <summary>
    /// Removes a project found by bucket name, but only when it is a valid cloud item. Subscribers
    /// get the Deleted notification before unsubscribe runs on the item.
    /// </summary>
    static void projectsListDoUnsubscribeProject(string backedName)
    {
        int index = projectsListIndexOf(backedName);
        if(index >= 0) {
            ProjectItem item = projectsList[index];
            if(item.IsValidCloud) {
                projectsList.Remove(item);
                if(OnProjectsListDeleted != null) {
                    List<ProjectItem> list = new List<ProjectItem>(1);
                    list.Add(item);
                    OnProjectsListDeleted(list);
                }
                item.unsubscribe();
            }
        }
    }

    /// <summary>
    /// Archiving marks a valid cloud item as CloudArchived and keeps it in the list, then reports
    /// it as changed rather than deleted.
    /// </summary>
    static void projectsListDoArchiveProject(string backedName)
    {
        int index = projectsListIndexOf(backedName);
        if(index >= 0) {
            ProjectItem item = projectsList[index];
            if(item.IsValidCloud) {
                item.CloudArchived = true;
                if(OnProjectsListChanged != null) {
                    List<ProjectItem> list = new List<ProjectItem>(1);
                    list.Add(item);
                    OnProjectsListChanged(list);
                }
            }
        }
    }

    /// <summary>
    /// Options with neither Delete nor ClearDB set do nothing. A cloud item stays listed and is
    /// cleared only if it has a cache, with the Delete flag passed through. A non-cloud item is
    /// removed from the list whichever flag is set. For example, Delete=false and ClearDB=true on a
    /// local project removes it from projectsList.
    /// </summary>
    static void projectsListDoClearCache(ProjectReference item, ClearCacheOptions options)
    {
        if(!options.Delete && !options.ClearDB)
            return;

        int index = projectsListIndexOf(item);
        if(index >= 0) {
            ProjectItem local = projectsList[index];
            if(local.IsCloud) {
                // cloud project - clear files and projects db
                if(local.HasCache) {
                    local.clearCache(options.Delete);
                    if(OnProjectsListChanged != null) {
                        List<ProjectItem> list = new List<ProjectItem>(1);
                        list.Add(local);
                        OnProjectsListChanged(list);
                    }
                }
            } else {
                // local project - remove from list
                projectsList.Remove(local);
                if(OnProjectsListDeleted != null) {
                    List<ProjectItem> list = new List<ProjectItem>(1);
                    list.Add(local);
                    OnProjectsListDeleted(list);
                }
            }
        }
    }

    /// <summary>
    /// Detaching keeps the item in the list. Only items with a valid cache are unsubscribed and
    /// reported as changed, and any other item is left untouched.
    /// </summary>
    static void projectsListDoDetachFromCloud(ProjectReference item)
    {
        int index = projectsListIndexOf(item);
        if(index >= 0) {
            ProjectItem local = projectsList[index];
            if(local.IsValidCache) {
                local.unsubscribe();
                if(OnProjectsListChanged != null) {
                    List<ProjectItem> list = new List<ProjectItem>(1);
                    list.Add(local);
                    OnProjectsListChanged(list);
                }
            }
        }
    }

    /// <summary>
    /// Cancels and forgets any running list worker, then empties projectsList. Deleted subscribers
    /// receive every removed item in one call.
    /// </summary>
    static void projectsListDoClearProjects()
    {
        if(projectsList_worker != null) {
            projectsList_worker.cancel();
            projectsList_worker = null;
        }
        if(projectsList.Count == 0)
            return;
        // A copy is taken before Clear because Clear empties the list that subscribers would
        // otherwise be handed.
        List<ProjectItem> list = new List<ProjectItem>(projectsList);
        projectsList.Clear();
        if(OnProjectsListDeleted != null) {
            // A throwing subscriber is logged here, so the list still ends up empty and the
            // exception does not reach the caller.
            try {
                OnProjectsListDeleted(list);
            } catch(Exception e) {
                Log.Write(e.ToString());
            }
        }
    }

    /// <summary>
    /// Login and logout both just empty the project list.
    /// </summary>
    static void projectsListDoUserLogin()
    {
        projectsListDoClearProjects();
    }

    static void projectsListDoUserLogout()
    {
        projectsListDoClearProjects();
    }

    /// <summary>
    /// Points the list item's SmallPreviewLink at the local thumbnail file if one exists, and
    /// otherwise sets it to null. Changed is then raised on the calling thread.
    /// </summary>
    static void projectsListDoProjectThumbChanged(Project project)
    {
        int index = projectsListIndexOf(project.GetProjectReference());
        if(index >= 0) {
            ProjectItem local = projectsList[index];

            // update SmallPreviewLink 
            Project.Trumb trumb = project.Prj4_GetTrumb();
            if(trumb != null && trumb.IsLocalExist(Project.ContentSubtype.thumb, null)) {
                local.SmallPreviewLink = trumb.FullLocalPath(Project.ContentSubtype.thumb, null);
            } else {
                local.SmallPreviewLink = null;
            }

            if(OnProjectsListChanged != null) {
                List<ProjectItem> list = new List<ProjectItem>(1);
                list.Add(local);
                OnProjectsListChanged(list);
            }
        }
    }

    /// <summary>
    /// On the first call only, guarded by isInitLastCacheUpdates, the two cache-date handlers are
    /// subscribed to Project events, so later calls do not subscribe them twice. A previous list
    /// worker is cancelled so that one load runs at a time. The returned worker is also the one the
    /// event handlers check for Queue or Busy.
    /// </summary>
    public static WorkersQueue.Worker Request_GetProjectsList(ITicket   ticket)
    {
        if(!isInitLastCacheUpdates) {
            isInitLastCacheUpdates = true;
            Project.OnLastDateLoadFullCache += OpLastDateLoadFullCache;
            Project.OnLastDateUpdateDB += OpLastDateUpdateDB;
        }
        if(projectsList_worker != null) {
            projectsList_worker.cancel();
            projectsList_worker = null;
        }

        Work_GetProjectsList  work = new Work_GetProjectsList { ticket = ticket};
        projectsList_worker = WorkersQueue.BeginWork(work, null);
        return projectsList_worker;
    }

    /// <summary>
    /// Fetches a project's header JSON inside Try. The local _data exists because a lambda cannot
    /// capture an out parameter, so the value is copied to data after Try returns.
    /// </summary>
    static Result doProjectGet(ProjectReference projectReference, out JsonData data)
    {
        JsonData _data = null;
        ResultInfo res = Try(() => {
            BelbevikProjectInfo info;
                return BelbevikProject.GetHeader(projectReference, out info, out _data);
        }, "doProjectGet", -1);
        data = _data;
        return res.res;
    }
    /// <summary>
    /// Runs doProjectGet on a pool thread. The callback reads the out data through EndInvoke and
    /// posts answer to the main thread. If EndInvoke throws, answer receives network_error and null
    /// data instead.
    /// </summary>
    public static void Request_ProjectGet(ProjectReference projectReference, Action<Result, JsonData> answer)
    {
        JsonData data;
        Delegate_ProjectGet func = doProjectGet;
        func.BeginInvoke(projectReference, out data, (IAsyncResult ar) => {
            try {
                Result res = func.EndInvoke(out data, ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, data);
                    });
                }
            } catch(Exception e) {
                e.ToString();
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(Result.network_error, null);
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// Sends one key/value pair to the projectEdit method for the project's bucket. Only the result
    /// is returned, and the response body is discarded.
    /// </summary>
    internal static Result doProjectEditField(ProjectReference projectReference, string key, string value)
    {
        return Try(() => {
            Result res;
            JsonData  data;
            data = Web.Request(Web.Methods.projectEdit, out res, Web.PROJECT_ID_TAG, projectReference.BucketName, key, value );
                        
            return res;
        }, "doProjectEditField", -1);
    }

    /// <summary>
    /// Same pattern as Request_ProjectGet: a pool-thread call, then answer posted to the main
    /// thread, with network_error if EndInvoke throws.
    /// </summary>
    public static void Request_ProjectEditField(ProjectReference projectReference, string key, string value, Action<Result> answer)
    {
        Delegate_ProjectEditField func = doProjectEditField;
        func.BeginInvoke(projectReference, key, value, (IAsyncResult ar) => {
            try {
                Result res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res);
                    });
                }
            } catch(Exception e) {
                e.ToString();
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(Result.network_error);
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// Runs synchronously, unlike most Request methods. It updates the title through the project
    /// and calls answer immediately on the caller's thread.
    /// </summary>
    public static void	Request_ProjectEditTitle(Project project, string new_title, Action<Result> answer) {
        ResultInfo res = project.Prj4_UpdateTitle(new_title, true);

        if(answer != null)
            answer(res.res);
    }

    /// <summary>
    /// Synchronous. It updates the project's thumbnail, refreshes the list item's preview link from
    /// the local file, and then answers on the caller's thread.
    /// </summary>
    public static void Request_EditThumbnail(MemoryStream screenshotStream, string contentType, Project project, Action<Result> answer)
    {
        ResultInfo res = project.Prj4_UpdateTrumb(screenshotStream, contentType, project.IsLocal);

        // project trumb changed
        projectsListDoProjectThumbChanged(project);

        if(answer != null)
            answer(res.res);

    }

    /// <summary>
    /// An empty or null path returns success without uploading anything. Otherwise the file is sent
    /// as the form field "pic", with its MIME type taken from the extension and the current
    /// DateTime ticks as the title. A failed result is logged and returned.
    /// </summary>
    internal static Result EditThumbnail(string content_file_path, ProjectParams Params)
    {
        return Try(() => {
            Result err = Result.success;
            if(string.IsNullOrEmpty(content_file_path))
                return Result.success;

            Web.MultipartFormDataItem formItem = new Web.MultipartFormDataItem() {
                content_file_path = content_file_path,
                content_type = ralveto.Utils.MimeTypeFromExtension(Path.GetExtension(content_file_path)),
                name = "pic",
                filename = "s1"
            };

            JsonData response = Web.Upload(Web.Methods.screenShotUploadPreview, new List<Web.MultipartFormDataItem>() { formItem }, out err,
                                            Web.PROJECT_ID_TAG, Params.bucketName, "title", DateTime.Now.Ticks.ToString());

            if(err != Result.success) {
                Log.Write("Error uploading screenshot [{0}]", err);
            }
            return err;
        }, "EditThumbnail", -1);
    }

    /// <summary>
    /// Requests a license's roles and appends each entry that passes IsValid to the caller's list.
    /// Invalid entries and a null response add nothing.
    /// </summary>
    static ResultInfo doLicenseRoleList(int licenseId, List<EdAccessRoleHeader> list)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data = Web.Request(Web.Methods.licenseRoleList, out res, Web.LICENSE_ID_TAG, licenseId.ToString());
            if(res.res == Result.success) {
                if(data != null) {
                    for(int i = 0, e = data.Count; i < e; i++) {
                        JsonData item = data[i];
                        EdAccessRoleHeader info = new EdAccessRoleHeader(item);
                        if(info.IsValid())
                            list.Add(info);
                    }
                }
            }
            return res;
        }, "doLicenseRoleList", -1);
    }
    /// <summary>
    /// The list is created here and filled on the pool thread. The same instance goes to answer
    /// even on an exception, so it may be partly filled then.
    /// </summary>
    public static void Request_LicenseRoleList(int licenseId, Action<ResultInfo, int, List<EdAccessRoleHeader>> answer)
    {
        List<EdAccessRoleHeader> list = new List<EdAccessRoleHeader>();
        Delegate_LicenseRoleList func = doLicenseRoleList;
        func.BeginInvoke(licenseId, list, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, licenseId, list);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e), licenseId, list);
                    });
                }
            }
        }, null);
    }
    /// <summary>
    /// On success with data, the response is applied in place to the role object the caller
    /// created. Otherwise the role is left as built from its header.
    /// </summary>
    static ResultInfo doLicenseRole(int licenseId, int role_id, EdAccessRole role)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data = Web.Request(Web.Methods.licenseRole, out res, Web.LICENSE_ID_TAG, licenseId.ToString(), "id", role_id.ToString());
            if(res.res == Result.success) {
                if(data != null) {
                    role.set(data);
                }
            }
            return res;
        }, "doLicenseRole", -1);
    }
    /// <summary>
    /// The role is pre-built from the header, so answer gets it filled on success. If EndInvoke
    /// throws, answer gets null instead.
    /// </summary>
    public static void Request_LicenseRole(int licenseId, EdAccessRoleHeader role_header, Action<ResultInfo, EdAccessRole> answer)
    {
        EdAccessRole role = new EdAccessRole(role_header);
        Delegate_LicenseRole func = doLicenseRole;
        func.BeginInvoke(licenseId, role_header.Id, role, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, role);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e), null);
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// On success, the first element of the response becomes the role's header. The requested name
    /// overrides the one in the response, and an empty response leaves the role unchanged.
    /// </summary>
    static ResultInfo doLicenseRoleCreate(int licenseId, EdAccessRole role)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data = Web.Request(Web.Methods.licenseRoleCreate, out res, Web.LICENSE_ID_TAG, licenseId.ToString(),
                "name", role.header.Name, "permissions", role.permissions.toJson());
            if(res.res == Result.success) {
                if(data != null && data.Count > 0) {
                    JsonData item = data[0];
                    EdAccessRoleHeader def = new EdAccessRoleHeader(item); 
                    def.Name = role.header.Name;
                    role.set(def);
                }
            }
            return res;
        }, "doLicenseRoleCreate", -1);
    }
    /// <summary>
    /// answer receives the same role instance the caller passed in, updated in place by
    /// doLicenseRoleCreate.
    /// </summary>
    public static void Request_LicenseRoleCreate(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer)
    {
        Delegate_LicenseRoleCreate func = doLicenseRoleCreate;
        func.BeginInvoke(licenseId, role, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, role);
                    });
                }
            } catch(Exception e) {

                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e), null);
                    });
                }
            }
        }, null);
    }
    /// <summary>
    /// Sends the role's id, name and serialized permissions. Only the result is used, and the role
    /// object is not changed from the response.
    /// </summary>
    static ResultInfo doLicenseRoleEdit(int licenseId, EdAccessRole role)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data = Web.Request(Web.Methods.licenseRoleEdit, out res, Web.LICENSE_ID_TAG, licenseId.ToString(),
                "id", role.header.Id.ToString(), "name", role.header.Name, "permissions", role.permissions.toJson());
            return res;
        }, "doLicenseRoleEdit", -1);
    }
    public static void Request_LicenseRoleEdit(int licenseId, EdAccessRole role, Action<ResultInfo, EdAccessRole> answer)
    {
        Delegate_LicenseRoleEdit func = doLicenseRoleEdit;
        func.BeginInvoke(licenseId, role, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, role);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e), null);
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// A migrate_id of 0 means the migrateId parameter is left out. For example, migrate_id=5 adds
    /// migrateId "5" to the request, while 0 sends only the role id.
    /// </summary>
    static ResultInfo doLicenseRoleDelete(int licenseId, int role_id, int migrate_id)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data;
            if(migrate_id != 0)
                data = Web.Request(Web.Methods.licenseRoleDelete, out res, Web.LICENSE_ID_TAG, licenseId.ToString(), 
                                "id", role_id.ToString(), "migrateId", migrate_id.ToString()); 
            else 
                data = Web.Request(Web.Methods.licenseRoleDelete, out res, Web.LICENSE_ID_TAG, licenseId.ToString(), 
                                "id", role_id.ToString());
            return res;
        }, "doLicenseRoleDelete", -1);
    }
    /// <summary>
    /// Follows the same BeginInvoke, EndInvoke and main-thread answer pattern, and reports
    /// exceptions as network_error.
    /// </summary>
    public static void Request_LicenseRoleDelete(int licenseId, int role_id, int migrate_id, Action<ResultInfo> answer)
    {
        Delegate_LicenseRoleDelete func = doLicenseRoleDelete;
        func.BeginInvoke(licenseId, role_id, migrate_id, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e));
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// Assigns a role to a team member of the project's bucket. The response body is ignored and
    /// only the result is returned.
    /// </summary>
    static ResultInfo doProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data = Web.Request(Web.Methods.projectTeamRoleEdit, out res, Web.PROJECT_ID_TAG, projectReference.BucketName,
                "role_id", role_id.ToString(), "member_id", uid);
            return res;
        }, "doProgectTeamRoleEdit", -1);
    }
    /// <summary>
    /// A non-cloud reference is answered with network_error straight away on the caller's thread,
    /// and no request is sent.
    /// </summary>
    public static void Request_ProjectTeamRoleEdit(ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer)
    {
        if(!projectReference.IsCloudProject()) {
            if(answer != null)
                answer(new ResultInfo(Result.network_error, null, null));
            return;
        }
        Delegate_ProjectTeamRoleEdit func = doProjectTeamRoleEdit;
        func.BeginInvoke(projectReference, uid, role_id, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e));
                    });
                }
            }
        }, null);
    }
    /// <summary>
    /// Removes a member from the project's team by uid. Only the request result is returned.
    /// </summary>
    static ResultInfo doProjectTeamRoleDelete(ProjectReference projectReference, string uid)
    {
        return Try(() => {
            ResultInfo res;
            JsonData data = Web.Request(Web.Methods.projectTeamRoleDelete, out res, Web.PROJECT_ID_TAG, projectReference.BucketName,
                "member_id", uid);
            return res;
        }, "doProjectTeamRoleDelete", -1);
    }
    /// <summary>
    /// Same cloud-only guard as the role edit: non-cloud references get a synchronous network_error
    /// answer.
    /// </summary>
    public static void Request_ProjectTeamRoleDelete(ProjectReference projectReference, string uid, Action<ResultInfo> answer)
    {
        if(!projectReference.IsCloudProject()) {
            if(answer != null)
                answer(new ResultInfo(Result.network_error, null, null));
            return;
        }
        Delegate_ProjectTeamRoleDelete func = doProjectTeamRoleDelete;
        func.BeginInvoke(projectReference, uid, (IAsyncResult ar) => {
            try {
                ResultInfo res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(new ResultInfo(Result.network_error, e.Message, e));
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// byLicense selects the licenseTeam or projectTeam method, and both are addressed by the
    /// project's bucket. Users are read from the "entities" array. With all=true, invalid users are
    /// kept too. A missing or non-array entities value leaves team empty.
    /// </summary>
    static Result doProjectTeam(ProjectReference projectReference, bool all, bool byLicense, List<Project.TeamUser> team)  
    {
        return Try(() => {
            Result res;
            JsonData data = Web.Request(byLicense ? Web.Methods.licenseTeam : Web.Methods.projectTeam, out res, Web.PROJECT_ID_TAG, projectReference.BucketName); 
            if(res == Result.success && data != null) {
                JsonData items;
                if(data.TryGetValue("entities", out items) && items.IsArray) {
                    for(int i = 0, e = items.Count; i < e; i++) {
                        Project.TeamUser item = new Project.TeamUser(items[i]);
                        if(all || item.IsValid())
                            team.Add(item);
                    }
                }
            }
            return res;
        }, byLicense ? "doProjectFullTeam" : "doProjectTeam", -1);
    }
    /// <summary>
    /// The endpoint follows UserHelper.useLic at call time. The non-cloud guard passes a null team,
    /// while the exception path passes the list that was built, which may be partly filled.
    /// </summary>
    public static void Request_ProjectTeam(ProjectReference projectReference, Action<Result, ProjectReference, List<Project.TeamUser>> answer, bool all = false)
    {
        if(!projectReference.IsCloudProject()) {
            if(answer != null)
                answer(Result.network_error, projectReference, null);
            return;
        }
        List<Project.TeamUser> team = new List<Project.TeamUser>();
        Delegate_ProjectTeam func = doProjectTeam;
        func.BeginInvoke(projectReference, all, UserHelper.useLic, team, (IAsyncResult ar) => {
            try {
                Result res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, projectReference, team);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(Result.network_error, projectReference, team);
                    });
                }
            }
        }, null);
    }

    /// <summary>
    /// Always asks for the license team with all=true, so invalid users are included. Otherwise it
    /// behaves like Request_ProjectTeam.
    /// </summary>
    public static void Request_LicenseTeam(ProjectReference projectReference, Action<Result, ProjectReference, List<Project.TeamUser>> answer)
    {
        if(!projectReference.IsCloudProject()) {
            if(answer != null)
                answer(Result.network_error, projectReference, null);
            return;
        }
        List<Project.TeamUser> team = new List<Project.TeamUser>();
        Delegate_ProjectTeam func = doProjectTeam;
        func.BeginInvoke(projectReference, true, true, team, (IAsyncResult ar) => {
            try {
                Result res = func.EndInvoke(ar);
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(res, projectReference, team);
                    });
                }
            } catch(Exception e) {
                Log.Write(e.ToString());
                if(answer != null) {
                    MainThreadActions.Add(() => {
                        answer(Result.network_error, projectReference, team);
                    });
                }
            }
        }, null);
    }
}
}
