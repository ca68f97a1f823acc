using System.Data;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using SQLite;
using System;
#if VIM_SERVER_INSIDE
#else
#if UNITY_5_3_OR_NEWER
using UnityEngine;
#endif //UNITY_5_3_OR_NEWER
#endif //VIM_SERVER_INSIDE

namespace ralveto
{
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable
    {
        #region Overriden operations in remove batch files

        protected bool removeDocumentPart(int part_id, IDocument idoc)
        {
            if (CurrentProjectRevIsMain()) return false;

            return (try_transaction_commit(dbc =>
            {
                db.ProjectRev cur = currentProjectRev;

                db.DocumentPart last_body = dbc.Table<db.DocumentPart>().Where(row => row.id == part_id).First();

                if (last_body.created_project_revision_id == cur.id)
                {
                    dbc.Delete<db.DocumentPart>(part_id);

                    var contents = dbc.Table<db.DocumentPartContent>().Where(row => row.document_part_id == part_id &&
                        row.project_revision_id == cur.id);
                    if (contents != null)
                    {
                        foreach (var c in contents)
                        {
                            dbc.Delete<db.DocumentPartContent>(c.id);
                        }
                    }
                }
                else
                {
                    var content = queryViewDocumentPartContent(part_id, db.DocumentContentType.path);

                    //Create root_content entry and mark it as removed
                    if (content != null)
                    {                     
                        if(content.project_revision_id != cur.id)
                        {
                            var new_content = new db.DocumentPartContent()
                            {
                                uuid = Guid.NewGuid().ToString("N"),
                                type = db.DocumentContentType.path,
                                document_part_id = part_id,
                                location = null,
                                project_revision_id = cur.id,
                            };
                                dbc.Insert(new_content);
                        }
                        else
                        {
                            var root_content = dbc.Table<db.DocumentPartContent>().Where(row => row.id == content.content_id).First();
                            root_content.location = null;
                            dbc.Update(root_content);
                        }

                        var contents = dbc.Table<db.DocumentPartContent>().Where(row => row.document_part_id == part_id &&
                            row.project_revision_id == cur.id);
                        if (contents != null)
                        {
                            foreach (var c in contents)
                            {
                                if (c.type == db.DocumentContentType.path) continue;
                                dbc.Delete<db.DocumentPartContent>(c.id);
                            }
                        }
                    }
                }
                documentsCacheRemove(last_body.external_uuid, idoc);
                return amazon.lib.ResultInfo.Ok;
            })).IsOk;
        }

        #endregion //Overriden operations in remove batch files

        #region Remove batch implementation

        public void RemoveBatch(List<IDocument> items, Action<amazon.lib.ResultInfo, List<IDocument>> answer)
        {
            var result = new amazon.lib.ResultInfo(amazon.lib.Result.Ok);
            var removed_items = new List<IDocument>();

            foreach (var item in items)
            {
                if (item.Remove() == false) result = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
                else removed_items.Add(item);
            }

            answer?.Invoke(result, removed_items);
        }

#if UNITY_5_3_OR_NEWER || VIM_SERVER_INSIDE
        public amazon.lib.ResultInfo ApplyAllDocumentsChanges()
        {
            var result = amazon.lib.ResultInfo.Ok;

            if ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) == 0) return result;

            foreach (var kv in documents_cache)
            {
                var ido = kv.Value;
                if (ido.IsChanged()) 
                {
                    if (ido.SaveChanges() == false) result = new amazon.lib.ResultInfo(amazon.lib.Result.UnexpectedError);
                }
            }

            return result;
        }
#endif

        protected List<Document> getDocumentsRemoved(db.DocumentType documentType)
        {
            var lst = new List<Document>();

            memDB.MakeViewDocumentContent(currentProjectRev);

            try_transaction_rollback(dbc =>
            {
                var responces = this.queryViewDocuments(documentType, db.DocumentContentType.path, null);
                if(responces != null)
                {
                    foreach(var r in responces)
                    {
                        if(r.location == null && r.project_revision_id == currentProjectRev.id)
                        {
                            Document document = null;
                            switch(documentType)
                            {
                                case db.DocumentType.track: document = new Track(this, r); break;
                                case db.DocumentType.cad: document = new Cad(this, r); break;
                                case db.DocumentType.sheet: document = new Sheet(this, r); break;
                                case db.DocumentType.view: document = new ViewPoint(this, r); break;
                            }
                            if (document != null) lst.Add(document);
                        }
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            });

            return lst;
        }

        protected List<DocumentPart> getDocumentPartsRemoved(db.DocumentPartType documentPartType)
        {
            var lst = new List<DocumentPart>();

            memDB.MakeViewDocumentPartContent(currentProjectRev);

            try_transaction_rollback(dbc =>
            {
                var responces = this.queryViewDocumentParts(documentPartType, db.DocumentContentType.path, null);
                if (responces != null)
                {
                    foreach (var r in responces)
                    {
                        if (r.location == null && r.project_revision_id == currentProjectRev.id)
                        {
                            DocumentPart document = null;
                            switch (documentPartType)
                            {
                                case db.DocumentPartType.sheet: document = new Sheet(this, r); break;
                                case db.DocumentPartType.view: document = new ViewPoint(this, r); break;
                            }
                            if (document != null) lst.Add(document);
                        }
                    }
                }
                return amazon.lib.ResultInfo.Ok;
            });

            return lst;
        }

        #endregion //Remove batch implementation

        #region DocumentsCache operations

        /// <summary>
        /// DocumentActionsSleep/DocumentActionsWakeup, all callback actions are skipped when Sleep
        /// </summary>
        public void DocumentActionsSleep()
        {
            documentsCacheSleep = true;
        }

        public void DocumentActionsWakeup()
        {
            documentsCacheSleep = false;
            if (!isDocumentsCacheEnabled()) return;
            tryAddDocumentsCacheAction();
        }

        private void documentsCacheActionFunc()
        {
            doDocumentsCacheAction = null;

            if (documentsCacheSleep) return;

            bool editorSettingsChanged = _editorSettingsChanged;
            _editorSettingsChanged = false;
            if (editorSettingsChanged && OnEditorSettingsChanged != null)
            {
                OnEditorSettingsChanged();     
            }

            bool viewerSceneChanged = _viewerSceneChanged;
            _viewerSceneChanged = false;
            if (viewerSceneChanged && OnViewerSceneChanged != null)
            {
                ClearLinkLocationsDictionary();
                this.Prj4_UpdateAllBind3d();
                vim.Marker.api.UpdateProjectLocation(true);
                UpdateViewPointsLink();
                UpdateSheetsLink();
                OnViewerSceneChanged();
            }

            bool trumbChanged = _trumbChanged;
            _trumbChanged = false;
            if(trumbChanged && OnTrumbChanged != null)
            {
                OnTrumbChanged();
            }

            bool homeViewPointChanged = _documentsCacheHomeViewPointChanged;
            _documentsCacheHomeViewPointChanged = false;
            if(homeViewPointChanged && OnHomeViewPointChanged != null)
            {  
                OnHomeViewPointChanged(this.HomeViewPoint);
            }

            List<IDocument> rem = _documentsCacheRemoved;
            _documentsCacheRemoved = null;
            if (rem != null && OnDocumentListRemoved != null)
            {
                OnDocumentListRemoved(rem);
            }

            List<IDocument> add = _documentsCacheAdded;
            _documentsCacheAdded = null;
            if (add != null && OnDocumentListAdded != null)
            {
                OnDocumentListAdded(add);
            }

            List<DocumentChange> changed = _documentsCacheChanged;
            _documentsCacheChanged = null;
            if (changed != null && OnDocumentListChanged != null)
            {
                OnDocumentListChanged(changed);
            }
        }

        private void tryAddDocumentsCacheAction()
        {
            if (doDocumentsCacheAction == null)
            {
                doDocumentsCacheAction = documentsCacheActionFunc;
#if UNITY_5_3_OR_NEWER || VIM_SERVER_INSIDE
                vim.MainThreadActions.Add(doDocumentsCacheAction);
#endif
            }
        }

        private bool isDocumentsCacheEnabled()
        {
#if UNITY_5_3_OR_NEWER || VIM_SERVER_INSIDE
            return documents_cache_enabled && ((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) != 0);
#else
            return false;
#endif
        }

        /// <summary>
        /// Deny create documents_cache overheads without Unity
        /// </summary>
        public void DisableDocumentCache()
        {
            documents_cache_enabled = false;
        }

        private IDocument documentsCacheGet(string ExternalUUID)
        {
            if((vim.HostApp.runtime & vim.HostApp.Runtime.Unity) == 0) return null;
            IDocument ret = null;
            documents_cache.TryGetValue(ExternalUUID, out ret);
            return ret;
        }

        protected void opEditorSettingsChanged(bool update_viewer_branch_changed = true)
        {
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true);

            _editorSettingsChanged = true;
            if(OnEditorSettingsChanged != null) tryAddDocumentsCacheAction();
        }

        protected void opViewerSceneChanged(bool update_viewer_branch_changed = true)
        {
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true);

            _viewerSceneChanged = true;
            if (OnViewerSceneChanged != null) tryAddDocumentsCacheAction();
        }

        protected void opTrumbChanged(bool update_viewer_branch_changed = true)
        {
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true);

            _trumbChanged = true;
            if (OnTrumbChanged != null) tryAddDocumentsCacheAction();
        }

        protected void opHomeViewPointChanged(bool update_viewer_branch_changed = true)
        {
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true);

            _documentsCacheHomeViewPointChanged = true;
            if (OnHomeViewPointChanged != null) tryAddDocumentsCacheAction();
        }

        private void documentsCacheAdd(string ExternalUUID, IDocument doc, bool update_viewer_branch_changed = true)
        {
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true);

            documents_cache.Add(ExternalUUID, doc);

            if (OnDocumentListAdded != null)
            {
                if (_documentsCacheAdded == null) _documentsCacheAdded = new List<IDocument>();
                _documentsCacheAdded.Add(doc);
                tryAddDocumentsCacheAction();
            }

            var sheet = doc as Sheet;
            if (sheet != null && sheet.body != null && sheet.body.IsZENROVEXLink(ContentSubtype.Sheet))
            {
                lock(mapSheet2ZENROVEXLink)
                {
                    var zenrovex_link = sheet.body.GetZENROVEXLink(ContentSubtype.Sheet);
                    var zenrovex_key = zenrovex_link.Provider + zenrovex_link.FileId;
                    documentCacheSheetZENROVEXLinkAdd(ExternalUUID, zenrovex_key);
                }
            }
        }

        private void documentCacheSheetZENROVEXLinkAdd(string ExternalUUID, string zenrovex_key)
        {
            if (!mapSheet2ZENROVEXLink.ContainsKey(ExternalUUID))
            {
                mapSheet2ZENROVEXLink.Add(ExternalUUID, zenrovex_key);
                HashSet<string> setExternalUUIDs = null;
                if (!mapZENROVEXLink2Sheets.TryGetValue(zenrovex_key, out setExternalUUIDs))
                {
                    setExternalUUIDs = new HashSet<string>();
                    mapZENROVEXLink2Sheets.Add(zenrovex_key, setExternalUUIDs);
                }
                setExternalUUIDs.Add(ExternalUUID);
            }

        }

        private void documentsCacheRemove(string ExternalUUID, ralveto.Project.IDocument idoc, bool update_viewer_branch_changed = true)
        {
            if (idoc == null) return;
            idoc.removed = true;
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(is_viewer_branch_changed());

            documents_cache.Remove(ExternalUUID);

            if (OnDocumentListRemoved != null)
            {
                if (_documentsCacheRemoved == null) _documentsCacheRemoved = new List<IDocument>();
                _documentsCacheRemoved.Add(idoc);
                tryAddDocumentsCacheAction();
            }

            var sheet = idoc as Sheet;
            if(sheet != null)
            {
                lock (mapSheet2ZENROVEXLink)
                {
                    documentCacheSheetZENROVEXLinkRemove(ExternalUUID);
                }
            }
        }

        private void documentCacheSheetZENROVEXLinkRemove(string ExternalUUID)
        {
            string zenrovex_key = null;
            if (mapSheet2ZENROVEXLink.TryGetValue(ExternalUUID, out zenrovex_key))
            {
                mapSheet2ZENROVEXLink.Remove(ExternalUUID);

                var setExternalUUIDs = mapZENROVEXLink2Sheets[zenrovex_key];
                setExternalUUIDs.Remove(ExternalUUID);
            }
        }

        private void documentsCacheChange(string ExternalUUID, IDocument idoc, ralveto.Project.DocumentChange.Field fields, bool update_viewer_branch_changed = true)
        {
            if (!isDocumentsCacheEnabled()) return;
            if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(is_viewer_branch_changed());

            if (OnDocumentListChanged != null)
            {
                if (_documentsCacheChanged == null) _documentsCacheChanged = new List<DocumentChange>();
                _documentsCacheChanged.Add(new DocumentChange { doc = idoc, fields = fields });
                tryAddDocumentsCacheAction();
            }

            var sheet = idoc as Sheet;
            if (sheet != null)
            {
                lock(mapSheet2ZENROVEXLink)
                {
                    string zenrovex_key = null;
                    mapSheet2ZENROVEXLink.TryGetValue(ExternalUUID, out zenrovex_key);

                    string new_zenrovex_key = null;
                    if (sheet.body != null && sheet.body.IsZENROVEXLink(ContentSubtype.Sheet))
                    {
                        var zenrovex_link = sheet.body.GetZENROVEXLink(ContentSubtype.Sheet);
                        new_zenrovex_key = zenrovex_link.Provider + zenrovex_link.FileId;
                    }
                    if(!string.Equals(zenrovex_key, new_zenrovex_key))
                    {
                        if (!string.IsNullOrEmpty(zenrovex_key)) documentCacheSheetZENROVEXLinkRemove(ExternalUUID);
                        if (!string.IsNullOrEmpty(new_zenrovex_key)) documentCacheSheetZENROVEXLinkAdd(ExternalUUID, new_zenrovex_key);
                    }
                }
            }
        }

        public List<Sheet> GetSheetsByZENROVEXLink(string Provider, string FileId)
        {
#if UNITY_5_3_OR_NEWER || VIM_SERVER_INSIDE
            string zenrovex_key = Provider + FileId;
            lock(mapSheet2ZENROVEXLink)
            {
                HashSet<string> setExternalUUIDs = null;
                if (mapZENROVEXLink2Sheets.TryGetValue(zenrovex_key, out setExternalUUIDs))
                {
                    if(setExternalUUIDs.Count > 0)
                    {
                        var lst = new List<Sheet>(setExternalUUIDs.Count);
                        foreach (var ext in setExternalUUIDs)
                        {
                            IDocument idoc = null;
                            if (documents_cache.TryGetValue(ext, out idoc))
                            {
                                var sheet = idoc as Sheet;
                                if (sheet != null) lst.Add(sheet);
                            }
                        }

                        return lst;
                    }
                }
            }
#endif
            return null;
        }

        public void Prj4_DocumentCacheBeforeCloseProject()
        {
            if (!isDocumentsCacheEnabled()) return;
            documents_cache_enabled = false;

            if (OnDocumentListClosed != null)
            {
                var closed_docs = new List<IDocument>(documents_cache.Count);
                foreach (var kv in documents_cache) closed_docs.Add(kv.Value);
                documents_cache.Clear();

                try
                {
                    OnDocumentListClosed(closed_docs);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write(ex.ToString());
                }
            }

            if(doDocumentsCacheAction != null)
            {
#if UNITY_5_3_OR_NEWER || VIM_SERVER_INSIDE
                vim.MainThreadActions.Rem(doDocumentsCacheAction);
#endif //UNITY_5_3_OR_NEWER
                doDocumentsCacheAction = null;
            }
        }

        public void DocumentsCacheApplyChangesAfterUpdate(int fromNumber, string exclude = "")
        {
            if (!isDocumentsCacheEnabled()) return;
            if (_currentProjectRev == null) return;
            viewer_branch_changed_enable = false;

            bool editorSettingsChanged = false;
            bool viewerSceneChanged = false;
            bool trumbChanged = false;
            bool homeViewPointChanged = false;
            var changes = new Dictionary<string, IDocument>();

            var addChangedDocument = new Action<string>(uuid =>
            {
                if (!changes.ContainsKey(uuid))
                {
                    IDocument idoc;
                    if (documents_cache.TryGetValue(uuid, out idoc)) changes.Add(uuid, idoc);
                }
            });

            memDB.MakeViewDocumentContent(currentProjectRev);
            memDB.MakeViewDocumentPartContent(currentProjectRev);
            try_transaction_rollback(
                dbc =>
            {
                db.ProjectRev current = currentProjectRev;

                if(!Prj4_PropAsBool(db.ProjectPropType.home_viewpoint_changed))
                {
                    int prevNum = fromNumber - 1;
                    var prevProjectRevMain = dbc.Table<db.ProjectRev>().Where(row => row.number == prevNum && row.branch_type == db.ProjectBranchType.main).FirstOrDefault();
                    if(prevProjectRevMain != null) homeViewPointChanged = !string.Equals(prevProjectRevMain.home_viewpoint_uuid, _currentProjectRev.home_viewpoint_uuid);
                }

                var where_e_settings = dbc.Query<db.Responce>("SELECT max(pr.number) AS number FROM Content c " +
                    "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? " +
                    "GROUP BY c.content_type",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude, db.ContentType.e_settings
                    );
                if (where_e_settings != null && where_e_settings.Count > 0) editorSettingsChanged = true;

                var where_v_scene = dbc.Query<db.Responce>("SELECT max(pr.number) AS number FROM Content c " +
                    "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type < ? " +
                    "GROUP BY c.content_type",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude, db.ContentType.v_scene_SIZE
                    );
                if (where_v_scene != null && where_v_scene.Count > 0) viewerSceneChanged = true;

                var where_thumb = dbc.Query<db.Responce>("SELECT max(pr.number) AS number FROM Content c " +
                    "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? " +
                    "GROUP BY c.content_type",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude, db.ContentType.thumb
                    );
                if (where_thumb != null && where_thumb.Count > 0) trumbChanged = true;

                List<db.Responce> where_remove_discontent = null;

                if (memDB.IsValidViewDocumentContent(current))
                {
                    where_remove_discontent = dbc.Query<db.Responce>(
                    "SELECT d.external_uuid AS external_uuid  FROM memDB.ViewDC vdc " +
                    "INNER JOIN Document d ON vdc.d_id == d.id " +
                    "INNER JOIN ProjectRev pr ON vdc.r_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? ",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude
                    );
                }
                else
                {
                    where_remove_discontent = dbc.Query<db.Responce>(
                    "SELECT pr.number AS number, d.external_uuid AS external_uuid " +
                    " FROM DocumentContent dc, " +
                    "(SELECT max(Tpr.number) AS number, Td.id as d_id FROM DocumentContent Tdc " +
                    "INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                    "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type == ? OR Tpr.id == ?) AND Tpr.number >= ? AND Tpr.uuid != ? " +
                    "GROUP BY Td.id) maxres " +
                    "INNER JOIN Document d ON dc.document_id == d.id " +
                    "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND pr.number = maxres.number AND d.id = maxres.d_id",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude, db.ProjectBranchType.main, current.id, fromNumber, exclude
                    );
                }

                if (where_remove_discontent != null)
                {
                    foreach (var r in where_remove_discontent)
                    {
                        addChangedDocument(r.external_uuid);
                    }
                }

                List<db.Responce> where_remove_dpcontent = null;

                if (memDB.IsValidViewDocumentPartContent(current))
                {
                    where_remove_dpcontent = dbc.Query<db.Responce>(
                    "SELECT dp.external_uuid AS external_uuid FROM memDB.ViewDPC vdpc " +
                    "INNER JOIN DocumentPart dp ON vdpc.dp_id == dp.id " +
                    "INNER JOIN ProjectRev pr ON vdpc.r_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? ",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude
                    );
                }
                else
                {
                    where_remove_dpcontent = dbc.Query<db.Responce>(
                    "SELECT pr.number AS number, dp.external_uuid AS external_uuid " +
                    "FROM DocumentPartContent dpc, " +
                    "(SELECT max(Tpr.number) AS number, Tdp.id as dp_id FROM DocumentPartContent Tdpc " +
                        "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                        "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                        "WHERE (Tpr.branch_type == ? OR Tpr.id == ?) AND Tpr.number >= ? AND Tpr.uuid != ? GROUP BY Tdp.id) maxres " +
                    "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                    "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND pr.number = maxres.number AND dp.id = maxres.dp_id",
                    db.ProjectBranchType.main, current.id, fromNumber, exclude, db.ProjectBranchType.main, current.id, fromNumber, exclude
                    );
                }

                if (where_remove_dpcontent != null)
                {
                    foreach (var r in where_remove_dpcontent)
                    {
                        addChangedDocument(r.external_uuid);
                    }
                }

                if (editorSettingsChanged) opEditorSettingsChanged();
                if (viewerSceneChanged) opViewerSceneChanged();
                if (trumbChanged) opTrumbChanged();
                if (homeViewPointChanged) opHomeViewPointChanged();

                foreach (var kv in changes)
                {
                    var idoc = kv.Value;
                    idoc.UpdateAfterSynk();
                }

                GetFolders();
                GetViewPoints();
                GetListSheets();
                GetTracks();

                return amazon.lib.ResultInfo.Ok;
            });

            viewer_branch_changed_enable = true;
        }

        #endregion

        #region Project Settings

        public vim.LinkLocation GetLinkLocation(db.Responce responce)
        {
            if (responce == null) return null;

            vim.LinkLocation lnkLocation;
            int contentId = responce.content_id;

            if (!linkLocationsByContentId.TryGetValue(contentId, out lnkLocation))
            {
                if (responce.location != null) lnkLocation = vim.LinkLocation.Deserialize(responce.location);

                linkLocationsByContentId[contentId] = lnkLocation;
            }
            return lnkLocation;
        }

        private void ClearLinkLocationsDictionary()
        {
            linkLocationsByContentId.Clear();
        }

        public vim.ProjectSettingsLocation Prj4_ProjectSettings()
        {
            var responce = queryContent(db.ContentType.p_settings);
            if (responce == null || responce.location == null) { return new vim.ProjectSettingsLocation(); }
            return vim.ProjectSettingsLocation.Deserialize(responce.location);
        }

        public bool Prj4_UpdateProjectSettings(vim.ProjectSettingsLocation settings)
        {
            if (CurrentProjectRevIsMain()) return false;

            var db_settings = new db.Content()
            {
                uuid = Guid.NewGuid().ToString("N"),
                content_type = db.ContentType.p_settings,
                project_revision_id = currentProjectRev.id,
                location = vim.ProjectSettingsLocation.SerializeToBytes(settings)                
            };

            //One content for one db section.
            var res = try_transaction_commit(dbc =>
            {
                var responce = queryContent(db.ContentType.p_settings);
                if(responce != null)
                {
                    var dbc_settings = dbc.Table<db.Content>().Where(row => row.id == responce.content_id).First();
                    if (Utils.IsEquals(dbc_settings.location, db_settings.location)) return amazon.lib.ResultInfo.Ok;

                    if (responce.project_revision_id == currentProjectRev.id) /* try update exist content */
                    {
                        dbc_settings.location = db_settings.location;
                        dbc.Update(dbc_settings);

                        if(currentProjectRev.branch_type == db.ProjectBranchType.viewer)
                        {
                            int main_revision_id = Prj4_PropAsInt(db.ProjectPropType.last_revision_id);
                            if(main_revision_id != 0)
                            {
                                var dbcPrjMain = dbc.Table<db.ProjectRev>().Where(row => row.id == main_revision_id).FirstOrDefault();
                                if(dbcPrjMain != null)
                                {
                                    var responce_main = queryContent(db.ContentType.p_settings, dbcPrjMain);
                                    var dbc_settings_main = responce_main != null ? dbc.Table<db.Content>().Where(row => row.id == responce_main.content_id).First() : null;
                                    if (dbc_settings_main != null && Utils.IsEquals(dbc_settings_main.location, db_settings.location))
                                    {
                                        dbc.Delete(dbc_settings);
                                        do_viewer_branch_changed(is_viewer_branch_changed());
                                    }

                                }
                            }
                        }

                        return amazon.lib.ResultInfo.Ok;
                    }
                }

                dbc.Insert(db_settings);

                do_viewer_branch_changed(true);

                return amazon.lib.ResultInfo.Ok;
            });

            return res.IsSucceeded;
        }

        /// <summary>
        /// Update title for project.
        /// </summary>
        /// <param name="title">Project title</param>
        public amazon.lib.ResultInfo Prj4_UpdateTitle(string title, bool set_changed = true)
        {
            var res = Prj4_PropSet(db.ProjectPropType.title, title);
            if (res.IsOk) 
            {
                localParams.title = title;
                if(set_changed)
                {
                    Prj4_PropSet(db.ProjectPropType.title_changed, true);
                    do_viewer_branch_changed(true);
                }
            }
            return res;
        }

        public amazon.lib.ResultInfo UpdateAbbreviate(string abbreviate)
        {
            return Prj4_PropSet(db.ProjectPropType.abbreviate, abbreviate);
        }

        public string GetAbbreviate()
        {
            return Prj4_PropAsString(db.ProjectPropType.abbreviate);
        }

        /// <summary>
        /// Get viewpoint as static image
        /// </summary>
        public Trumb Prj4_GetTrumb()
        {
            if (storage as FolderStorage == null) return null;

            var responce = queryContent(db.ContentType.thumb);
            if (responce == null || responce.location == null) return null;

            return new Trumb(this, responce);
        }

        #endregion //Project Settings
    }
}
