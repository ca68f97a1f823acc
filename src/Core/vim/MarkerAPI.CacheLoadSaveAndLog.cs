/*
 * Loads, saves and queries a project's marker cache. The cache is held either in a plain folder or
 * inside a project archive. The open calls pick the storage, clear prior state through
 * CloseProject and then run load, which fills the marker map and list, the tags, permissions,
 * pending operation log and sync state, plus the cache id for archives. Edits set per-marker and
 * per-section dirty flags; Flush runs save, which writes only the dirty sections, and then commits
 * the storage. For archive projects, attachment and snapshot files also live unpacked in a side
 * folder named by the cache id, and they are copied into or extracted from the archive on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LitJson;
using amazon;
using amazon.lib;
using ICSharpCode.SharpZipLib.Core;
using System.Collections.Concurrent;

namespace vim {
    public partial class MarkerAPI {
        public partial class Cache {

            /// <summary>
            /// Backing store for the open project; it is null after CloseProject and before an open
            /// call. Whether it is a FolderStorage or a ZipStorage decides where attachment files
            /// are read and written and whether load reads a cache id.
            /// </summary>
            private Storage storage;

            //Dictionary (hash) of marker elements. To search for the required marker by its gui.
            private Dictionary<Guid, SMarker> markersMap = new Dictionary<Guid, SMarker>();
            //list of markers
            private List<SMarker> markersList = new List<SMarker>();
            //list of marker tags (Cache.Tags())
            private List<String> tagsList = new List<String>();
            /// <summary>
            /// Tags added through addAddedTags or setAddedTags; save writes them together with
            /// tagsList in the "tags" entry.
            /// </summary>
            private List<String> added_tagsList = new List<String>();
            /// <summary>
            /// Markers whose directories the next save removes from storage; save empties this list
            /// once it has processed them.
            /// </summary>
            private List<SMarker> markersDeleted = new List<SMarker>();

            /// <summary>
            /// Pending marker operations in queue order, persisted in the "log" entry; the scan
            /// methods below walk it from front to back.
            /// </summary>
            private LinkedList<SMarkerOperation> log = new LinkedList<SMarkerOperation>();

            private bool _log_changed = false;
            /// <summary>
            /// Every assignment, including setting it to false, calls postLogChanged, so the log
            /// size is reported again even when nothing was added.
            /// </summary>
            private bool log_changed {
                get { return _log_changed; }
                set {
                    _log_changed = value;
                    postLogChanged();
                }
            }
            /// <summary>
            /// Section dirty flags: save writes the matching entry only while its flag is set, then
            /// clears the flag.
            /// </summary>
            private bool tags_changed = false;
            private bool permissions_changed = false;

            /// <summary>
            /// Cache-wide dirty flag; save does nothing unless this or bSaveCacheId is set.
            /// Assigning the field directly skips the listener notification that the Changed setter
            /// sends.
            /// </summary>
            internal bool changed = false;

            protected internal FilterPresets filterPresets;
            public Presets presets;

            private ralveto.ProjectReference projectReference = null;
            private ralveto.Project project = null;

            /// <summary>
            /// Identity of an archive-backed cache. Its guid names the side folder under
            /// FolderStorage.folder_path that holds unpacked attachments and snapshots. load sets
            /// it only for archive storage.
            /// </summary>
            public SMarkerCacheId cacheId { get; private set; } = null;
            /// <summary>
            /// Set when load had to create a fresh id, so the next save writes the "id" entry even
            /// if nothing else changed.
            /// </summary>
            private bool bSaveCacheId = false;
            protected internal SPermissions permissions = null;

            public SMarkerCloudSync cloud_sync = null;
            public bool cloud_sync_changed = false;

            /// <summary>
            /// Highest log length seen since the log was last empty, sent alongside the current
            /// count in log reports.
            /// </summary>
            internal int max_log_count = 0;

            /// <summary>
            /// Keeps at most one main-thread log report queued at a time.
            /// </summary>
            private bool log_changed_posted = false;

            private Dictionary<Guid, SMarker> existMapGetChanges = null;

            /// <summary>
            /// Keeps max_log_count as a high-water mark. Example: if the log grows to 5 and then
            /// shrinks to 3, the max stays 5; when the log drops to 0, the max resets to 0.
            /// </summary>
            private void checkMaxLogCount() {
                if (max_log_count < log.Count) max_log_count = log.Count;
                if (log.Count == 0) max_log_count = 0;
            }

            /// <summary>
            /// Updates the high-water mark at once and queues one main-thread callback that reports
            /// the count and max current when it runs. Calls made before that callback runs only
            /// update the mark. The callback clears the posted flag before reporting, so a change
            /// made after that point queues a fresh report.
            /// </summary>
            internal void postLogChanged() {
                checkMaxLogCount();

                if (!log_changed_posted) {
                    log_changed_posted = true;
                    MainThreadActions.Add(() => {
                        log_changed_posted = false;
                        checkMaxLogCount();
                        Marker.api.sendOnLogChanged(log.Count, max_log_count);
                    });
                }
            }

            /// <summary>
            /// Reads a project's team list from the "team" entry of a folder store built from the
            /// reference alone, without opening the project. The folder is the bucket name, or
            /// FolderName when FilePath is set. Returns null when the entry is missing or reading
            /// throws (the error is logged), while the instance method teamLoad returns an empty
            /// list in those cases.
            /// </summary>
            public static List<ralveto.Project.TeamUser> TeamLoad(ralveto.ProjectReference reference) {
                string folderName = reference.BucketName;
                if (!string.IsNullOrEmpty(reference.FilePath)) folderName = reference.FolderName;
                FolderStorage storage = new FolderStorage(folderName);
                // Reads under the store's update monitor, as the other storage readers in this
                // class do.
                lock (storage.UpdateMonitor) {
                    try {
                        Stream s = storage.OpenEntry("team");
                        if (s != null) {
                            List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();
                            using (s) {
                                SProjectTeam steam = SProjectTeam.Deserialize(s);
                                foreach (var user in steam.users) team.Add(new ralveto.Project.TeamUser(user));
                            }
                            return team;
                        }
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return null;
            }

            /// <summary>
            /// Writes a full copy of an archive-backed cache into a folder store named folderName;
            /// it returns at once for any other storage. It marks every marker changed, runs one
            /// save into the new folder, and then restores the storage, the cache id and all dirty
            /// state. Pending work for the archive is therefore still pending afterwards.
            /// </summary>
            public void CopyToFolder(string folderName) {
                if(!(storage is ZipStorage)) return;
                String prev_guid = cacheId.guid;
                // Captures the dirty state before save clears it, so the exact same state can be
                // put back at the end.
                List<SMarker> prev_changed_markers = markersList.Where(m => m.changed).ToList();
                List<SMarker> prev_deleted = new List<SMarker>(markersDeleted);
                bool prev_log_changed = log_changed, prev_tags_changed = tags_changed, prev_permissions_changed = permissions_changed;
                bool prev_cloud_sync_changed = cloud_sync_changed, prev_save_id = bSaveCacheId, prev_cache_changed = changed;
                SMarkerCacheId prev_cacheId = cacheId;
                // With folderName in place of the archive's guid, the file lookups below resolve
                // side-folder paths under that name, so snapshot and attachment files (both sizes)
                // that the archive holds are extracted there if they are not already present.
                cacheId.guid = folderName;
                foreach (SMarker sm in this.markersList) {
                    // Forces save to write every marker's entry into the new folder, not only the
                    // dirty ones.
                    sm.changed = true;
                    string full_path;
                    GetSnapshotFile(sm, true, out full_path);
                    GetSnapshotFile(sm, false, out full_path);
                    if (sm.comments != null) {
                        foreach (SMarker.Comment sc in sm.comments) {
                            if (sc.type == SMarker.Comment.CommentType.Attachment || sc.type == SMarker.Comment.CommentType.Markups) {
                                GetAttachmentFile(sm, sc, true, out full_path);
                                GetAttachmentFile(sm, sc, false, out full_path);
                            }
                        }
                    }
                }
                cacheId.guid = prev_guid;
                Storage prev_storage = storage;
                this.storage = new FolderStorage(folderName);
                // Raising these flags makes save write tags, permissions and log into the folder
                // copy; bSaveCacheId is turned off so no "id" entry is written there.
                log_changed = true;
                tags_changed = true;
                permissions_changed = true;
                this.changed = true;
                this.bSaveCacheId = false;

                // Note: cacheId is null only while the folder is written; it is put back together
                // with the archive storage.
                cacheId = null;

                // Runs against the folder storage. It deletes the directories in markersDeleted
                // there, writes all markers and clears markersDeleted and the dirty flags, which
                // is why they were captured above.
                save();
                this.storage = prev_storage;
                cacheId = prev_cacheId;
                // Restores per-marker flags: first clear every flag, then re-mark only the markers
                // that were dirty before the copy.
                foreach (SMarker sm in this.markersList) sm.changed = false;
                foreach (SMarker sm in prev_changed_markers) sm.changed = true;
                markersDeleted.AddRange(prev_deleted);
                log_changed = prev_log_changed;
                tags_changed = prev_tags_changed;
                permissions_changed = prev_permissions_changed;
                cloud_sync_changed = prev_cloud_sync_changed;
                bSaveCacheId = prev_save_id;
                // Goes through the setter, so listeners are notified if the restored value differs
                // from the false that save left.
                Changed = prev_cache_changed;
            }

            /// <summary>
            /// Rebuilds the pending log so that the whole cache can be replayed as new content. For
            /// each marker it queues an Add operation followed by one AddComments operation per
            /// comment, and then appends the operations that were already pending, in their old
            /// order. Marker and comment ids are reset to 0 and every marker is marked changed. The
            /// sync record is replaced by an unsynchronized one, and both preset sets are converted
            /// as well.
            /// </summary>
            public void ConvertCloudToLocal() {
                // The existing operations are moved aside so that the generated ones go in front
                // of them.
                LinkedList<SMarkerOperation> new_log = new LinkedList<SMarkerOperation>();
                foreach(SMarkerOperation item in this.log) {
                    new_log.AddLast(item);
                }
                this.log.Clear();
                foreach (SMarker sm in this.markersList) {
                    sm.id = 0;
                    sm.changed = true;
                    // The Add operation carries a new SMarker filled from sm, and every comment
                    // operation for this marker points at that same object. The comments
                    // themselves are added as the live objects from sm.comments.
                    SMarker m = new SMarker();
                    m.from(sm, false, false, false);
                    SMarkerOperation add_op = new SMarkerOperation {
                        code = SMarkerOperation.Code.Add,
                        in_marker = m
                    };
                    this.log.AddLast(add_op);

                    if (sm.comments != null) {
                        foreach (SMarker.Comment sc in sm.comments) {
                            sc.id = 0;
                            SMarkerOperation comment_op = new SMarkerOperation {
                                code = SMarkerOperation.Code.AddComments,
                                in_marker = m,
                                in_comments = new List<SMarker.Comment>()
                            };
                            comment_op.in_comments.Add(sc);
                            this.log.AddLast(comment_op);
                        }
                    }
                }

                foreach (SMarkerOperation item in new_log) {
                    this.log.AddLast(item);
                }

                // A null synchronized value leaves the cache marked as not synced; the flags make
                // the next save write both sync and log.
                this.cloud_sync = new SMarkerCloudSync { synchronized = null };
                this.cloud_sync_changed = true;
                this.log_changed = true;
                this.changed = true;
                filterPresets.ConvertCloudToLocal();
                presets.ConvertCloudToLocal();
            }

            /// <summary>
            /// Creates the preset holders and hands them this cache; no storage exists until an
            /// open call.
            /// </summary>
            public Cache() {
                filterPresets = new FilterPresets(this);

                presets = new Presets(this);
            }

            /// <summary>
            /// Notifies listeners through postOnCacheChanged only when the value actually changes,
            /// so setting the same value again sends nothing.
            /// </summary>
            public bool Changed {
                get {
                    return changed;
                }
                set {
                    if (changed != value) {
                        changed = value;
                        Marker.api.postOnCacheChanged(changed);
                    }
                }
            }

            /// <summary>
            /// Fills the cache from storage while holding the update monitor. Tags, permissions,
            /// each marker, log and sync are each read in their own try block, so a corrupt entry
            /// is logged and skipped while the rest still load; a missing entry (null stream)
            /// leaves the current values. It expects CloseProject to have emptied the collections:
            /// markersMap.Add throws on a repeated GUID, and that marker is then skipped.
            /// </summary>
            private void load() {
                lock (storage.UpdateMonitor) {

                    try {
                        Stream s = storage.OpenEntry("tags");
                        if (s != null) {
                            using (s) {
                                SProjectTag tags = SProjectTag.Deserialize(s);
                                // A null list in the entry keeps the current list instead of
                                // replacing it with null.
                                if (tags.tags != null) this.tagsList = tags.tags;
                                if (tags.added_tags != null) this.added_tagsList = tags.added_tags;
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                    }

                    try {
                        Stream s = storage.OpenEntry("permissions");
                        if (s != null) {
                            using (s) {
                                SPermissions permissions_tmp = SPermissions.Deserialize(s);
                                // Stored permissions are accepted only if they have at least 67
                                // operation entries and their email matches the current user's,
                                // ignoring case; otherwise permissions keeps its current value.
                                if (permissions_tmp.ops != null && permissions_tmp.ops.Count >= 67 && String.Equals(permissions_tmp.email, UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase)) {
                                    this.permissions = permissions_tmp;
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                    }

                    // Each marker lives in a directory named by its GUID that holds a "marker"
                    // entry.
                    List<String> markers = storage.GetMarkerDirs();
                    if (markers != null) {
                        foreach (string marker_dir in markers) {
                            try {
                                // A directory name that is not a GUID throws here and is logged
                                // and skipped. The parsed key is not used afterwards; the map is
                                // keyed by the GUID read from the entry.
                                Guid key = new Guid(marker_dir);
                                using (Stream s = storage.OpenEntry(marker_dir + "/marker")) {
                                    if (s != null) {
                                        SMarker mark = SMarker.Deserialize(s);
                                        // Applied after deserializing, matching save, which calls
                                        // it again after serializing.
                                        mark.fromStorage();
                                        markersMap.Add(mark.GUID, mark);
                                        markersList.Add(mark);
                                        // Marker tags are merged into tagsList only when no
                                        // project reference is set or the project is not a cloud
                                        // project.
                                        if ((projectReference == null) || (!projectReference.IsCloudProject())) addTags(mark.tags);
                                    }
                                    else Log.Write("Failed OpenEntry '{0}' : stream is null", marker_dir + "/marker");
                                }
                            }
                            catch (Exception e) {
                                Log.Write("Failed open marker '{1}' [{0}]", e.Message, marker_dir);
                            }
                        }
                    }

                    //restore log
                    try {
                        Stream s = storage.OpenEntry("log");
                        if (s != null) {
                            using(s) {
                                SMarkerOperations ops = SMarkerOperations.Deserialize(s);
                                // Stored operations are appended in their saved order, after
                                // anything already in the log.
                                foreach (SMarkerOperation op in ops.operations) this.log.AddLast(op);
                            }
                        }
                    } catch (Exception ex) {
                        Log.Write("Open log failed : {0}", ex.Message);
                    }

                    try {
                        Stream s = storage.OpenEntry("sync");
                        if (s != null) {
                            using (s) {
                                cloud_sync = SMarkerCloudSync.Deserialize(s);
                            }
                        }
                    } catch (Exception ex) {
                        Log.Write("Open sync failed : {0}", ex.Message);
                    }

                    // Only archive projects carry an id. A missing entry yields a new random id
                    // that is flagged so the next save writes it. This block has no try, so a read
                    // error here propagates to the caller.
                    if (this.storage is ZipStorage) {
                        Stream s = storage.OpenEntry("id");
                        if (s != null) {
                            using (s) {
                                this.cacheId = SMarkerCacheId.Deserialize(s);
                            }
                        }

                        if (this.cacheId == null) {
                            this.cacheId = new SMarkerCacheId();
                            cacheId.GUID = Guid.NewGuid();
                            cacheId.update_guid();
                            this.bSaveCacheId = true;
                        }
                    }

                }
            }

            /// <summary>
            /// Streams a file into the target in 32 KB chunks. An open or read failure is logged,
            /// and whatever was already written stays in the target.
            /// </summary>
            private void copyTo(String path, Stream to) {
                try {
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read)) {
                        byte[] buffer = new byte[32*1024];
                        int n;
                        while((n=fs.Read(buffer, 0, buffer.Length))>0) {
                            to.Write(buffer, 0, n);
                        }
                    }
                } catch (Exception e) {
                    Log.Write("{0}", e.ToString());
                }
                return;
            }

            /// <summary>
            /// Copies an attachment's unpacked files from the side folder into the archive under
            /// "&lt;marker guid&gt;/&lt;comment guid&gt;/", as the comment filename and as that
            /// name with a "small_" prefix. Nothing is copied when the archive already has the
            /// full-size entry, and a source file that does not exist is skipped. The storage must
            /// be a ZipStorage.
            /// </summary>
            private void saveCommentToZip(SMarker s, SMarker.Comment sc) {
                ZipStorage zip = this.storage as ZipStorage;
                String dirname = s.guid + "/" + sc.guid + "/";
                if (!zip.ExistEntry(dirname + sc.filename)) {
                    // Side-folder files use the short "origin"/"small" names from
                    // attachmentShortName, while archive entries keep the comment's own filename.
                    String full_path = getAttachmentFullPathShort(s, sc, false);
                    if(full_path!=null && File.Exists(full_path)) {
                        String ff = full_path;
                        this.storage.ReplaceEntry(dirname + sc.filename, null, true, (Stream to) => copyTo(ff, to));
                    }

                    // The small file is considered only when the comment reports that a small
                    // version exists.
                    if(sc.ExistSmall()) {
                        if (!zip.ExistEntry(dirname + "small_" + sc.filename)) {
                            full_path = getAttachmentFullPathShort(s, sc, true);
                            if (full_path != null && File.Exists(full_path)) {
                                String ff = full_path;
                                this.storage.ReplaceEntry(dirname + "small_" + sc.filename, null, true, (Stream to) => copyTo(ff, to));
                            }
                        }
                    }
                }
            }

            private void saveSnapshotToZip(SMarker s) {
                this.saveSnapshotToZip(s, s.snapshot);
            }
            /// <summary>
            /// Same pattern for a snapshot: the entries are "&lt;marker guid&gt;/&lt;filename&gt;"
            /// and "&lt;marker guid&gt;/small_&lt;filename&gt;", copied from paths given by
            /// getSnapshotFullPath. The small entry is considered only when the full-size entry was
            /// missing from the archive; a null snapshot is ignored.
            /// </summary>
            private void saveSnapshotToZip(SMarker s, SMarker.Snapshot snapshot) {
                if (snapshot == null) return;
                ZipStorage zip = this.storage as ZipStorage;
                String dirname = s.guid + "/";
                if (!zip.ExistEntry(dirname + snapshot.filename)) {
                    String full_path = getSnapshotFullPath(s, snapshot, false);
                    if (full_path != null && File.Exists(full_path)) {
                        // Copied into a local so the lambda keeps this file's path even if
                        // ReplaceEntry runs it after full_path is reassigned below.
                        String ff = full_path;
                        this.storage.ReplaceEntry(dirname + snapshot.filename, null, true, (Stream to) => copyTo(ff, to));
                    }
                    if (!zip.ExistEntry(dirname + "small_" + snapshot.filename)) {
                        full_path = getSnapshotFullPath(s, snapshot, true);
                        if (full_path != null && File.Exists(full_path)) {
                            String ff = full_path;
                            this.storage.ReplaceEntry(dirname + "small_" + snapshot.filename, null, true, (Stream to) => copyTo(ff, to));
                        }
                    }
                }
            }

            /// <summary>
            /// Writes dirty state when the cache is changed or a new id is pending. The order is:
            /// delete removed marker directories (and, for archives, their side folders), write
            /// changed markers with their archive files, then tags, permissions, log, sync and id,
            /// and finally clear Changed. Each section flag is cleared right after its ReplaceEntry
            /// call; committing the storage is left to Flush.
            /// </summary>
            private void save() {
                if (Changed || bSaveCacheId) {
                    //remove deleted dirs
                    if (markersDeleted.Count > 0) {
                        foreach (SMarker dd in markersDeleted) storage.DeleteDir(dd.guid);
                        if (this.storage is ZipStorage) {
                            // For archives, the unpacked side folder of each deleted marker is
                            // removed as well; a failure there is swallowed.
                            String ff = FolderStorage.folder_path + "/" + cacheId.guid + "/";
                            foreach(SMarker dd in markersDeleted) {
                                String d = ff + dd.guid;
                                try {
                                    if (Directory.Exists(d)) Directory.Delete(d, true);
                                } catch (Exception e) {
                                    e.ToString();
                                }
                            }
                        }
                        markersDeleted.Clear();
                    }

                    //save markers
                    foreach (SMarker s in markersList) {
                        if (s.changed) {
                            // Local copy so the lambda refers to this marker.
                            var marker = s;

                            // toStorage runs before serializing and fromStorage after it. A
                            // serialization error is only logged, and the marker is still marked
                            // as saved below.
                            storage.ReplaceEntry(marker.guid + "/" + "marker", null, true, (Stream stream) => {
                                try {
                                    marker.toStorage();
                                    SMarker.Serialize(stream, marker);
                                    marker.fromStorage();
                                }
                                catch (Exception e) {
                                    Log.Write("{0}", e.ToString());
                                }
                            });

                            s.changed = false;

                            // For archives, this also copies into the archive the marker's
                            // snapshot, the files of its Attachment and Markups comments, and, for
                            // Differences comments, the snapshots of the previous and new marker
                            // states, all under this marker's directory.
                            if (this.storage is ZipStorage) {
                                this.saveSnapshotToZip(s);
                                if (s.comments != null) {
                                    foreach (SMarker.Comment sm in s.comments) {
                                        if (sm.type == SMarker.Comment.CommentType.Attachment || sm.type == SMarker.Comment.CommentType.Markups) {
                                            this.saveCommentToZip(s, sm);
                                        }
                                        else if (sm.type == SMarker.Comment.CommentType.Differences) {
                                            if (sm.prev_marker != null && sm.prev_marker.snapshot != null) this.saveSnapshotToZip(s, sm.prev_marker.snapshot);
                                            if (sm.new_marker != null && sm.new_marker.snapshot != null) this.saveSnapshotToZip(s, sm.new_marker.snapshot);
                                        }
                                    }
                                }
                            }
                        }

                    }

                    if (tags_changed) {
                        storage.ReplaceEntry("tags", null, true, (Stream stream) => {
                            SProjectTag spt = new SProjectTag();
                            spt.tags = this.tagsList;
                            spt.added_tags = this.added_tagsList;
                            SProjectTag.Serialize(stream, spt);
                        });
                        tags_changed = false;
                    }

                    if (permissions_changed) {
                        // With null permissions nothing is written, but the flag is still cleared.
                        if (permissions != null) storage.ReplaceEntry("permissions", null, true, (Stream stream) => {
                            SPermissions.Serialize(stream, permissions);
                        });
                        permissions_changed = false;
                    }

                    //save log
                    if (log_changed) {
                        storage.ReplaceEntry("log", null, true, (Stream stream) => {
                            SMarkerOperations ops = new SMarkerOperations();
                            // The linked list is copied into a List because SMarkerOperations
                            // holds its operations as a list.
                            ops.operations = new List<SMarkerOperation>(log.Count);
                            foreach (SMarkerOperation op in log) {
                                ops.operations.Add(op);
                            }
                            SMarkerOperations.Serialize(stream, ops);
                        });
                        log_changed = false;
                    }

                    if (cloud_sync_changed) {
                        if(cloud_sync != null) {
                            storage.ReplaceEntry("sync", null, true, (Stream stream) => {
                                SMarkerCloudSync.Serialize(stream, cloud_sync);
                            });
                        }
                        // The flag is cleared even when there was no sync record to write.
                        cloud_sync_changed = false;
                    }

                    if (bSaveCacheId) {
                        storage.ReplaceEntry("id", null, true, (Stream stream) => {
                            SMarkerCacheId.Serialize(stream, cacheId);
                        });
                        bSaveCacheId = false;
                    }


                    // Goes through the setter, so listeners learn that the cache is clean.
                    Changed = false;
                }
            }


            /// <summary>
            /// Opens a project whose cache lives inside its archive, reached through
            /// project.zipManager, so project must not be null. Unlike OpenProject, it does not
            /// open the preset sets.
            /// </summary>
            public void OpenProjectZIP(ralveto.ProjectReference projectReference, ralveto.Project project) {
                CloseProject();
                this.projectReference = projectReference;
                this.project = project;
                storage = new ZipStorage(project.zipManager);
                load();
            }

            /// <summary>
            /// Cloud projects use FolderName and fall back to BucketName when it is empty; other
            /// projects use FolderName alone.
            /// </summary>
            public static String folderName(ralveto.ProjectReference projectReference) {
                String folderName = null;
                if (projectReference.IsCloudProject()) {
                    folderName = projectReference.FolderName;
                    if (String.IsNullOrEmpty(folderName)) folderName = projectReference.BucketName;
                }
                else {
                    folderName = projectReference.FolderName;
                }
                return folderName;
            }

            /// <summary>
            /// Opens a folder-backed cache named by folderName, loads it and then opens both preset
            /// sets, which may rely on the storage being set.
            /// </summary>
            public void OpenProject(ralveto.ProjectReference projectReference, ralveto.Project project = null) {
                CloseProject();
                this.projectReference = projectReference;
                this.project = project;

                storage = new FolderStorage(folderName(projectReference));
                load();

                filterPresets.OpenProject();
                presets.OpenProject();
            }

            /// <summary>
            /// Persists the cache and presets and then commits the storage. It is skipped when
            /// nothing is open, and for archive storage that has no project.
            /// </summary>
            public void Flush() {
                if(storage == null) return;
                if (this.storage is ZipStorage) {
                    if (this.project == null) return;
                }
                save();
                filterPresets.Flush();
                presets.Flush();
                storage.CommitUpdates();
            }

            /// <summary>
            /// Resets the cache so another project can be loaded. Pending changes are dropped, not
            /// written, so call Flush first to keep them. Setting log_changed to false still posts
            /// a log report with the now empty log.
            /// </summary>
            public void CloseProject() {
                markersList.Clear();
                markersMap.Clear();
                tagsList.Clear();
                permissions = null;
                markersDeleted.Clear();
                log.Clear();
                log_changed = false;
                Changed = false;
                tags_changed = false;
                permissions_changed = false;
                this.storage = null;
                projectReference = null;
                project = null;
                cloud_sync = null;
                cloud_sync_changed = false;
                filterPresets.CloseProject();
                presets.CloseProject();
            }

            /// <summary>
            /// Returns an empty list, never null, when no folder store is open, the "team" entry is
            /// missing or reading fails.
            /// </summary>
            public List<ralveto.Project.TeamUser> teamLoad() {
                List<ralveto.Project.TeamUser> team = new List<ralveto.Project.TeamUser>();
                if (storage == null) return team;
                if (!(storage is FolderStorage)) return team;
                lock (storage.UpdateMonitor) {
                    try {
                        Stream s = storage.OpenEntry("team");
                        if (s != null) {
                            using (s) {
                                SProjectTeam steam = SProjectTeam.Deserialize(s);
                                foreach (var user in steam.users) team.Add(new ralveto.Project.TeamUser(user));
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return team;
            }

            /// <summary>
            /// Writes the "team" entry directly, outside the dirty-flag mechanism; it does nothing
            /// when nothing is open or the storage is an archive. Each user is converted by user.to
            /// onto a new SProjectTeamUser, and errors are logged.
            /// </summary>
            public void teamSave(List<ralveto.Project.TeamUser> team) {
                if (storage == null) return;
                if (!(storage is FolderStorage)) return;
                lock (storage.UpdateMonitor) {
                    try {
                        storage.ReplaceEntry("team", null, true, (Stream stream) => {
                            SProjectTeam steam = new SProjectTeam();
                            steam.users = new List<SProjectTeamUser>();
                            foreach(var user in team) {
                                SProjectTeamUser item = new SProjectTeamUser();
                                steam.users.Add(user.to(item));
                            }
                            SProjectTeam.Serialize(stream, steam);
                        });
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                    }
                }
            }

            /// <summary>
            /// Returns null for a GUID not in the cache.
            /// </summary>
            public SMarker Get(Guid guid) {
                if (markersMap.ContainsKey(guid)) return markersMap[guid];
                else return null;
            }

            /// <summary>
            /// Returns the live list; changes made through it bypass markersMap and the dirty
            /// flags.
            /// </summary>
            public List<SMarker> All() {
                return markersList;
            }

            public List<string> Tags() {
                return tagsList;
            }

            /// <summary>
            /// Stores a copy, so later edits to the caller's list do not leak in, and marks tags
            /// for the next save.
            /// </summary>
            public void setTags(List<string> tags) {
                this.tagsList = new List<string>(tags);
                this.tags_changed = true;
                this.Changed = true;
            }

            public List<string> AddedTags() {
                return added_tagsList;
            }

            public bool IsExistAddedTags() {
                return added_tagsList.Count > 0;
            }


            /// <summary>
            /// Same as setTags, for the added-tags list.
            /// </summary>
            public void setAddedTags(List<string> tags) {
                this.added_tagsList = new List<string>(tags);
                this.tags_changed = true;
                this.Changed = true;
            }

            /// <summary>
            /// Appends each tag to both the added list and the full list, without checking for
            /// duplicates.
            /// </summary>
            public void addAddedTags(List<string> tags) {
                foreach (string tag in tags) {
                    added_tagsList.Add(tag);
                    tagsList.Add(tag);
                }
                this.tags_changed = true;
                this.Changed = true;
            }

            /// <summary>
            /// Returns the live log itself, not a snapshot.
            /// </summary>
            public LinkedList<SMarkerOperation> getLogChanges() {
                return log;
            }

            protected internal LinkedList<SMarkerOperation> getLog() {
                return log;
            }

            /// <summary>
            /// For callers that edit the list from getLog directly: marks both the log and the
            /// cache dirty so that save writes the log.
            /// </summary>
            protected internal void setLogChanged() {
                log_changed = true;
                this.Changed = true;
            }

            public SMarkerOperation getLogFirst() {
                if (log.Count == 0) return null;
                return log.First.Value;
            }

            /// <summary>
            /// True if any queued operation refers to this marker GUID, whatever its code.
            /// </summary>
            public bool existLogMarker(Guid GUID) {
                if (log.Count == 0) return false;
                for (var item = log.First; item != null; item = item.Next) {
                    SMarkerOperation op = item.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == GUID) {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Only operations whose code is the default value, Get or Change count as a pending
            /// change here.
            /// </summary>
            public bool existLogMarkerChange(Guid GUID) {
                if (log.Count == 0) return false;
                for (var item = log.First; item != null; item = item.Next) {
                    SMarkerOperation op = item.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == GUID) {
                            if (op.code == default(SMarkerOperation.Code) || op.code == SMarkerOperation.Code.Get
                                || op.code == SMarkerOperation.Code.Change
                                ) return true;
                        }
                    }
                }
                return false;
            }

            public bool existLogAddMarker(Guid GUID) {
                if (log.Count == 0) return false;
                for (var item = log.First; item != null; item = item.Next) {
                    SMarkerOperation op = item.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == GUID) {
                            if (op.code == SMarkerOperation.Code.Add) return true;
                        }
                    }
                }
                return false;
            }

            public bool existLogDeleteMarker(Guid GUID) {
                if (log.Count == 0) return false;
                for (var item = log.First; item != null; item = item.Next) {
                    SMarkerOperation op = item.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == GUID) {
                            if (op.code == SMarkerOperation.Code.Delete) return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Removes every not-yet-executed operation for the marker. The walk advances before
            /// each removal so unlinking the current node does not break it. Returns true if one of
            /// the removed operations was an Add, so the caller knows the marker's queued creation
            /// was among them. Executed operations stay in the log.
            /// </summary>
            private bool clearLogDeletedMarker(SMarker s) {
                if (log.Count == 0) return false;
                bool exist_add = false;
                var item = log.First;
                while (item != null) {
                    var rem = item;
                    item = item.Next;
                    SMarkerOperation op = rem.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == s.GUID) {
                            if(!op.execute) {
                                if (op.code == SMarkerOperation.Code.Add) exist_add = true;
                                log.Remove(rem);
                                log_changed = true;
                            }
                        }
                    }
                }

                return exist_add;
            }

            public bool existLogReaded(Guid GUID) {
                if (log.Count == 0) return false;
                for (var item = log.First; item != null; item = item.Next) {
                    SMarkerOperation op = item.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == GUID) {
                            if (op.code == SMarkerOperation.Code.Readed) return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Removes only the marker's not-yet-executed ReadedComments operations, using the same
            /// advance-before-remove walk as above.
            /// </summary>
            public void clearLogReadedComments(SMarker s) {
                if (log.Count == 0) return;
                var item = log.First;
                while (item != null) {
                    var rem = item;
                    item = item.Next;
                    SMarkerOperation op = rem.Value;
                    if (op.in_marker != null) {
                        if (op.in_marker.GUID == s.GUID) {
                            if (!op.execute && op.code == SMarkerOperation.Code.ReadedComments) {
                                log.Remove(rem);
                                log_changed = true;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Reports a failed operation. If a live project is open, the serialized operation is
            /// stored as a MarkerError notification and posted to listeners. It is then logged:
            /// title and id come from the cached marker when the GUID is known, otherwise from the
            /// operation's marker, so op.in_marker must not be null. The raw operation is logged
            /// last as JSON.
            /// </summary>
            public void ErrorsAdd(SMarkerOperation op) {
                if (project != null && !project.IsDisposed) {
                    ralveto.db.Notification dbn = project.NotificationAdd(ralveto.db.Notification.TypeEnum.MarkerError, SMarkerOperation.SerializeToBytes(op));
                    MarkerError e = new MarkerError(project, dbn, op);
                    Marker.api.postOnMarkersAddedError(e);
                }
                String title = null;
                int id = 0;
                SMarker m;
                if (markersMap.TryGetValue(op.in_marker.GUID, out m)) {
                    title = m.title;
                    id = m.id;
                }
                else { 
                    title = op.in_marker.title;
                    id = op.in_marker.id;
                }
                
                // Per-comment lines are logged only when an AddComments operation has exactly one
                // result per comment. Example: 3 comments with 3 results log a line for each
                // non-null pair; 3 comments with 2 results fall back to the single line.
                if (op.code == SMarkerOperation.Code.AddComments && op.results != null && op.in_comments != null && op.results.Count==op.in_comments.Count && op.results.Count!=0) {
                    for(int i=0;i<op.results.Count;i++) {
                        SMarkerOperation.Result r = op.results[i];
                        SMarker.Comment c = op.in_comments[i];
                        if(r!=null && c!=null) {
                            Log.Write("MarkersAPI.ERROR:'{0}' OP:{1} ISSUE:{2}/{3}/{4} COMMENT:{5}", 
                                r.ResInfo.ToString(), op.code, 
                                id.ToString(), op.in_marker.GUID.ToString(), title, c.type.ToString()
                                );
                        }
                    }
                } else {
                    Log.Write("MarkersAPI.ERROR:'{0}' OP:{1} ISSUE:{2}/{3}/{4}", op.ResInfo.ToString(), op.code, id.ToString(), op.in_marker.GUID.ToString(), title );
                }
                Log.Write("MarkersAPI.ERROR: raw: {0}", JsonMapper.ToJson(op));
            }

            /// <summary>
            /// Creates a new random id but does not flag it for saving, so save writes no "id"
            /// entry for it unless bSaveCacheId is set elsewhere.
            /// </summary>
            protected internal void makeCacheId() {
                cacheId = new SMarkerCacheId();
                cacheId.GUID = Guid.NewGuid();
                cacheId.update_guid();
                this.bSaveCacheId=false;
            }

            /// <summary>
            /// Throws on a GUID already in the map before touching the list, so the map and the
            /// list stay in step. The new marker and the cache are both marked dirty.
            /// </summary>
            protected internal void add(SMarker s) {
                markersMap.Add(s.GUID, s);
                markersList.Add(s);
                s.changed = true;
                Changed = true;
            }

            /// <summary>
            /// Maps a comment filename to its short stored name: "origin" or "small" plus the
            /// original extension. Example: "photo.jpg" gives "origin.jpg" or "small.jpg", "README"
            /// gives "origin", and a null or empty name is returned unchanged.
            /// </summary>
            private String attachmentShortName(SMarker.Comment sc, bool small) {
                String filename = sc.filename;

                String small_str = "small";
                String origin_str = "origin";

                if (String.IsNullOrEmpty(filename)) return filename;
                int lastdot = filename.LastIndexOf('.');
                if (lastdot < 0) {
                    //dot not found, no file type in name
                    return (small) ? small_str : origin_str;
                }

                String fileType = filename.Substring(lastdot);

                return (small) ? small_str + fileType : origin_str + fileType;
            }

            /// <summary>
            /// Writes the comment's in-memory data to storage under the short names and then drops
            /// the references. Folder projects write into the store itself; archive projects write
            /// into the side folder named by cacheId, from where save copies the files into the
            /// archive. disposeStream is passed on to each write.
            /// </summary>
            protected internal void addAttachment(SMarker s, SMarker.Comment sc, bool disposeStream = false) {
                //rename to origin.... and small....
                if (this.storage is FolderStorage) {
                    String entry = s.guid + "/" + sc.guid + "/";
                    if (sc.data_original != null) {
                        storage.ReplaceEntry(entry + attachmentShortName(sc, false), sc.data_original, disposeStream);
                        sc.data_original = null;
                    }
                    if (sc.data_small != null) {
                        storage.ReplaceEntry(entry + attachmentShortName(sc, true), sc.data_small, disposeStream);
                        sc.data_small = null;
                    }
                }
                else if (this.storage is ZipStorage) {
                    String entry = FolderStorage.folder_path + "/" + cacheId.guid + "/" + s.guid + "/" + sc.guid + "/";

                    if (sc.data_original != null) {
                        FolderStorage.DoReplaceEntry(entry + attachmentShortName(sc, false), sc.data_original, disposeStream);
                        sc.data_original = null;
                    }
                    if (sc.data_small != null) {
                        FolderStorage.DoReplaceEntry(entry + attachmentShortName(sc, true), sc.data_small, disposeStream);
                        sc.data_small = null;
                    }
                }
                
            }

            /// <summary>
            /// Builds the local path that uses the short name. A small request falls back to the
            /// original when the comment has no small version. Returns null for an empty filename
            /// or for storage that is neither folder nor archive.
            /// </summary>
            private String getAttachmentFullPathShort(SMarker s, SMarker.Comment sc, bool small) {
                if (small) small = sc.ExistSmall();
                String filename = attachmentShortName(sc, small);
                if (String.IsNullOrEmpty(filename)) return null;

                String entry = s.guid + "/" + sc.guid + "/" + filename;
                if (storage is FolderStorage) {
                    return (storage as FolderStorage).project_folder_path + entry;
                }
                else if (storage is ZipStorage) {
                    return FolderStorage.folder_path + "/" + cacheId.guid + "/" + entry;
                }

                return null;
            }

            /// <summary>
            /// Builds the local path that uses the comment's own filename, with a "small_" prefix
            /// for small versions, the naming used inside archives.
            /// </summary>
            private String getAttachmentFullPath(SMarker s, SMarker.Comment sc, bool small) {
                if (small) small = sc.ExistSmall();
                String filename = sc.filename;
                String entry = s.guid + "/" + sc.guid + "/" + ((small) ? "small_" : "") + filename;
                if (storage is FolderStorage) {
                    return (storage as FolderStorage).project_folder_path + entry;
                } else if(storage is ZipStorage) {
                    return FolderStorage.folder_path + "/" + cacheId.guid + "/" + entry;
                }

                return null;
            }

            /// <summary>
            /// Finds or produces a local file for an attachment and returns its path in full_path.
            /// It tries the long-name path, then the short-name path, and for archives extracts the
            /// matching archive entry to the short-name path. Returns false when a small version is
            /// asked for but none exists, no path can be built, the short path is invalid, or there
            /// is nothing to extract.
            /// </summary>
            public bool GetAttachmentFile(SMarker s, SMarker.Comment sc, bool small, out String full_path) {
                full_path = null;
                if (small && !sc.ExistSmall()) return false;
                //file in path?
                {
                    full_path = getAttachmentFullPath(s, sc, small);
                    if (full_path == null) {
                        return false;
                    }
                    try {
                        full_path = Path.GetFullPath(full_path);
                        if (File.Exists(full_path)) return true;
                    } catch (Exception ) { }

                    full_path = getAttachmentFullPathShort(s, sc, small);
                    try {
                        full_path = Path.GetFullPath(full_path);
                        if (File.Exists(full_path)) return true;
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                        return false;
                    }
                }

                //try to unzip
                bool result = false;
                if (this.storage is ZipStorage) {
                    ZipStorage zip = this.storage as ZipStorage;
                    try {
                        lock (storage.UpdateMonitor) {
                            String filename = sc.filename;
                            Stream entryStream = storage.OpenEntry(s.guid + "/" + sc.guid + "/" + ((small) ? "small_" : "") + filename);
                            if (entryStream != null) {
                                using(entryStream) {
                                    string path = Path.GetDirectoryName(full_path);
                                    if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                                    using (FileStream sx = new FileStream(full_path, FileMode.Create, FileAccess.Write)) {
                                        // Rewinds a seekable entry stream before copying so the
                                        // whole entry is written.
                                        if (entryStream.CanSeek) entryStream.Seek(0, SeekOrigin.Begin);
                                        StreamUtils.Copy(entryStream, sx, new byte[56636]);
                                    }
                                }
                                result = true;
                            }
                        }
                    }
                    catch (Exception e) {
                        Log.Write("{0}", e.ToString());
                    }
                }
                return result;
            }

            /// <summary>
            /// Uses the marker's own snapshot.
            /// </summary>
            protected internal void addSnapshot(SMarker s, bool disposeStream = false) {
                addSnapshot(s, s.snapshot, disposeStream);
            }
        }
    }
}
