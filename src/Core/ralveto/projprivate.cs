/*
 * Moves, copies, detaches and repairs revision data in the project's SQLite database, and provides
 * the transaction and property helpers these operations use. Each database step goes through
 * try_transaction_rollback or try_transaction_commit. Both helpers lock the FolderStorage
 * connection and join a transaction that is already open rather than starting a new one. The
 * rollback helper undoes only a transaction it opened itself, and the commit helper commits only
 * when its callback returns Ok. Several methods put memDB or memDB2 into ignore-changes mode
 * around a commit and invalidate them afterwards, so the in-memory stores reload whatever the
 * commit wrote.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Zip;
using SQLite;
using SQLite.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using vim;
using ralveto;
using ralveto.db;
using System.Linq;

namespace ralveto {
    public partial class Project : IEnumerable<ralveto.ProjectEntry>, IDisposable {
        /// <summary>
        /// Reads the import revision by id in a read-only transaction and rejects a revision of any
        /// other branch type with WrongParameters. It then finds or creates the viewer branch and
        /// hands both revisions to moveImportToViewer. If no row has the id, First throws inside
        /// the callback, and the helper turns that into a non-Ok result, which is returned.
        /// </summary>
        public ResultInfo MoveImportToViewer(MoveImportToViewerArgs moveImportToViewerArgs) {
            ProjectRev from = null;
            var ri = try_transaction_rollback(dbc => {
                // from is assigned from inside the lambda. The IsOk check below comes first, so
                // from is never read after a failed lookup.
                from = dbc.Table<ProjectRev>().Where(row => row.id == moveImportToViewerArgs.import_revision_id).First();
                return ResultInfo.Ok;
            });
            if (!ri.IsOk) {
                return ri;
            }
            else if (from.branch_type != ProjectBranchType.import) {
                return new ResultInfo(Result.WrongParameters);
            }
            ProjectRev to = null;
            ri = try_transaction_rollback(dbc => {
                // FirstOrDefault gives null when there is no viewer branch yet. In that case
                // CreateRevisionBranch is asked to make one and the row is queried again; a false
                // return is reported as SQLError.
                to = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.viewer).FirstOrDefault();
                if (to == null) {
                    if (!CreateRevisionBranch(ProjectBranchType.viewer, false, true)) {
                        return new ResultInfo(Result.SQLError);
                    }
                    to = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.viewer).First();
                }
                return ResultInfo.Ok;
            });
            if (!ri.IsOk) {
                return ri;
            }
            // The using scope times the move under the given label. The result of
            // moveImportToViewer is passed back unchanged.
            using (new Utils.LogStopwatch("Prj4_moveImportToViewer", null, false, false)) {
                return moveImportToViewer(from, to, moveImportToViewerArgs);
            }
        }

        /// <summary>
        /// Stamps the current revision as "v4.00" and rebuilds localParams, and ignores the
        /// transaction's result. getProjectParams runs inside the open commit transaction, so its
        /// rollback helper joins that transaction instead of undoing it. The parameters are
        /// therefore read from the version that was just updated, before the commit.
        /// </summary>
        public void FixConvertCloudProject2to4() {
            try_transaction_commit(dbc => {
                updateRevisionFields(dbc, currentProjectRev, (rev) => {
                    rev.project_version = "v4.00";
                });
                getProjectParams();
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Only the viewer branch can be restored; any other branch gets WrongParameters. It builds
        /// the view contents in both in-memory stores, clears the revision's PDF and thumbnail
        /// fields, and points last_revision_id at the revision, all in one commit. It then
        /// invalidates the stores.
        /// </summary>
        public ResultInfo RestoreRevision(int rev_number) {
            ralveto.db.ProjectRev cur = _currentProjectRev;
            if (cur.branch_type != ProjectBranchType.viewer) {
                return new ResultInfo(Result.WrongParameters);
            }
            memDB.MakeViewDocumentContent(currentProjectRev);
            memDB.MakeViewDocumentPartContent(currentProjectRev);
            memDB2.MakeViewDocumentContent(cur);
            memDB2.MakeViewDocumentPartContent(cur);
            // While changes are ignored, the stores do not react to the rows the transaction
            // writes. InvalidAll below rebuilds them as a whole instead.
            memDB.IsIgnoreChanges = true;
            memDB2.IsIgnoreChanges = true;

            var res = try_transaction_commit(dbc => {
                updateRevisionFields(dbc, cur, (rev) => {
                    // A pdf_id of 0, a null thumbnail and DateTime.MinValue times together mark
                    // both outputs as not yet generated.
                    rev.pdf_id = 0;
                    rev.thumbnail = null;
                    rev.pdf_create_time = DateTime.MinValue;
                    rev.thumbnail_create_time = DateTime.MinValue;
                });
                // First throws if the last_revision_id property row is missing. The helper then
                // rolls back the revision field update as well.
                var project = dbc.Table<ProjectProp>().Where(row => row.id == ProjectPropType.last_revision_id).First();
                project.asInt = cur.id;
                dbc.Update(project);
                return ResultInfo.Ok;
            });

            // This runs whether the commit succeeded or not. Invalidating before re-enabling
            // change tracking means the stores come back in a freshly loaded state.
            memDB.InvalidAll();
            memDB2.InvalidAll();
            memDB.IsIgnoreChanges = false;
            memDB2.IsIgnoreChanges = false;

            return res;
        }
        /// <summary>
        /// Copies the viewer revision of another project ("from") into this project's current
        /// viewer revision. It copies revision metadata, then image, etransmittal and redline
        /// documents along with their files, and then marks this project as unshared. It has three
        /// steps: read from's rows inside its rollback transaction and write them here in a commit
        /// transaction, copy the files on disk, and commit the revision state here. A failure in the
        /// file step returns early, and the last commit step does not run.
        /// </summary>
        public ResultInfo Copy37ToViewer(Project from) {
            ralveto.db.ProjectRev cur = _currentProjectRev;
            if (cur.branch_type != ProjectBranchType.viewer) {
                return new ResultInfo(Result.WrongParameters);
            }
            // Switching from to its viewer revision makes from._currentProjectRev the revision
            // whose fields and documents are copied.
            from.Prj4_selectViewerRevision();
            ProjectRev from_rev = from._currentProjectRev;
            if (from_rev == null) {
                return new ResultInfo(Result.UnexpectedError);
            }
            List<IContent> copy_contents = new List<IContent>();
            // from's rows are read through from_dbc in its transaction, which is always rolled
            // back; the rows written here (revision fields, documents, relations) go through dbc,
            // this project's connection, in a transaction that commits when the copy is Ok.
            var res = from.try_transaction_rollback(from_dbc => try_transaction_commit(dbc => {
                // The revision that from's connection reports as current supplies the project
                // revision id, which pathToPdfOutputLocation uses when resolving etransmittal and
                // redline paths.
                var qr = from_dbc.QueryCurrentProjectRev();
                if (qr == null) {
                    return new ResultInfo(Result.UnexpectedError);
                }
                int from_prj_rev_id = qr.project_revision_id;
                ResultInfo merge_res = ResultInfo.Ok;
                updateRevisionFields(dbc, _currentProjectRev, rev => {
                    rev.project_version = from_rev.project_version;
                    // The PDF and thumbnail times come from this project's own items, while pdf_id
                    // and the thumbnail bytes are taken from from_rev.
                    rev.pdf_create_time = findItem(pi => { return pi.type == ProjectItemType.pdf; }).lastWriteTime;
                    rev.pdf_id = from_rev.pdf_id;
                    rev.thumbnail = from_rev.thumbnail;
                    rev.thumbnail_create_time = findItem(pi => { return pi.type == ProjectItemType.thumbnail; }).lastWriteTime;

                    // The overlay delta is read once here and passed to both matching searches for
                    // each document.
                    double od = Prj4_overlayDelta;
                    // Documents are inserted inside updateRevisionFields' callback, so the
                    // revision update and every document row belong to the same commit
                    // transaction. Unknown and cad documents are never copied.
                    foreach (var doc in from_dbc.Table<db.Document>()) {
                        if (doc.type == DocumentType.unknown || doc.type == DocumentType.cad) {
                            continue;
                        }
                        string filename;
                        ProjectRev duty_rev = null;
                        if (doc.type == DocumentType.image) {
                            filename = from.Prj4_documentPath(doc.name);
                        }
                        else {
                            // Trace: for "plan.pdf#uid5#rev#12.pdf", filename becomes
                            // "plan.pdf#uid5", subst becomes "rev#12.pdf" and subst2 becomes
                            // "12.pdf". The id parsed is 12, and the "#uid" cut leaves "plan.pdf".
                            // Any text between "#rev" and the next "#" is ignored.
                            var pos = doc.name.IndexOf("#rev");
                            if (pos < 0) {
                                continue;
                            }
                            filename = doc.name.Substring(0, pos);
                            var subst = doc.name.Substring(pos + 1);
                            pos = subst.IndexOf("#");
                            if (pos < 0) {
                                continue;
                            }
                            int rev_id;
                            var subst2 = subst.Substring(pos + 1);
                            switch (doc.type) {
                                case DocumentType.etransmittal:
                                    pos = subst2.IndexOf(".pdf");
                                    break;
                                case DocumentType.redline:
                                    pos = subst2.IndexOf(".png");
                                    break;
                                case DocumentType.image:
                                default:
                                    continue;
                            }
                            // subst3 is the revision id, cut from subst2 up to the extension.
                            // The TryParse below is the only guard, so a name that gives a
                            // non-integer there (or has no extension) is skipped.
                            var subst3 = pos < 0 ? "" : subst2.Substring(0, pos);
                            if (!int.TryParse(subst3, out rev_id)) {
                                continue;
                            }
                            // The parsed id must name an existing revision of from; otherwise the
                            // document is skipped, and no row or relation is written for it.
                            duty_rev = from.Prj4_findRevisionById(rev_id);
                            if (duty_rev == null) {
                                continue;
                            }
                            pos = filename.IndexOf("#uid");
                            if (pos < 0) {
                                continue;
                            }
                            filename = filename.Substring(0, pos);
                            filename = from.pathToPdfOutputLocation(filename, duty_rev, doc.type != DocumentType.image, from_prj_rev_id);
                        }
                        // Both kinds of path are resolved under from's folder. A document whose
                        // source file is not there is skipped before anything is inserted for it.
                        filename = System.IO.Path.Combine(from.Prj4_FolderPath(), filename);
                        if (!System.IO.File.Exists(filename)) {
                            continue;
                        }
                        string path, path_of_old_revision, path_of_current_revision;
                        vim.ItemLocation loc = new vim.ItemLocation();
                        // insertUpdateDocumentRevisions writes the document into this project
                        // through dbc and returns the target path through path, which the stat
                        // path lookups below build on. loc starts as a new, empty ItemLocation.
                        var new_doc = this.insertUpdateDocumentRevisions(dbc, doc, null, false, doc.type != DocumentType.image, 0, loc, out path);

                        if (duty_rev != null) {
                            // The relation records this project's current revision as the creating
                            // revision and the revision parsed from the name as the duty revision.
                            dbc.Insert(new DocumentRevisionRelation() {
                                document_id = new_doc.id,
                                created_revision_id = currentProjectRev.id,
                                duty_revision_id = duty_rev.id
                            });

                            path_of_old_revision = Prj4_pdfStatPathForRevision(path, duty_rev);
                            path_of_current_revision = Prj4_pdfStatPathForCurrentRevision(path);
                            // The clouds are merged only when both a top and a bottom revision
                            // match. If either is missing, the merge is skipped, but the document
                            // and its file are still copied.
                            ProjectRev rv_max = _findMaxMatching(from_dbc, duty_rev, od);
                            ProjectRev rv_min = _findMinMatching(from_dbc, duty_rev, od);
                            if (rv_max != null && rv_min != null) {
                                var path_of_top = Prj4_pdfStatPathForRevision(path, rv_max);
                                var path_of_bottom = Prj4_pdfStatPathForRevision(path, rv_min);
                                try {
                                    Worksheet2xlsx.MergeClouds(filename, path_of_old_revision, path_of_current_revision, path_of_top, path_of_bottom);
                                }
                                catch (Exception ex) {
                                    Log.Write(ex.ToString());
                                    merge_res = new ResultInfo(Result.IOError, null, ex);
                                    // This return leaves only the updateRevisionFields callback
                                    // and stops the loop. merge_res carries the IOError out, so
                                    // the check below makes the commit transaction roll back every
                                    // row written so far.
                                    return;
                                }
                            }
                        }
                        // The content is only collected here. The files are copied after the
                        // transactions, which must not hold disk work. FileMode.OpenOrCreate
                        // means a path that disappears in between becomes an empty file and does
                        // not raise an error.
                        copy_contents.Add(createDocumentContent(new DocumentContent() {
                            revision_id = 0,
                            project_revision_id = cur.id,
                            type = DocumentContentType.path,
                            stream = new DocumentContent.FileStream(filename, FileMode.OpenOrCreate)
                        }, doc.type));
                    }
                });
                // Returning the merge error here, rather than Ok, is what makes
                // try_transaction_commit roll back instead of commit.
                if (!merge_res.IsOk) {
                    return merge_res;
                }
                return new ResultInfo(Result.Ok);
            }));
            if (!res.IsOk) {
                return res;
            }
            // Files are copied only after both transactions have ended. Each content may hold
            // several path slots, and each slot is handled on its own.
            foreach (var content in copy_contents) {
                for(int i = 0, e = content.Pathes(); i < e; ++i) {
                    // Empty slots and ZENROVEX links have no local file to copy.
                    if (content.IsEmpty(i) || content.IsZENROVEXLinkByIndex(i)) {
                        continue;
                    }
                    var path_from = content.FullLocalPathByIndex(i);
                    if (string.IsNullOrEmpty(path_from) || !File.Exists(path_from)) {
                        continue;
                    }
                    var path_to = Path.Combine(Prj4_FolderPath(), content.LocalPathByIndex(i));
                    try {
                        // A target file that already exists is kept as it is and is not
                        // overwritten.
                        if (!File.Exists(path_to)) {
                            Utils.EnsureDirectory(path_to);
                            File.Copy(path_from, path_to);
                        }
                    }
                    catch (Exception ex) {
                        Log.Write(ex.ToString());
                        // The first failed copy ends the method with IOError. Rows committed
                        // earlier and files already copied stay in place, and the final commit
                        // below does not run.
                        return new ResultInfo(Result.IOError, null, ex);
                    }
                }
            }
            // The last step marks the project unshared and, when a last action revision is known,
            // records its id and number on the current revision.
            res = try_transaction_commit(dbc => {
                Prj4_unshared = true;
                updateRevisionFields(dbc, _currentProjectRev, rev => {
                    updater(dbc, rev, mem_rev => {
                        if (last_action_rev != null) {
                            mem_rev.last_project_revision_id = last_action_rev.id;
                            mem_rev.last_project_revision_number = last_action_rev.number;
                        }
                    });
                });
                return ResultInfo.Ok;
            });
            return res;
        }

        /// <summary>
        /// For every cad document, deletes the content rows of the numeric content types 0 through
        /// 5, except dxvim and path. The document row and those two content types remain.
        /// </summary>
        private void remove_editor_content(SQLiteConnection dbc) {
            foreach (var doc in dbc.Table<db.Document>()) {
                if (doc.type == DocumentType.cad) {
                    for (int dct = 0; dct < 6; ++dct) {
                        if (dct == (int)DocumentContentType.dxvim || dct == (int)DocumentContentType.path) {
                            continue;
                        }
                        var resp = queryDocumentContent(doc.id, (DocumentContentType)dct);
                        if (resp != null)
                            dbc.Delete<DocumentContent>(resp.content_id);
                    }
                }
            }
        }
        /// <summary>
        /// Selects the viewer revision and, when its version sorts below "v4.00" in the string
        /// comparison (for example "v3.50"), writes "v4.00". A null revision gives WrongParameters.
        /// exclude_editor_content takes effect only together with this upgrade. A revision already
        /// at "v4.00" or later returns Ok without writing anything.
        /// </summary>
        public ResultInfo LocalToLocal(bool exclude_editor_content = false) {
            Prj4_selectViewerRevision();
            ralveto.db.ProjectRev cur = _currentProjectRev;
            if (cur == null)
                return new ResultInfo(Result.WrongParameters);
            if (string.Compare(cur.project_version, "v4.00") < 0)
                return try_transaction_commit(dbc => {
                    var rev = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.id == cur.id).First();
                    // The version is set on the row written back and on the cached cur.
                    rev.project_version = cur.project_version = "v4.00";
                    dbc.Update(rev);
                    if (exclude_editor_content)
                        remove_editor_content(dbc);
                    return ResultInfo.Ok;
                });
            return ResultInfo.Ok;
        }
        /// <summary>
        /// Detaches a cloud project. It keeps one revision, moves every surviving content, part and
        /// document onto it, and deletes the rest. It also clears cloud bookkeeping and cloud
        /// properties, and renumbers the kept revision to 0. Example: with revision 3 while viewer
        /// revision 5 is selected, SelectRevisonByNumber(3) is tried, and any other number back
        /// gives WrongParameters. A negative revision keeps the viewer selection.
        /// </summary>
        public ResultInfo CloudToLocal(int revision, bool exclude_editor_content = false) {
            int sel_number = Prj4_selectViewerRevision();
            if (revision >= 0) {
                if (sel_number != revision)
                    sel_number = SelectRevisonByNumber(revision);
                if (sel_number != revision)
                    return new ResultInfo(Result.WrongParameters);
            }
            ralveto.db.ProjectRev cur = _currentProjectRev;
            // For every path slot of a content, zeroes the cloud hash and size, clears the
            // CLOUD_EXIST bit and writes the location back. Null content and null slots are
            // skipped.
            System.Action<IContent> clearCloudFlag = (cnt) => {
                if (cnt != null) {
                    int pathes = cnt.Pathes();
                    for (int i = 0; i < pathes; ++i) {
                        vim.ItemLocation loc = cnt.GetLocation(i);
                        if (loc != null) {
                            loc.cloud_hash = 0;
                            loc.cloud_size = 0;
                            loc.cloud_flags &= ~(int)vim.ItemLocation.Flags.CLOUD_EXIST;
                            cnt.UpdateLocation(i, loc);
                        }
                    }
                }
            };

            ResultInfo res = ResultInfo.Ok;
            // try_transaction_commit locks the same connection object. The lock is reentrant, so
            // it also covers preparing memDB and restoring it, and no other transaction can
            // interleave with these steps.
            lock (sqliteConnection) {
                memDB.MakeViewDocumentContent(cur);
                memDB.MakeViewDocumentPartContent(cur);
                memDB.IsIgnoreChanges = true;
                res = try_transaction_commit(dbc => {
                    // If the scene definition has no location, all project-level contents tagged
                    // with the current revision are deleted. Otherwise, each content type is
                    // checked on its own: an unlocated content of the current revision is deleted,
                    // and any other content is re-tagged to the current revision and has its cloud
                    // flags cleared.
                    var db_scene = queryContent(ContentType.v_scene_definition);
                    if (db_scene == null || db_scene.location == null) {
                        for (int dct = 0; dct < (int)ContentType.count; ++dct) {
                            var resp = queryContent((ContentType)dct);
                            if (resp != null && resp.project_revision_id == cur.id) {
                                dbc.Delete<db.Content>(resp.content_id);
                            }
                        }
                    }
                    else {
                        for (int dct = 0; dct < (int)ContentType.count; ++dct) {
                            var resp = queryContent((ContentType)dct);
                            if (resp != null) {
                                if (resp.location == null && resp.project_revision_id == cur.id) {
                                    dbc.Delete<db.Content>(resp.content_id);
                                }
                                else {
                                    var content = dbc.Table<db.Content>().Where(row => row.id == resp.content_id).First();
                                    content.project_revision_id = cur.id;
                                    dbc.Update(content);
                                    clearCloudFlag(createContent(content));
                                }
                            }
                        }
                    }
                    // This pass over the types from v_scene_actors up to, but not including,
                    // v_scene_extra applies the same rule again, whichever branch above ran.
                    for (int dct = (int)ContentType.v_scene_actors; dct < (int)ContentType.v_scene_extra; ++dct) {
                        var resp = queryContent((ContentType)dct);
                        if (resp != null) {
                            if (resp.location == null && resp.project_revision_id == cur.id) {
                                dbc.Delete<db.Content>(resp.content_id);
                            }
                            else {
                                var content = dbc.Table<db.Content>().Where(row => row.id == resp.content_id).First();
                                content.project_revision_id = cur.id;
                                dbc.Update(content);
                                clearCloudFlag(createContent(content));
                            }
                        }
                    }
                    // Once contents have been re-tagged, any project-level content still tagged
                    // with another revision is deleted.
                    var contents = dbc.Table<db.Content>().Where(row => row.project_revision_id != cur.id);
                    if (contents != null) {
                        foreach (var item in contents) {
                            dbc.Delete<db.Content>(item.id);
                        }
                    }
                    // A part without a located path content loses its content rows that are tagged
                    // with the current revision, and then the part row itself. Every other part
                    // has its contents kept or re-tagged as above, and is moved to the current
                    // revision.
                    foreach (db.DocumentPart doc_part in dbc.Table<db.DocumentPart>()) {
                        Responce resp = queryViewDocumentPartContent(doc_part.id, DocumentContentType.path);
                        if (resp == null || resp.location == null) {
                            for (int dct = 0; dct < (int)DocumentContentType.count; ++dct) {
                                var dresp = queryViewDocumentPartContent(doc_part.id, (DocumentContentType)dct);
                                if (dresp != null && dresp.project_revision_id == cur.id)
                                    dbc.Delete<DocumentPartContent>(dresp.content_id);
                            }
                            dbc.Delete<db.DocumentPart>(doc_part.id);
                        }
                        else {
                            for (int dct = 0; dct < (int)DocumentContentType.count; ++dct) {
                                var dresp = queryViewDocumentPartContent(doc_part.id, (DocumentContentType)dct);
                                if (dresp != null) {
                                    if (dresp.location == null && dresp.project_revision_id == cur.id) {
                                        dbc.Delete<DocumentPartContent>(dresp.content_id);
                                    }
                                    else {
                                        var content = dbc.Table<DocumentPartContent>().Where(row => row.id == dresp.content_id).First();
                                        content.project_revision_id = cur.id;
                                        dbc.Update(content);
                                        clearCloudFlag(createDocumentPartContent(content, doc_part.type));
                                    }
                                }
                            }
                            doc_part.created_project_revision_id = cur.id;
                            dbc.Update(doc_part);
                        }
                    }
                    // Part contents still tagged with another revision after the loop are deleted.
                    var part_contents = dbc.Table<DocumentPartContent>().Where(row => row.project_revision_id != cur.id);
                    if (part_contents != null) {
                        foreach (var item in part_contents) {
                            dbc.Delete<DocumentPartContent>(item.id);
                        }
                    }
                    // A document without a located path content is deleted, unless it is cad and
                    // the DocumentPart query below finds a row. ImportLocal rows are deleted for
                    // every cad document that reaches this branch.
                    foreach (db.Document doc in dbc.Table<db.Document>()) {
                        Responce resp = queryViewDocumentContent(doc.id, DocumentContentType.path);
                        if (resp == null || resp.location == null) {
                            bool l_must_be_deleted = doc.type != DocumentType.cad;
                            if (!l_must_be_deleted) {
                                var remain_doc_part = dbc.Table<db.DocumentPart>().Where(row => row.document_id != doc.id).FirstOrDefault();
                                l_must_be_deleted = remain_doc_part == null;
                                var loc_imports = dbc.Table<ImportLocal>().Where(row => row.document_id == doc.id);
                                if (loc_imports != null) {
                                    foreach (var imp in loc_imports) {
                                        dbc.Delete<ImportLocal>(imp.id);
                                    }
                                }
                            }
                            for (int dct = 0; dct < (int)DocumentContentType.count; ++dct) {
                                var dresp = queryViewDocumentContent(doc.id, (DocumentContentType)dct);
                                if (dresp != null) {
                                    // For a cad document that is kept, only its path content is
                                    // kept, and it is re-tagged if needed. Its other content types
                                    // of the current revision are deleted. For a document that is
                                    // being deleted, each content of the current revision is
                                    // deleted.
                                    if (!l_must_be_deleted && dct == (int)DocumentContentType.path) {
                                        if (dresp.project_revision_id != cur.id) {
                                            var content = dbc.Table<DocumentContent>().Where(row => row.id == dresp.content_id).First();
                                            content.project_revision_id = cur.id;
                                            dbc.Update(content);
                                        }
                                    }
                                    else if (dresp.project_revision_id == cur.id) {
                                        dbc.Delete<DocumentContent>(dresp.content_id);
                                    }
                                }
                            }
                            if (l_must_be_deleted) {
                                dbc.Delete<db.Document>(doc.id);
                            }
                            else {
                                doc.created_project_revision_id = cur.id;
                                dbc.Update(doc);
                            }
                        }
                        else {
                            for (int dct = 0; dct < (int)DocumentContentType.count; ++dct) {
                                var dresp = queryViewDocumentContent(doc.id, (DocumentContentType)dct);
                                if (dresp != null) {
                                    if (dresp.location == null && dresp.project_revision_id == cur.id) {
                                        dbc.Delete<DocumentContent>(dresp.content_id);
                                    }
                                    else {
                                        var content = dbc.Table<DocumentContent>().Where(row => row.id == dresp.content_id).First();
                                        content.project_revision_id = cur.id;
                                        dbc.Update(content);
                                        clearCloudFlag(createDocumentContent(content, doc.type));
                                    }
                                }
                            }
                            doc.created_project_revision_id = cur.id;
                            dbc.Update(doc);
                        }
                    }
                    // Document contents still tagged with another revision are deleted. Together
                    // with the earlier sweeps, this means every remaining content row belongs to
                    // the current revision.
                    var doc_contents = dbc.Table<DocumentContent>().Where(row => row.project_revision_id != cur.id);
                    if (doc_contents != null) {
                        foreach (var item in doc_contents) {
                            dbc.Delete<DocumentContent>(item.id);
                        }
                    }
                    // The fingerprint table is cleared only when it exists, while CloudContent is
                    // always emptied.
                    if (isExistTableCloudFileFingerprint(dbc)) {
                        foreach (var item in dbc.Table<CloudFileFingerprint>()) {
                            dbc.Delete(item);
                        }
                    }
                    foreach (var item in dbc.Table<CloudContent>()) {
                        dbc.Delete(item);
                    }
                    // Every other revision row is deleted, and the kept one becomes number 0, both
                    // in the database row and in the cached cur.
                    var revs = dbc.Table<ProjectRev>().Where(row => row.id != cur.id);
                    if (revs != null) {
                        foreach (var item in revs) {
                            dbc.Delete<ProjectRev>(item.id);
                        }
                    }
                    var ar_rev = dbc.Table<ProjectRev>().Where(row => row.id == cur.id).First();
                    ar_rev.number = 0;
                    cur.number = 0;
                    // The version bump, like the number, goes to both the row and cur.
                    if (string.Compare(cur.project_version, "v4.00") < 0)
                        ar_rev.project_version = cur.project_version = "v4.00";
                    dbc.Update(ar_rev);
                    if (exclude_editor_content)
                        remove_editor_content(dbc);
                    // sqlite-net Update rewrites the row with this primary key from a new object.
                    // Only the named value is set, and an id with no row is not inserted. The
                    // cloud location and detach properties are cleared, and the two revision
                    // counters are reset to 0.
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.bucket_name,
                        asString = null
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.region,
                        asString = null
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.cloud_storage_api,
                        asString = null
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.cloud_storage_local_dir,
                        asString = null
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.revisionBeforeDetaching,
                        asString = null
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.bucketNameBeforeDetaching,
                        asString = null
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.last_revision_id,
                        asInt = 0
                    });
                    dbc.Update(new ProjectProp {
                        id = ProjectPropType.last_update_revision_number,
                        asInt = 0
                    });
                    return ResultInfo.Ok;
                });
                // Change tracking is restored and the store is invalidated inside the lock, after
                // the transaction, whether or not it committed.
                memDB.IsIgnoreChanges = false;
                memDB.InvalidAll();
            }
            // SQLite cannot VACUUM inside a transaction, so it runs after the commit. It runs even
            // when res is not Ok. A failure is only logged and never changes the result returned.
            using (new Utils.LogStopwatch("prj4_cloud_to_local.VACUUM", null, false, false)) {
                try {
                    sqliteConnection.Execute("VACUUM");
                }
                catch (Exception exVacuum) {
                    amazon.lib.Log.Write("{0}", exVacuum.ToString());
                }
            }
            return res;
        }
        /// <summary>
        /// Clears cloud hash, size and the CLOUD_EXIST bit on every stored location that a Config
        /// row with locations refers to. The work happens in one commit transaction, and its result
        /// is ignored.
        /// </summary>
        public void ClearCloudFlags() {
            System.Action<IContent> clearCloudFlag = (cnt) => {
                if (cnt != null) {
                    int pathes = cnt.Pathes();
                    for (int i = 0; i < pathes; ++i) {
                        vim.ItemLocation loc = cnt.GetLocation(i);
                        if (loc != null) {
                            loc.cloud_hash = 0;
                            loc.cloud_size = 0;
                            loc.cloud_flags &= ~(int)vim.ItemLocation.Flags.CLOUD_EXIST;
                            cnt.UpdateLocation(i, loc);
                        }
                    }
                }
            };
            try_transaction_commit(dbc => {
                foreach (Config pair in dbc.Table<Config>()) {
                    if (pair.locations != null) {
                        // Deconstruct splits the config name into an item type, which picks the
                        // branch below. The path and indexes are not used here.
                        ProjectEntry.Deconstruct(pair.name, out ProjectItemType typ, out string path, out int scndx, out int prtndx);
                        switch (typ) {
                            case ProjectItemType.wsill:
                            case ProjectItemType.wordsheet: {
                                    var doc = new ApiExtended.Document(dbc, this);
                                    var dc = new ApiExtended.DrawingsContainer(doc);
                                    foreach (DocumentPartContent cnt in dbc.Table<DocumentPartContent>()) {
                                        // For each part content, dc is indexed with part_id - 1.
                                        // Each wsill or wordsheet Config row walks the whole
                                        // DocumentPartContent table again.
                                        ApiExtended.DrawingContent dcn = dc.createDrawingContentType(dc[cnt.part_id - 1], cnt);
                                        if (dcn != null) {
                                            int pathes = dcn.Pathes();
                                            for (int i = 0; i < pathes; ++i) {
                                                vim.ItemLocation loc = dcn.GetLocation(i);
                                                if (loc != null) {
                                                    loc.cloud_hash = 0;
                                                    loc.cloud_size = 0;
                                                    loc.cloud_flags &= ~(int)vim.ItemLocation.Flags.CLOUD_EXIST;
                                                    dcn.UpdateLocation(i, loc);
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            default: {
                                    // Any other item type resolves to a single project-level
                                    // content, which clearCloudFlag skips when it is null.
                                    var content = queryContent(typ);
                                    var cnt = createContent(content);
                                    clearCloudFlag(cnt);
                                }
                                break;
                        }
                    }
                }
                return ResultInfo.Ok;
            });
        }
        /// <summary>
        /// Gives the project a new GUID and rewrites server_id on each document content whose key
        /// lives under the export form of the old GUID. Only the directory is replaced; the item
        /// name is kept. common.GUID is reassigned inside the callback before any row is touched.
        /// </summary>
        public void RenameGuids() {
            try_transaction_commit(dbc => {
                var old_guid = common.GUID.ToString();
                var old_guid_to_export = common.ReplaceTailHyphensByZero(old_guid);

                common.GUID = common.guid;
                var new_guid = common.GUID.ToString();
                var new_guid_to_export = common.ReplaceTailHyphensByZero(new_guid);

                var old_to_new = new Dictionary<string, string>();
                foreach(var dct in dbc.Table<DocumentContent>()) {
                    // Only contents with a location or a blob are considered. The key comes from
                    // the stream, or from server_id when there is no stream, and a content with
                    // neither is skipped.
                    if ((!dct.locationIsEmpty || dct.blobIsNotEmpty)) {
                        string key;
                        if (dct.stream != null)
                            key = dct.stream.Key;
                        else {
                            if (dct.server_id == null) 
                                continue;
                            key = dct.server_id;
                        }
                        // The key is split into a directory and an item, and the directory is
                        // split again before it is compared with the old export name.
                        ProjectEntry.Deconstruct(key, out string dir, out string item);
                        ProjectEntry.Deconstruct(dir, out dir);
                        if (string.Equals(dir, old_guid_to_export)) {
                            // A key's new name is made once per run, so every content that
                            // shares the key gets the same new server_id.
                            if (!old_to_new.ContainsKey(key)) {
                                var new_key = Path.Combine(new_guid_to_export, item);
                                old_to_new.Add(key, new_key);
                            }
                            dct.server_id = old_to_new[key];
                            dbc.Update(dct);
                        }
                    }
                }
                return ResultInfo.Ok;
            });
        }
    }
}
namespace ralveto
{
    public partial class Project : IEnumerable<ralveto.ProjectEntry>, IDisposable
    {
        /// <summary>
        /// Code that reads sqliteConnection can use this to check that the project is backed by a
        /// folder.
        /// </summary>
        public bool IsFolderStorage { get { return storage is FolderStorage; } }
        /// <summary>
        /// When storage is not a FolderStorage, the getter logs a stack trace. It then dereferences
        /// null and throws. Both transaction helpers catch that throw and return UnexpectedError.
        /// </summary>
        public SQLiteConnection sqliteConnection {
            get {
                if (!(storage is FolderStorage)) {
                    Log.Write("!(storage is FolderStorage)");
                    Log.Write("{0}" , Environment.StackTrace);
                }
                return (storage as FolderStorage).dbc;
            }
        }
        public string Prj4_FolderPath() {
            return (storage as FolderStorage).folderPath;
        }
        /// <summary>
        /// A null or empty path is returned as it is. Otherwise, the path is made relative to the
        /// project folder, with a backslash appended to the folder first.
        /// </summary>
        public string toRelPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
                return fullPath;
            return Utils.SafeMakeRelativePath(Prj4_FolderPath() +"\\", fullPath);
        }
        /// <summary>
        /// Runs func under the connection lock and maps exceptions to a result: SQLiteException
        /// becomes SQLError with the SQLite result code, IOException becomes IOError and anything
        /// else becomes UnexpectedError. In finally, only a transaction opened here is rolled back,
        /// so writes made by func survive when an outer commit transaction is open. Errors during
        /// the rollback are ignored.
        /// </summary>
        public ResultInfo try_transaction_rollback(System.Func<SQLiteConnection, ResultInfo> func)
        {
            SQLiteConnection dbc = null;
            try {
                dbc = sqliteConnection;
            }
            catch(Exception ex) {
                Log.Write(ex.ToString());
                return new ResultInfo(Result.UnexpectedError, null, ex);
            }
            lock (dbc) {
                // The flag is recorded before func runs, so nested calls never begin, commit or
                // roll back a transaction they did not open.
                bool is_in_transaction = dbc.IsInTransaction;
                try {
                    if (!is_in_transaction)
                        dbc.BeginTransaction();

                    return func.Invoke(dbc);
                } catch (SQLiteException ex) {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                } catch (System.IO.IOException ex) {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.IOError, null, ex);
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.UnexpectedError, null, ex);
                } finally {
                    if (!is_in_transaction) {
                        try {
                            dbc.Rollback();
                        } catch {
                            //ok
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Commits the transaction it opened when func returns Ok, and rolls it back otherwise or
        /// on any exception. When called inside an open transaction, it leaves the outcome to the
        /// outer owner. An inner non-Ok result then rolls nothing back by itself, so the caller
        /// must pass it upward.
        /// </summary>
        protected ResultInfo try_transaction_commit(System.Func<SQLiteConnection, ResultInfo> func)
        {
            SQLiteConnection dbc = null;

            try {
                dbc = sqliteConnection;
            } catch (Exception ex) {
                Log.Write(ex.ToString());
                return new ResultInfo(Result.UnexpectedError, null, ex);
            }
            lock (dbc) {
                bool is_in_transaction = dbc.IsInTransaction;
                try {
                    if (!is_in_transaction)
                        dbc.BeginTransaction();

                    var ret_val = func.Invoke(dbc);

                    if (!is_in_transaction) {
                        if (ret_val.res == Result.Ok)
                            dbc.Commit();
                        else
                            dbc.Rollback();
                    }

                    return ret_val;
                } catch (SQLiteException ex) {
                    Log.Write(ex.ToString());
                    if (!is_in_transaction) {
                        try {
                            dbc.Rollback();
                        } catch {
                            //ok
                        }
                    }
                    // Full is SQLite's disk-full code. It is turned into a result through
                    // ResultInfo.FromException instead of the generic SQLError.
                    if (ex.Result == SQLite.SQLite3.Result.Full)
                        return ResultInfo.FromException(ex, "");
                    return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                } catch (System.IO.IOException ex) {
                    Log.Write(ex.ToString());
                    if (!is_in_transaction) {
                        try {
                            dbc.Rollback();
                        } catch {
                            //ok
                        }
                    }
                    return new ResultInfo(Result.IOError, null, ex);
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    if (!is_in_transaction) {
                        try {
                            dbc.Rollback();
                        } catch {
                            //ok
                        }
                    }
                    return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                }
            }
        }
        /// <summary>
        /// Rebuilds localParams from the project properties in a read-only transaction. The license
        /// id and role are carried over from the previous instance, because the new object does not
        /// read them from the database.
        /// </summary>
        protected ProjectParams getProjectParams(string bucketName = null)
        {
            int license_id = 0;
            vim.UserInfo.UserRole license_role = vim.UserInfo.UserRole.NONE;
            if (localParams != null) {
                license_id = localParams.license_id;
                license_role = localParams.license_role;
            }
            localParams = null;
            try_transaction_rollback(dbc => {
                localParams = new ProjectParams {
                    bucketName = bucketName
                };
                // For a project that was never created, only the bucketName argument is set. Once
                // created, the stored bucket_name replaces the argument, even when it is null.
                bool is_created = Prj4_PropAsBool(ProjectPropType.project_created);
                if (is_created) {
                    localParams.title = Prj4_PropAsString(ProjectPropType.title);
                    localParams.bucketName = Prj4_PropAsString(ProjectPropType.bucket_name);
                    if (!IsCleared) {
                        var api = Prj4_PropAsString(ProjectPropType.cloud_storage_api);
                        var dir = Prj4_PropAsString(ProjectPropType.cloud_storage_local_dir);
                        if (!string.IsNullOrEmpty(api) || !string.IsNullOrEmpty(dir)) {
                            localParams.cloudStorage = new ProjectParams.CloudStorage {
                                api = api, localDir = dir
                            };
                        }
                        localParams.revisionBeforeDetaching = Prj4_PropAsString(ProjectPropType.revisionBeforeDetaching);
                        localParams.bucketNameBeforeDetaching = Prj4_PropAsString(ProjectPropType.bucketNameBeforeDetaching);
                        // An empty project has revision -1 selected before its version and number
                        // are read from _currentProjectRev.
                        if (Prj4_IsEmpty())
                            SelectRevisonByNumber(-1);
                        localParams.version = _currentProjectRev.project_version;
                        localParams.revision = _currentProjectRev.number.ToString();
                        // Permissions and external links are loaded only for projects with a
                        // bucket name, and only when the stored email matches the current user,
                        // compared case-insensitively with the invariant culture. Permissions also
                        // need at least 67 ops.
                        if (!string.IsNullOrEmpty(localParams.bucketName)) {
                            var buff = Prj4_PropAsBlob(ProjectPropType.permissions);
                            if (buff != null) {
                                var permissions = vim.SPermissions.Deserialize(buff);
                                if (permissions.ops.Count >= 67 && string.Equals(permissions.email, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                                    localParams.Permissions = permissions;
                            }
                            buff = Prj4_PropAsBlob(ProjectPropType.external_links);
                            if (buff != null) {
                                var permissions = ProjectExternalLinks.Deserialize(buff);
                                if (string.Equals(permissions.email, vim.UserInfo.CurrentUserEMail, StringComparison.InvariantCultureIgnoreCase))
                                    localParams.ExternalLinks = permissions;
                            }
                        }
                    }
                }
                return ResultInfo.Ok;
            });
            localParams.license_id = license_id;
            localParams.license_role = license_role;
            return localParams;
        }
        /// <summary>
        /// getProjectParams already assigns localParams, so the assignment here stores the same
        /// object again.
        /// </summary>
        public ProjectParams GetRevisionParamsLocal(string bucketName = null)
        {
            localParams = getProjectParams(bucketName);
            return localParams;
        }
        /// <summary>
        /// Each getter reads one ProjectProp row in a read-only transaction. A missing row makes
        /// First throw, the helper's non-Ok result is ignored, and the default is returned: 0,
        /// false, null, DateTime.MinValue or null.
        /// </summary>
        public int Prj4_PropAsInt(ProjectPropType type)
        {
            int res = 0;
            try_transaction_rollback(dbc => {
                var prop = dbc.Table<ProjectProp>().Where(row => row.id == type).First();
                res = prop.asInt;
                return ResultInfo.Ok;
            });
            return res;
        }
        public bool Prj4_PropAsBool(ProjectPropType type)
        {
            bool res = false;
            try_transaction_rollback(dbc => {
                var prop = dbc.Table<ProjectProp>().Where(row => row.id == type).First();
                res = prop.asBool;
                return ResultInfo.Ok;
            });
            return res;
        }
        public string Prj4_PropAsString(ProjectPropType type)
        {
            string res = null;
            try_transaction_rollback(dbc => {
                var prop = dbc.Table<ProjectProp>().Where(row => row.id == type).First();
                res = prop.asString;
                return ResultInfo.Ok;
            });
            return res;
        }
        public DateTime Prj4_PropAsDateTime(ProjectPropType type)
        {
            DateTime res = DateTime.MinValue;
            try_transaction_rollback(dbc => {
                var prop = dbc.Table<ProjectProp>().Where(row => row.id == type).First();
                res = prop.asDateTime;
                return ResultInfo.Ok;
            });
            return res;
        }
        public byte[] Prj4_PropAsBlob(ProjectPropType type)
        {
            byte[] res = null;
            try_transaction_rollback(dbc => {
                var prop = dbc.Table<ProjectProp>().Where(row => row.id == type).First();
                res = prop.asBlob;
                return ResultInfo.Ok;
            });
            return res;
        }
        /// <summary>
        /// Each setter writes a new ProjectProp carrying only this value and commits it. If no row
        /// has the id, Update changes nothing and the result is still Ok.
        /// </summary>
        protected ResultInfo Prj4_PropSet(ProjectPropType type, int val)
        {
            ResultInfo res = try_transaction_commit(dbc => {
                ProjectProp newProp = new ProjectProp { id = type, asInt = val };
                dbc.Update(newProp);
                return ResultInfo.Ok;
            });
            return res;
        }
        /// <summary>
        /// As with the int overload, the row is replaced with an object that holds only the bool
        /// value.
        /// </summary>
        protected ResultInfo Prj4_PropSet(ProjectPropType type, bool val)
        {
            ResultInfo res = try_transaction_commit(dbc => {
                ProjectProp newProp = new ProjectProp { id = type, asBool = val };
                dbc.Update(newProp);
                return ResultInfo.Ok;
            });
            return res;
        }
        /// <summary>
        /// A null val is written as given, which is how CloudToLocal clears string properties.
        /// </summary>
        protected ResultInfo Prj4_PropSet(ProjectPropType type, string val)
        {
            ResultInfo res = try_transaction_commit(dbc => {
                ProjectProp newProp = new ProjectProp { id = type, asString = val };
                dbc.Update(newProp);
                return ResultInfo.Ok;
            });
            return res;
        }
    }
}
