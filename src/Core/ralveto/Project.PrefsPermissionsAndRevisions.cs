/*
 * Keeps a project's typed preferences as keyed slots inside one serialized blob in the prefs
 * property row, answers whether the current user may edit, create, import or sync 3D and 2D
 * content, and tracks which revision row is the current one. The database work written here runs
 * inside try_transaction_commit callbacks for writes and try_transaction_rollback callbacks for
 * reads, with results carried out through captured locals. All typed preference getters go through
 * getPrefs and all setters through updatePrefs, which reads, changes and rewrites the whole blob
 * in one transaction. Permission checks return true for local projects and false when
 * Params.Permissions is null, and otherwise ask the permissions object by role and operation. The
 * revision selectors assign the cached _currentProjectRev and then call updateLocalParams to copy
 * its version and number into localParams.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using LitJson;
using SQLite;
using static vim.ProjectPrefsBlob;
using static amazon.lib.ResultInfo;
using vi = amazon.lib;

namespace ralveto {
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable {

        /// <summary>
        /// Builds a fresh ProjectProp carrying only the id and the DateTime value and writes it
        /// with Update inside a commit transaction; the transaction's ResultInfo is returned as is.
        /// </summary>
        protected vi.ResultInfo Prj4_PropSet(db.ProjectPropType type, DateTime val) {
            var ri = try_transaction_commit(dbc => {
                var row = new db.ProjectProp();
                row.id = type;
                row.asDateTime = val;
                dbc.Update(row);
                return Ok;
            });
            return ri;
        }

        /// <summary>
        /// Same pattern as the DateTime overload, storing the byte array through asBlob.
        /// </summary>
        protected vi.ResultInfo Prj4_PropSet(db.ProjectPropType type, byte[] val) {
            var ri = try_transaction_commit(dbc => {
                var row = new db.ProjectProp();
                row.id = type;
                row.asBlob = val;
                dbc.Update(row);
                return Ok;
            });
            return ri;
        }

        /// <summary>
        /// Reads the prefs blob in a rollback transaction, deserializes it and hands back the item
        /// of the first slot whose key matches, or null when the blob is null, the container or its
        /// slot list is null, or no slot matches. The callback can only return a ResultInfo, so the
        /// item leaves through the captured res.
        /// </summary>
        private vim.ProjectPrefsBlob.Item getPrefs(string key) {
            vim.ProjectPrefsBlob.Item res = null;
            vi.ResultInfo ri = try_transaction_rollback(dbc => {
                byte[] blob = dbc
                    .Table<db.ProjectProp>()
                    .Where(row => row.id == db.ProjectPropType.prefs)
                    .First()
                    .asBlob;
                if(blob != null) {
                    vim.ProjectPrefsBlob pp = vim.ProjectPrefsBlob.Deserialize(blob);
                    if(pp != null && pp.slots != null) {
                        foreach(var slot in pp.slots) {
                            // The static string.Equals compares ordinally and case-sensitively,
                            // and treats two nulls as equal, so a null key matches a slot whose
                            // key is null.
                            if(string.Equals(key, slot.key)) {
                                res = slot.item;
                                break;
                            }
                        }
                    }
                }
                return Ok;
            });
            return res;
        }

        /// <summary>
        /// Read-modify-write of the whole prefs blob in one commit transaction, so the lookup and
        /// the rewrite see the same row. A blob that fails to deserialize is logged and replaced by
        /// an empty container, so the next write keeps only the slot being set.
        /// </summary>
        private void updatePrefs(string key, Action<vim.ProjectPrefsBlob.Item> update) {
            vi.ResultInfo ri = try_transaction_commit(dbc => {
                byte[] blob = dbc
                    .Table<db.ProjectProp>()
                    .Where(row => row.id == db.ProjectPropType.prefs)
                    .First()
                    .asBlob;
                vim.ProjectPrefsBlob pp = null;
                if(blob != null) {
                    try {
                        pp = vim.ProjectPrefsBlob.Deserialize(blob);
                        // A deserialized container may carry null slots; giving it an empty list
                        // lets the loop and the Add below run without a null reference.
                        if(pp.slots == null) pp.slots = new List<vim.ProjectPrefsBlob.Slot>();
                    } catch(Exception ex) {
                        Log.Write("{0}", ex.ToString());
                        pp = null;
                    }
                }

                if(pp == null) {
                    pp = new vim.ProjectPrefsBlob();
                    pp.slots = new List<vim.ProjectPrefsBlob.Slot>();
                }

                vim.ProjectPrefsBlob.Item item = null;
                foreach(var slot in pp.slots) {
                    if(string.Equals(key, slot.key)) {
                        item = slot.item;
                        break;
                    }
                }
                // Item is a reference type, so the callback mutates the same object that already
                // sits in its slot; only a brand-new item needs adding to the list afterwards.
                bool item_is_new = item == null;
                if(item_is_new) item = new vim.ProjectPrefsBlob.Item();

                // The caller's lambda sets exactly one typed field, leaving the item's other
                // fields as they were.
                update(item);

                // New slots are appended after update has run, so existing slots keep their order
                // and positions.
                if(item_is_new) pp.slots.Add(new vim.ProjectPrefsBlob.Slot() { key = key, item = item });

                // The entire container is re-serialized, so every slot is rewritten, not only the
                // changed one. Example: SetPrefsInt("zoom", 3) with no "zoom" slot creates an
                // Item, sets as_int to 3, appends the slot and stores the new blob.
                blob = vim.ProjectPrefsBlob.SerializeToBytes(pp);

                var row = new db.ProjectProp() { id = db.ProjectPropType.prefs, asBlob = blob };
                dbc.Update(row);
                return Ok;
            });
        }

        /// <summary>
        /// Removes the first slot with a matching key. A null blob, an unreadable blob or a null
        /// slot list returns Ok without writing, so the stored row is left unchanged in those
        /// cases.
        /// </summary>
        public void DeletePrefsKey(string key) {
            try_transaction_commit(dbc => {
                byte[] blob = dbc
                   .Table<db.ProjectProp>()
                   .Where(row => row.id == db.ProjectPropType.prefs)
                   .First()
                   .asBlob;
                vim.ProjectPrefsBlob pp = null;
                if(blob != null) {
                    try {
                        pp = vim.ProjectPrefsBlob.Deserialize(blob);
                        // A null slot list is treated the same as no container: there is nothing
                        // to delete.
                        if(pp.slots == null) pp = null;
                    } catch(Exception ex) {
                        Log.Write("{0}", ex.ToString());
                        pp = null;
                    }
                }
                if(pp == null) return Ok;

                vim.ProjectPrefsBlob.Slot item = null;
                foreach(var slot in pp.slots) {
                    if(string.Equals(key, slot.key)) {
                        item = slot;
                        break;
                    }
                }
                // An absent key ends the transaction with Ok and no write.
                if(item== null) return Ok;

                // Remove works on the exact slot object found above, so only that one entry goes
                // even if later slots repeat the key.
                pp.slots.Remove(item);

                blob = vim.ProjectPrefsBlob.SerializeToBytes(pp);

                var row = new db.ProjectProp() { id = db.ProjectPropType.prefs, asBlob = blob };
                dbc.Update(row);
                return Ok;
            });
        }

        /// <summary>
        /// True whenever a slot exists for the key, even if the typed field being asked for was
        /// never set.
        /// </summary>
        public bool HasPrefsKey(string key) {
            var item = this.getPrefs(key);
            return item != null;
        }

        /// <summary>
        /// Once a slot exists, its as_string is returned instead of defaultValue, even if the slot
        /// was written by a different typed setter. Example: after SetPrefsInt("k", 5),
        /// GetPrefsString("k", "x") returns whatever as_string holds, not "x".
        /// </summary>
        public string GetPrefsString(string key, string defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_string;
            return defaultValue;
        }
        public string GetPrefsString(string key) {
            return GetPrefsString(key, null);
        }
        /// <summary>
        /// Each setter opens its own commit transaction through updatePrefs, so setting several
        /// keys rewrites the blob once per call.
        /// </summary>
        public void SetPrefsString(string key, string value) {
            this.updatePrefs(key, item => { item.as_string = value; });
        }

        /// <summary>
        /// defaultValue is used only when the key is missing; a slot written as a string still
        /// yields its as_int field here.
        /// </summary>
        public int GetPrefsInt(string key, int defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_int;
            return defaultValue;
        }
        public int GetPrefsInt(string key) {
            return GetPrefsInt(key, 0);
        }
        public void SetPrefsInt(string key, int value) {
            this.updatePrefs(key, item => { item.as_int = value; });
        }

        /// <summary>
        /// Same lookup rule as the other getters: a present slot wins over defaultValue whatever it
        /// holds.
        /// </summary>
        public float GetPrefsFloat(string key, float defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_float;
            return defaultValue;
        }
        public float GetPrefsFloat(string key) {
            return GetPrefsFloat(key, 0.0f);
        }
        public void SetPrefsFloat(string key, float value) {
            this.updatePrefs(key, item => { item.as_float = value; });
        }

        /// <summary>
        /// Same lookup rule, reading as_int64.
        /// </summary>
        public Int64 GetPrefsInt64(string key, Int64 defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_int64;
            return defaultValue;
        }
        public Int64 GetPrefsInt64(string key) {
            return GetPrefsInt64(key, 0);
        }
        public void SetPrefsInt64(string key, Int64 value) {
            this.updatePrefs(key, item => { item.as_int64 = value; });
        }

        /// <summary>
        /// Same lookup rule, reading as_double.
        /// </summary>
        public double GetPrefsDouble(string key, double defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_double;
            return defaultValue;
        }
        public double GetPrefsDouble(string key) {
            return GetPrefsDouble(key, 0);
        }
        public void SetPrefsDouble(string key, double value) {
            this.updatePrefs(key, item => { item.as_double = value; });
        }

        /// <summary>
        /// The returned array comes from a freshly deserialized blob, so changing it does not alter
        /// stored preferences.
        /// </summary>
        public byte[] GetPrefsBytes(string key, byte[] defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_bytes;
            return defaultValue;
        }
        public byte[] GetPrefsBytes(string key) {
            return GetPrefsBytes(key, null);
        }
        public void SetPrefsBytes(string key, byte[] value) {
            this.updatePrefs(key, item => { item.as_bytes = value; });
        }


        /// <summary>
        /// Each call deserializes the blob anew, so the returned list is a separate object; edits
        /// to it persist only when passed back through SetPrefsListStrings.
        /// </summary>
        public List<string> GetPrefsListStrings(string key, List<string> defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_list_strings;
            return defaultValue;
        }
        public List<string> GetPrefsListStrings(string key) {
            return GetPrefsListStrings(key, null);
        }
        /// <summary>
        /// The list is serialized within this call, so changes the caller makes to it afterwards
        /// are not stored.
        /// </summary>
        public void SetPrefsListStrings(string key, List<string> value) {
            this.updatePrefs(key, item => { item.as_list_strings = value; });
        }

        /// <summary>
        /// Same fresh-copy behaviour as GetPrefsListStrings, for integer lists.
        /// </summary>
        public List<int> GetPrefsListInts(string key, List<int> defaultValue) {
            var item = this.getPrefs(key);
            if(item != null) return item.as_list_ints;
            return defaultValue;
        }
        public List<int> GetPrefsListInts(string key) {
            return GetPrefsListInts(key, null);
        }
        public void SetPrefsListInts(string key, List<int> value) {
            this.updatePrefs(key, item => { item.as_list_ints = value; });
        }


        /// <summary>
        /// Writes Params.Permissions serialized into the permissions property row; when Permissions
        /// is null nothing is written and Ok is still returned.
        /// </summary>
        public vi.ResultInfo updateProjectPropPermisions() {
            var ri = this.try_transaction_commit(dbc => {
                if(this.Params.Permissions != null)
                    dbc.Update(new db.ProjectProp { id = db.ProjectPropType.permissions, asBlob = vim.SPermissions.SerializeToBytes(this.Params.Permissions) });
                return vi.ResultInfo.Ok;
            });
            return ri;
        }

        /// <summary>
        /// Local projects allow every operation; otherwise the answer comes from the User role in
        /// Params.Permissions, and a null permissions object denies everything.
        /// </summary>
        public bool IsEnable(vim.Marker.OP op) {

            if(this.IsLocal) return true;

            if(this.Params.Permissions == null) return false; // if null then no permissions for all, only local mode

            return this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, op);
        }

        /// <summary>
        /// Counts as disabled only when both Edit3d and Append3d are denied; either one keeps 3D
        /// editing available.
        /// </summary>
        public bool isDisableEdit3d() {
            return !this.IsEnable(vim.Marker.OP.Edit3d) && !this.IsEnable(vim.Marker.OP.Append3d);
        }
        public bool isDisableEdit2d() {
            return !this.IsEnable(vim.Marker.OP.Edit2d) && !this.IsEnable(vim.Marker.OP.Append2d);
        }

        /// <summary>
        /// Logical complement of isDisableEdit3d: either Edit3d or Append3d is enough to create.
        /// </summary>
        public bool IsEnableCreate3d() {
            return this.IsEnable(vim.Marker.OP.Edit3d) || this.IsEnable(vim.Marker.OP.Append3d);
        }


        public bool IsEnableEdit(ralveto.Project.Cad cad) {
            if(cad == null) return false;
            if(IsLocal) return true;
            if(this.Params.Permissions == null) return false;

            if(this.IsEnable(vim.Marker.OP.Edit3d)) return true;

            if(this.IsEnable(vim.Marker.OP.Append3d)) {
                if(string.Equals(cad.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                    return this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append3d);
            }
            return false;
        }

        /// <summary>
        /// With no cad this is the 2D creation check, where the local-project shortcut comes
        /// through IsEnable. With a cad it applies the same Edit2d / Append2d-plus-authorship rule
        /// as the 3D edit check.
        /// </summary>
        public bool IsEnableCreate2d(ralveto.Project.Cad cad = null) {
            if(cad == null) { return this.IsEnable(vim.Marker.OP.Edit2d) || this.IsEnable(vim.Marker.OP.Append2d); }
            if(this.IsLocal) return true;
            if(this.Params.Permissions == null) return false;

            if(this.IsEnable(vim.Marker.OP.Edit2d)) return true;

            if(this.IsEnable(vim.Marker.OP.Append2d)) {
                if(string.Equals(cad.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                    return this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d);
            }
            return false;
        }

        /// <summary>
        /// 2D counterpart of IsEnableEdit(Cad): Edit2d allows any sheet, while Append2d allows only
        /// sheets the current user authored, subject to the Author role.
        /// </summary>
        public bool IsEnableEdit(ralveto.Project.Sheet sheet) {
            if(sheet == null) return false;
            if(IsLocal) return true;
            if(this.Params.Permissions == null) return false;

            if(this.IsEnable(vim.Marker.OP.Edit2d)) return true;

            if(this.IsEnable(vim.Marker.OP.Append2d)) {
                // Sheets that are parts are judged by doc_author; other sheets by their own author
                // field.
                if(sheet.IsPart) {
                    if(string.Equals(sheet.doc_author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                        return this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d);
                }
                else {
                    if(string.Equals(sheet.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                        return this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.Author, vim.Marker.OP.Append2d);
                }

            }
            return false;
        }

        /// <summary>
        /// Sync is allowed when the User role holds any one of the seven listed operations, so a
        /// user with only viewpoint or metadata rights can still sync.
        /// </summary>
        public bool IsEnableSync() {
            if(IsLocal) return true;
            if(this.Params.Permissions == null) return false;

            return 
                this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Edit3d)
             || this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Append3d)
             || this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Edit2d)
             || this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.Append2d)
             || this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.EditVideotracks)
             || this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.EditViewpoints)
             || this.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.ChangeMetadata);
                
        }


        // only for Author3d or Edit3d
        public bool IsEnableRemove3dAndBake(ralveto.Project.Cad cad) {
            // Requires edit rights on the target cad and on every other cad that is not
            // IsCloudExist. Example: with three cads, one of them local-only and authored by
            // someone else while the user holds only Append3d, the answer is false.
            if(!IsEnableEdit(cad)) return false;

            var cads = this.Prj4_GetCads(null);
            foreach(ralveto.Project.Cad c in cads) {
                // The target was already checked by IsEnableEdit above, so it is skipped by UUID.
                if(c.UUID == cad.UUID) continue;

                if(!c.IsCloudExist() && !this.IsEnableEdit(c))
                    return false;
            }
            return true;
        }

        // only for Author3d or Edit3d
        public bool IsEnableImport3d() {
            // Requires 3D create rights plus edit rights on every cad that is not IsCloudExist;
            // unlike the removal check, no cad is excluded.
            if(!IsEnableCreate3d()) return false;

            var cads = this.Prj4_GetCads(null);
            foreach(ralveto.Project.Cad c in cads) {
                if(!c.IsCloudExist() && !this.IsEnableEdit(c))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Acts only when the new links differ by ProjectExternalLinks.IsEquals: stores them,
        /// persists them, logs, and raises OnExternalLinksChanged. Any exception from these steps
        /// is logged and not rethrown, so callers never see a failure.
        /// </summary>
        public void onExternalLinksChanged(vim.ProjectExternalLinks externalLinks) {
            try {
                if(!vim.ProjectExternalLinks.IsEquals(Params.ExternalLinks, externalLinks)) {
                    this.Params.ExternalLinks = externalLinks;

                    // Persisting happens before the event is raised, so handlers run after the new
                    // links have been written.
                    updateProjectExternalLinks();
                    Log.Write("Project.OnExternalLinksChanged");
                    if(OnExternalLinksChanged != null)
                        OnExternalLinksChanged(this.Params.ExternalLinks);
                }

            } catch(Exception ex) { Log.Write(ex.ToString()); }
        }
        /// <summary>
        /// Unlike the permissions update, a null value is still written, as a null blob, so the row
        /// is cleared.
        /// </summary>
        public vi.ResultInfo updateProjectExternalLinks() {
            var ri = this.try_transaction_commit(dbc => {
                if(this.Params.ExternalLinks !=null)
                    dbc.Update(new db.ProjectProp { id = db.ProjectPropType.external_links, asBlob = vim.ProjectExternalLinks.SerializeToBytes(this.Params.ExternalLinks) });
                else
                    dbc.Update(new db.ProjectProp { id = db.ProjectPropType.external_links, asBlob = null });
                return vi.ResultInfo.Ok;
            });
            return ri;
        }

        /// <summary>
        /// One commit transaction inserts a viewer revision numbered 0, marks the project created,
        /// stores the title and local directory, and adds a p_settings content row tied to the new
        /// revision. The revision is returned only when the transaction reports IsOk; otherwise
        /// null.
        /// </summary>
        public db.ProjectRev initProjectV4(string name, bool is_full_scene = true, string cloud_storage_local_dir = null) {
            db.ProjectRev db_revision_viewer = null;
            if(this.try_transaction_commit(dbc => {
                db_revision_viewer = new db.ProjectRev {
                    uuid = Guid.NewGuid().ToString("N"),
                    branch_type = db.ProjectBranchType.viewer,
                    branch_folder = null,
                    author = vim.UserInfo.CurrentUserEMail,
                    created = DateTime.Now.ToUniversalTime(),
                    project_version = "v4.00",
                    home_viewpoint_uuid = null,
                    number = 0
                };
                // The content row below reads db_revision_viewer.id, so it depends on this Insert
                // having filled in the new row's id.
                dbc.Insert(db_revision_viewer);

                dbc.Update(new db.ProjectProp { id = db.ProjectPropType.project_created, asBool = true });
                dbc.Update(new db.ProjectProp { id = db.ProjectPropType.title, asString = name });
                dbc.Update(new db.ProjectProp { id = db.ProjectPropType.cloud_storage_local_dir, asString = cloud_storage_local_dir });

                var ct_ps = new db.Content {
                    uuid = Guid.NewGuid().ToString("N"),
                    content_type = db.ContentType.p_settings,
                    project_revision_id = db_revision_viewer.id,
                    location = vim.ProjectSettingsLocation.SerializeToBytes(new vim.ProjectSettingsLocation { no_sync_vimed = is_full_scene ? 0 : 1 })
                };
                dbc.Insert(ct_ps);

                return vi.ResultInfo.Ok;

            }).IsOk) return db_revision_viewer;

            return null;
        }

        /// <summary>
        /// Updates the title and local directory, then updates the first p_settings content row or
        /// inserts one. A newly inserted row is tied to _currentProjectRev.id, so a revision must
        /// already be selected when no settings row exists.
        /// </summary>
        public bool updateProjectForUploadV4(string title, bool is_full_scene = true, string cloud_storage_local_dir = null) {
            return this.try_transaction_commit(dbc => {
                dbc.Update(new db.ProjectProp { id = db.ProjectPropType.title, asString = title });
                dbc.Update(new db.ProjectProp { id = db.ProjectPropType.cloud_storage_local_dir, asString = cloud_storage_local_dir });

                // The filter is by content type only, so the first p_settings row is taken
                // whichever revision it belongs to.
                var ct_ps = dbc
                   .Table<db.Content>()
                   .Where(row => row.content_type == db.ContentType.p_settings)
                   .FirstOrDefault();
                if(ct_ps == null) {
                    ct_ps = new db.Content {
                        uuid = Guid.NewGuid().ToString("N"),
                        content_type = db.ContentType.p_settings,
                        project_revision_id = _currentProjectRev.id,
                        location = vim.ProjectSettingsLocation.SerializeToBytes(new vim.ProjectSettingsLocation { no_sync_vimed = is_full_scene ? 0 : 1 })
                    };
                    dbc.Insert(ct_ps);
                } else {
                    ct_ps.location = vim.ProjectSettingsLocation.SerializeToBytes(new vim.ProjectSettingsLocation { no_sync_vimed = is_full_scene ? 0 : 1 });
                    dbc.Update(ct_ps);
                }

                return vi.ResultInfo.Ok;

            }).IsOk;
        }

        /// <summary>
        /// Reads only the cached field and runs no query, so it is true until some selection has
        /// assigned a revision.
        /// </summary>
        public bool Prj4_IsEmpty() {
            return this._currentProjectRev == null;
        }

        /// <summary>
        /// Lazily selects a revision on first read. The -1 skips the main-branch number lookup and
        /// falls back to last_revision_id and then to a viewer revision.
        /// </summary>
        public ralveto.db.ProjectRev currentProjectRev {
            get {
                if(this._currentProjectRev == null) {
                    this.SelectRevisonByNumber(-1);
                }
                return this._currentProjectRev;
            }
            
        }
        /// <summary>
        /// Every assignment to the current revision goes through this setter; assigning the same
        /// reference returns at once.
        /// </summary>
        private db.ProjectRev _currentProjectRev {
            get {
                return this.__currentProjectRev;
            }
            set {
                if(ReferenceEquals(this.__currentProjectRev, value)) {
                    return;
                }

                this.__currentProjectRev = value;
            }
        }

        public bool CurrentProjectRevIsMain() {
            if(this._currentProjectRev == null) return false;
            return this._currentProjectRev.branch_type == db.ProjectBranchType.main;
        }
        /// <summary>
        /// Reloads the row by id instead of trusting the cached branch_type, so a branch change
        /// made in the database since caching is seen. Unstable revisions are logged as JSON; a
        /// null rev after the transaction is logged as not found and yields false.
        /// </summary>
        public bool CurrentProjectRevIsStable() {

            if(this._currentProjectRev == null) return false;

            db.ProjectRev rev = null;
            vi.ResultInfo ri = try_transaction_rollback(dbc => {
                rev = dbc.Table<db.ProjectRev>()
                .Where(row => row.id == this._currentProjectRev.id)
                .First();
                return Ok;
            });

            if(rev != null) {
                if(rev.branch_type == db.ProjectBranchType.unstable) {
                    amazon.lib.Log.Write("CurrentProjectRevIsStable: Current revision UNSTABLE: {0}", JsonMapper.ToJson(rev));
                }
                return rev.branch_type != db.ProjectBranchType.unstable;
            } else {
                amazon.lib.Log.Write("CurrentProjectRevIsStable: Current revision NOT found");
                return false;
            }
        }

        /// <summary>
        /// Uses the public currentProjectRev, so calling this can trigger the lazy selection; an
        /// empty branch_folder means the project folder itself.
        /// </summary>
        public string CurrentBranchFolderPath() {
            if(string.IsNullOrEmpty(this.currentProjectRev.branch_folder)) return this.Prj4_FolderPath();
            return Path.Combine(this.Prj4_FolderPath(), this.currentProjectRev.branch_folder);
        }

        public string GetSheetFolderPath() {
            return
                      Path.Combine(
                          this.CurrentBranchFolderPath(),
                          Project.MakePath(Project.FileType.Sheets, ""));
        }

        /// <summary>
        /// Copies version and the revision number as a string into localParams; callers must have
        /// assigned _currentProjectRev before calling it while localParams is set.
        /// </summary>
        private void updateLocalParams() {
            if(this.localParams != null) {
                this.localParams.version = this._currentProjectRev.project_version;
                this.localParams.revision = this._currentProjectRev.number.ToString();
            }
        }

        public int CurrentDocId { get { return this.data.CurrentDocumentId; } set { this.data.CurrentDocumentId = value; } }
        /// <summary>
        /// Returns the revision number for the given id. If that revision is already current, no
        /// query is made; with fix_author, revisions other than main and cloud whose author differs
        /// from the current user get the author rewritten to the current user.
        /// </summary>
        public int SelectRevisonById(int project_revision_id, bool fix_author = false) {
            if(this._currentProjectRev != null) {
                if(this._currentProjectRev.id == project_revision_id) {
                    if(fix_author) {
                        // we fix author in viewer&cloud revisions if author not current user
                        bool upd = !string.Equals(this._currentProjectRev.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase)
                            && this._currentProjectRev.branch_type != db.ProjectBranchType.main
                            && this._currentProjectRev.branch_type != db.ProjectBranchType.cloud;
                        if(upd) {
                            this.try_transaction_commit(dbc => {
                                this.updateRevisionFields(dbc, this._currentProjectRev, rev => {
                                    rev.author = vim.UserInfo.CurrentUserEMail;
                                });
                                return vi.ResultInfo.Ok;
                            });
                        }
                    }
                    // This fast path returns without calling updateLocalParams, since localParams
                    // already reflect this revision.
                    return this._currentProjectRev.number;
                }
            }

            // number stays 0 if the callback does not reach its assignment.
            int number = 0;
            if(fix_author)
                this.try_transaction_commit(dbc => {
                    this._currentProjectRev = dbc.Table<db.ProjectRev>().Where(row => row.id == project_revision_id).First();

                    // we fix author in viewer&cloud revisions if author not current user
                    bool upd = !string.Equals(this._currentProjectRev.author, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase)
                        && this._currentProjectRev.branch_type != db.ProjectBranchType.main
                        && this._currentProjectRev.branch_type != db.ProjectBranchType.cloud;
                    if(upd) {
                        this._currentProjectRev.author = vim.UserInfo.CurrentUserEMail;
                        dbc.Update(this._currentProjectRev);
                    }

                    this.updateLocalParams();

                    number = this._currentProjectRev.number;
                    // Returns NoChanges instead of Ok when the author already matched, so the
                    // result shows whether a row was written.
                    return upd ? vi.ResultInfo.Ok : new vi.ResultInfo(vi.Result.NoChanges);

                });
            else
                this.try_transaction_rollback(dbc => {
                    this._currentProjectRev = dbc.Table<db.ProjectRev>().Where(row => row.id == project_revision_id).First();
                    this.updateLocalParams();
                    number = this._currentProjectRev.number;
                    return vi.ResultInfo.Ok;
                });
            return number;
        }

        /// <summary>
        /// Reloads the row by id, applies the action to that fresh copy and writes it back, so the
        /// rev argument itself is never modified. If the row is the current revision, the cache is
        /// swapped for the updated copy so that later reads see the change.
        /// </summary>
        protected db.ProjectRev updateRevisionFields(SQLiteConnection dbc, db.ProjectRev rev, Action<db.ProjectRev> action) {
            var rv = dbc.Table<db.ProjectRev>().Where(row => row.id == rev.id).First();
            action(rv);
            dbc.Update(rv);

            if(this._currentProjectRev != null && this._currentProjectRev.id == rv.id) {
                this._currentProjectRev = rv;
            }
            return rv;
        }

        /// <summary>
        /// Returns quickly when the main revision with that number is already current. Otherwise it
        /// clears the cache, looks up the main revision by number, falls back to the row named by
        /// last_revision_id (0 meaning none), and finally to the viewer revision. Example: -1 with
        /// last_revision_id 7 selects row 7 and returns its number.
        /// </summary>
        public int SelectRevisonByNumber(int project_revision_num) {
            if(this._currentProjectRev != null) {
                // MAIN
                if(project_revision_num >= 0 && this._currentProjectRev.number == project_revision_num && this._currentProjectRev.branch_type == db.ProjectBranchType.main) {
                    return project_revision_num;
                }
            }
            try_transaction_rollback(dbc => {
                // Clearing first means a failed lookup cannot leave the previous revision cached
                // as if it had been selected.
                this._currentProjectRev = null;

                if(project_revision_num >= 0) {
                    this._currentProjectRev = dbc.Table<db.ProjectRev>()
                        .Where(row => row.number == project_revision_num && row.branch_type == db.ProjectBranchType.main)
                        .FirstOrDefault();
                }

                if(this._currentProjectRev == null) {
                    int last_revision_id = this.Prj4_PropAsInt(db.ProjectPropType.last_revision_id);
                    if(last_revision_id != 0) this._currentProjectRev = dbc.Table<db.ProjectRev>()
                        .Where(row => row.id == last_revision_id)
                        .First();
                }

                return Ok;
            });
            if(this._currentProjectRev != null) {
                this.updateLocalParams();
                return this._currentProjectRev.number;
            }
            else {
                // Reached only when neither lookup produced a revision.
                return this.Prj4_selectViewerRevision();
            }
            
        }

        /// <summary>
        /// Keeps an already cached viewer revision; any other cached branch forces a fresh viewer
        /// lookup.
        /// </summary>
        public int Prj4_selectViewerRevision() {
            if(this._currentProjectRev != null) {
                if(this._currentProjectRev.branch_type == db.ProjectBranchType.viewer) return this._currentProjectRev.number;
            }
            return this.Prj4_selectViewerRevisionReNew();
        }

        /// <summary>
        /// Always re-queries: the first viewer row, or else the row named by last_revision_id, then
        /// refreshes localParams.
        /// </summary>
        public int Prj4_selectViewerRevisionReNew() {
            int revisionNumber = 0;
            try_transaction_rollback(dbc => {
                this._currentProjectRev = dbc.Table<db.ProjectRev>()
                    .Where(row => row.branch_type == db.ProjectBranchType.viewer)
                    .FirstOrDefault();

                if(this._currentProjectRev == null) {
                    int last_revision_id = this.Prj4_PropAsInt(db.ProjectPropType.last_revision_id);

                    // No viewer revision exists, so this falls back to last_revision_id. revisionNumber stays
                    // 0 in that case, even when a revision is found.
                    this._currentProjectRev = dbc.Table<db.ProjectRev>()
                        .Where(row => row.id == last_revision_id)
                        .First();
                } else {
                    revisionNumber = this._currentProjectRev.number;
                }

                this.updateLocalParams();
                return Ok;
            });
            return revisionNumber;
        }

        /// <summary>
        /// Returns a revision id, or 0 when none is found. For main the id comes from the
        /// last_revision_id property; other branches use the highest number in the table for that
        /// branch.
        /// </summary>
        public int Prj4_QueryLastRevision(db.ProjectBranchType branchType) {
            int id = 0;
            try_transaction_rollback(dbc => {

                if(branchType == db.ProjectBranchType.main) {
                    id = this.Prj4_PropAsInt(db.ProjectPropType.last_revision_id);
                } else {

                    // The subquery finds the highest number for the branch and the outer query
                    // returns the rows carrying it. If several rows share that number, rs[0] is
                    // whichever SQLite lists first, for example one of two viewer rows numbered 2.
                    List<db.Responce> rs = dbc.Query<db.Responce>(
                   "SELECT pr.number AS number, pr.id AS id FROM ProjectRev pr, (SELECT max(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres WHERE pr.branch_type == ? AND pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type", branchType, branchType
                   );
                    if(rs != null && rs.Count > 0) id = (int)rs[0].id;
                }

                return Ok;
            });
            return id;
        }

        /// <summary>
        /// Same query as above but returns the number, and it is used for main as well, so main is
        /// answered from the table here, not from the property.
        /// </summary>
        public int Prj4_QueryLastRevisionNumber(db.ProjectBranchType branchType) {
            int revisionNumber = 0;
            try_transaction_rollback(dbc => {

                List<db.Responce> rs = dbc.Query<db.Responce>(
               "SELECT pr.number AS number, pr.id AS id FROM ProjectRev pr, (SELECT max(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres WHERE pr.branch_type == ? AND pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type", branchType, branchType
               );
                if(rs != null && rs.Count > 0) revisionNumber = (int)rs[0].number;

                return Ok;
            });
            return revisionNumber;
        }

        /// <summary>
        /// Selects with author fixing and calls UserInfo.ProjectOpen the first time only;
        /// _currentProjectRev_isSelected keeps later selections from repeating it.
        /// </summary>
        public int Prj4_SelectRevisonById(int project_revision_id) {
            var revisionNumber = SelectRevisonById(project_revision_id, true);
            if(!this._currentProjectRev_isSelected) {
                vim.UserInfo.ProjectOpen(this);
                this._currentProjectRev_isSelected = true;
            }
            return revisionNumber;
        }

        /// <summary>
        /// UserInfo.ProjectOpen runs only after a successful branch creation, and at most once per
        /// project object through the same flag.
        /// </summary>
        public bool Prj4_CreateViewerRevision() {
            bool res = CreateRevisionBranch(db.ProjectBranchType.viewer, true, true);
            if(res) {
                if(!this._currentProjectRev_isSelected) {
                    vim.UserInfo.ProjectOpen(this);
                    this._currentProjectRev_isSelected = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Takes the id from queryLastRevision and re-reads the full row. It returns null when
        /// there is no last revision, because the callback exits with SQLError before assigning
        /// rev, or when no row has that id.
        /// </summary>
        public db.ProjectRev Prj4_GetLastRevision() {
            db.ProjectRev rev = null;
            try_transaction_rollback(dbc => {
                var last = this.queryLastRevision();
                if(last == null) return new vi.ResultInfo(vi.Result.SQLError);
                rev = dbc.Table<db.ProjectRev>()
                  .Where(row => row.id == last.id)
                  .FirstOrDefault();

                return Ok;
            });
            return rev;
        }
    }
}
