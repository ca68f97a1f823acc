/*
 * Resets the working branch `cur` to the contents of a stored revision. Rollback takes a
 * main-branch revision of this project, and Copy takes a revision of another project. Apart from
 * the ProjectRev viewpoint update, every change is written as a new Content, DocumentContent or
 * DocumentPartContent row tagged with `cur.id`. An item that has a location now, but must read as
 * having none, gets a new row with no location. Both methods call DeleteBranch on `cur`, align the
 * home viewpoint, and then walk scene content types, documents and document parts over integer
 * ranges of their enums. Each step queries the present state with a null revision and the target
 * state with the chosen revision. Rollback matches items by id and compares project_revision_id,
 * while Copy matches documents and parts by external_uuid and compares locations with
 * Utils.IsEquals.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using SQLite;
using SQLite.Extensions;
using ICSharpCode.SharpZipLib.Zip;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using amazon;
using amazon.lib;
using ralveto.db;

namespace ralveto {
    public partial class Project : System.Collections.Generic.IEnumerable<ProjectEntry>, System.IDisposable {
        /// <summary>
        /// Returns Ok when the branch already rests on rev. It returns SQLError when DeleteBranch
        /// fails, and UnexpectedError when the stored last_revision_id names no ProjectRev row. A
        /// rev_number with no main-branch row makes First() throw rather than yield a ResultInfo.
        /// </summary>
        public ResultInfo
        Rollback(int rev_number) {
            // All steps run in one transaction via try_transaction_commit. A failing result or
            // exception part way through leaves no partial set of rows behind.
            return this.try_transaction_commit((dbc) =>
            {
                int last_revision_id;
                // The target is found by its number on the main branch. Below, every query that
                // passes rev reads the target state, and every query that passes null reads the
                // branch as it stands now.
                var rev = dbc.Table<ProjectRev>().Where(row => row.number == rev_number && row.branch_type == ProjectBranchType.main).First();

                // DeleteBranch runs before any comparison, so all the null-revision queries below
                // read the state left after that call.
                if (this.DeleteBranch(cur, false) == false)
                    return new ResultInfo(Result.SQLError);

                // The property is read after DeleteBranch and resolved to a row. `cur_rev` is only
                // used for the id comparison with rev further down.
                last_revision_id = this.Prj4_PropAsInt(ProjectPropType.last_revision_id);
                var cur_rev = dbc.Table<ProjectRev>().Where(row => row.id == last_revision_id).FirstOrDefault();
                if (cur_rev == null)
                    return new ResultInfo(Result.UnexpectedError);

                // viewpoint
                if(!string.Equals(cur.home_viewpoint_uuid, rev.home_viewpoint_uuid))
                {
                    // The viewpoint uuid is written to both the in-memory `cur` object and its
                    // ProjectRev row, so later reads of `cur` agree with the database without a
                    // reload.
                    ProjectRev upd_rev = dbc.Table<ProjectRev>().Where(row => row.id == cur.id).First();
                    cur.home_viewpoint_uuid = rev.home_viewpoint_uuid;
                    upd_rev.home_viewpoint_uuid = rev.home_viewpoint_uuid;
                    dbc.Update(upd_rev);
                }

                // This return comes after the viewpoint step. Rolling back to the revision already
                // in use therefore still moves the home viewpoint when it differs.
                if (cur_rev.id == rev.id)
                    return ResultInfo.Ok;

                // v_scene_definition
                ralveto.db.Responce cur_place_definition = queryContent(ContentType.v_scene_definition, null);
                // The scene definition in rev decides how the plain content types are handled.
                // When rev has none, at most a removal row for v_scene_definition itself is
                // written, and the range from movie to v_scene_definition is not visited at all.
                ralveto.db.Responce rev_responce = queryContent(ContentType.v_scene_definition, rev);
                if (rev_responce == null || rev_responce.location == null)
                {
                    // Example: rev has no scene definition but the branch has one now. A Content
                    // row with `cur.id` and no location is inserted, which is the same form used
                    // below wherever an item is present now and absent in rev.
                    if (cur_place_definition != null && cur_place_definition.location != null)
                    {
                        ralveto.db.Content content = new ralveto.db.Content()
                        {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            content_type = ContentType.v_scene_definition
                        };
                        // The row carries only a fresh uuid, `cur.id` and the type. Leaving
                        // location unset is what distinguishes it from the rows copied from rev.
                        dbc.Insert(content);
                    }
                }
                else
                {
                    // Runs from movie up to, but not including, v_scene_definition. A scene
                    // definition that rev does have is therefore not written by this loop.
                    for (int i = (int)ContentType.movie; i < (int)ContentType.v_scene_definition; ++i)
                    {
                        rev_responce = queryContent((ContentType)i, rev);
                        // A type that rev has no row for keeps its present value, and no removal
                        // row is written in this range. A rev row whose location is null is not
                        // skipped, and may be copied as it is.
                        if (rev_responce == null) continue;

                        var cur_responce = queryContent((ContentType)i, null);
                        // Matching project_revision_id means both sides resolve to the same stored
                        // row, so no new row is needed. A type missing now is always written.
                        if (cur_responce != null && rev_responce.project_revision_id == cur_responce.project_revision_id) continue;

                        ralveto.db.Content content = new ralveto.db.Content() {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            content_type = (ContentType)i,
                            location = rev_responce.location
                        };
                        // The copied row takes rev's location but is tagged with `cur.id`, so it
                        // belongs to the working branch rather than to the old revision.
                        dbc.Insert(content);
                    }
                }


                // Scene types from scene_plane_top up to, but not including, scene_point_light
                // follow a three-way rule. If rev has nothing and the branch has something, a
                // removal row is written. If both resolve to the same project_revision_id, nothing
                // is written. Otherwise rev's location is copied.
                for (int i = (int)ContentType.scene_plane_top; i < (int)ContentType.scene_point_light; ++i)
                {
                    var cur_responce = queryContent((ContentType)i, null);
                    var revision_responce = queryContent((ContentType)i, rev);
                    if (revision_responce == null || revision_responce.location == null)
                    {
                        if (cur_responce != null && cur_responce.location != null)
                        {
                            ralveto.db.Content content = new ralveto.db.Content()
                            {
                                uuid = System.Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                content_type = (ContentType)i
                            };
                            dbc.Insert(content);
                        }
                        // After a removal row, or when neither side has a location, the type is
                        // finished and the copy step below is skipped.
                        continue;
                    }

                    // Example: the branch resolves scene_plane_top to a row with
                    // project_revision_id 7. If rev also resolves to 7, nothing is inserted. If
                    // rev resolves to 5, a new row with rev's location and `cur.id` is added.
                    if (cur_responce != null && cur_responce.project_revision_id == revision_responce.project_revision_id) continue;

                    ralveto.db.Content regist_content = new ralveto.db.Content() {
                        uuid = System.Guid.NewGuid().ToString("N"),
                        project_revision_id = cur.id,
                        content_type = (ContentType)i,
                        location = revision_responce.location
                    };
                    dbc.Insert(regist_content);
                }

                // Every document in the table is visited, whichever revision created it. Both
                // reads use this project's document ids.
                foreach(db.Document doc in dbc.Table<ralveto.db.Document>())
                {
                    // Here `cur_res` holds rev's path and `rev_res` holds the current one. A
                    // non-cad document with no path in rev but a path now gets a path row with no
                    // location and skips its content loop. In every other case, including all cad
                    // documents, the content loop runs.
                    if (doc.type != DocumentType.cad)
                    {// cad 以外ならパスあるかチェックする
                        var cur_res = queryViewDocumentContent(doc.id, DocumentContentType.path, rev);
                        if (cur_res == null || cur_res.location == null)
                        {
                            var rev_res = queryViewDocumentContent(doc.id, DocumentContentType.path, null);
                            if(rev_res != null && rev_res.location != null)
                            {
                                ralveto.db.DocumentContent dc = new ralveto.db.DocumentContent() {
                                    uuid = System.Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_id = doc.id,
                                    type = DocumentContentType.path,
                                    sub_type = rev_res.sub_type
                                };
                                // The removal row takes its sub_type from the present path row.
                                // The continue that follows leaves the document's other content
                                // kinds unchanged.
                                dbc.Insert(dc);
                                continue;
                            }
                        }
                    }

                    // Content kinds from order up to, but not including, rfa use the same
                    // three-way rule as the scene loop. sub_type is carried over from whichever
                    // side supplied the row.
                    for (int i = (int)DocumentContentType.order; i < (int)DocumentContentType.rfa; ++i)
                    {
                        var cur_res = queryViewDocumentContent(doc.id, (DocumentContentType)i, null);
                        var rev_res = queryViewDocumentContent(doc.id, (DocumentContentType)i, rev);
                        if (rev_res == null || rev_res.location == null)
                        {
                            if (cur_res != null && cur_res.location != null)
                            {
                                ralveto.db.DocumentContent dc = new ralveto.db.DocumentContent() {
                                    uuid = System.Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_id = doc.id,
                                    type = (DocumentContentType)i,
                                    sub_type = cur_res.sub_type
                                };
                                // A removal row copies the present sub_type but leaves location
                                // unset.
                                dbc.Insert(dc);
                                continue;
                            }
                            continue;
                        }

                        // Equal project_revision_id means both reads reach the same stored row, so
                        // writing again would add nothing.
                        if (cur_res != null && cur_res.project_revision_id == rev_res.project_revision_id)
                            continue;

                        ralveto.db.DocumentContent dc2 = new ralveto.db.DocumentContent() {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            document_id = doc.id,
                            type = (DocumentContentType)i,
                            sub_type = rev_res.sub_type,
                            location = rev_res.location
                        };
                        dbc.Insert(dc2);
                    }
                }

                // Parts differ from documents in one way. A part whose path is absent in rev never
                // reaches its content loop, whether or not a removal row is written for it.
                foreach (db.DocumentPart part in dbc.Table<ralveto.db.DocumentPart>())
                {
                    var path_res = queryViewDocumentPartContent(part.id, DocumentContentType.path, rev);
                    if (path_res == null || path_res.location == null)
                    {
                        // `rev_res` here is the current path, read with a null revision, despite
                        // its name.
                        var rev_res = queryViewDocumentPartContent(part.id, DocumentContentType.path, null);
                        if (rev_res != null && rev_res.location != null)
                        {
                            ralveto.db.DocumentPartContent dc = new ralveto.db.DocumentPartContent()
                            {
                                uuid = System.Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                document_part_id = part.id,
                                type = DocumentContentType.path,
                                sub_type = rev_res.sub_type
                            };
                            dbc.Insert(dc);
                            continue;
                        }
                        continue;
                    }

                    // Uses the same order-to-rfa rule as for documents, keyed by `part.id` and
                    // written as DocumentPartContent rows.
                    for(int i = (int)DocumentContentType.order; i < (int)DocumentContentType.rfa; ++i)
                    {
                        var cur_res = queryViewDocumentPartContent(part.id, (DocumentContentType)i, null);
                        var rev_res = queryViewDocumentPartContent(part.id, (DocumentContentType)i, rev);
                        if (rev_res == null || rev_res.location == null)
                        {
                            if (cur_res != null && cur_res.location != null)
                            {
                                ralveto.db.DocumentPartContent dc = new ralveto.db.DocumentPartContent() {
                                    uuid = System.Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_part_id = part.id,
                                    type = (DocumentContentType)i,
                                    sub_type = cur_res.sub_type
                                };
                                dbc.Insert(dc);
                                continue;
                            }
                            continue;
                        }

                        if (cur_res != null && cur_res.project_revision_id == rev_res.project_revision_id)
                            continue;

                        ralveto.db.DocumentPartContent dc2 = new ralveto.db.DocumentPartContent() {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            document_part_id = part.id,
                            type = (DocumentContentType)i,
                            sub_type = rev_res.sub_type,
                            location = rev_res.location
                        };

                        // The copied part content keeps rev's sub_type and location under
                        // `cur.id`.
                        dbc.Insert(dc2);
                    }
                }
                // Ok is returned once all passes finish. The two error results above both arise
                // before the viewpoint step.
                return ResultInfo.Ok;
            });
        }

        /**
         * コンテンツを別プロジェクトからコピーする（カメラプレイスデータとか）
         */
        public ResultInfo Copy(Project from, int rev_number, ProjectBranchType fromType) {
            // `from_rev` is read from the source connection before either transaction starts.
            // First() throws when that branch type has no revision with this number. Unlike
            // Rollback, the branch is not limited to main.
            ralveto.db.ProjectRev from_rev = from.sqliteConnection.Table<ProjectRev>().Where(row => row.branch_type == fromType && row.number == rev_number).First();

            // 現在のコンテンツ情報をリストアップしなおす
            var copy_contents = new List<IContent>();
            // Runs inside a rollback transaction on the source and gathers IContent objects into
            // `copy_contents`. It takes scene contents from movie up to scene_point_light. For
            // document types from ads up to s57 and part types from cad up to max, it takes every
            // content kind from order up to rfa, for each item whose path has a location.
            from.try_transaction_rollback((dbc) =>
            {
                for (int i = (int)ContentType.movie; i < (int)ContentType.scene_point_light; ++i) {
                    // 現在のリビジョンベースでちぇっくする
                    var from_res = from.queryContent((ContentType)i, from_rev);
                    // Only rows with a location become objects. A null from createContent is
                    // dropped without stopping the pass.
                    if(from_res != null && from_res.location != null)
                    {
                        var c = from.createContent(from_res.content_id, (ContentType)i, from_res.location, from_res.project_revision_id, null);
                        if(c != null)
                            copy_contents.Add(c);
                    }
                }

                for(int i = (int)DocumentType.ads; i < (int)DocumentType.s57; ++i)
                {
                    // queryDocuments filters by path, so a document whose path has no location at
                    // `from_rev` contributes none of its other content kinds.
                    var from_list = from.queryDocuments((DocumentType)i, DocumentContentType.path, from_rev);
                    if (from_list == null) continue;
                    foreach (var s in from_list)
                    {
                        if (s.location == null) continue;
                        for(int x = (int)DocumentContentType.order; x < (int)DocumentContentType.rfa; ++x)
                        {
                            var from_res = from.queryDocumentContent(s.id, (DocumentContentType)x, from_rev);
                            if (from_res == null || from_res.location == null) continue;
                            var c = from.createDocumentContent(from_res.content_id, (DocumentType)i, (DocumentContentType)x, from_res.sub_type, from_res.location, from_res.project_revision_id);
                            if(c != null)
                                copy_contents.Add(c);
                        }
                    }
                }

                for (int i = (int)DocumentPartType.cad; i < (int)DocumentPartType.max; ++i) {
                    // Parts are listed by part type rather than per document, and their contents
                    // are then read by part_id.
                    var from_list = from.queryDocumentParts((DocumentPartType)i, DocumentContentType.path, from_rev);
                    if (from_list == null) continue;
                    foreach (var part in from_list) {
                        if (part.location == null) continue;
                        for (int x = (int)DocumentContentType.order; x < (int)DocumentContentType.rfa; ++x) {
                            var from_res = from.queryDocumentPartContent(part.part_id, (DocumentContentType)x, from_rev);
                            if (from_res == null || from_res.location == null) continue;
                            var c = from.createDocumentPartContent(from_res.content_id, (DocumentPartType)i, (DocumentContentType)x, from_res.sub_type, from_res.location, from_res.project_revision_id);
                            if(c != null)
                                copy_contents.Add(c);
                        }
                    }
                }
                return ResultInfo.Ok;
            });

            // The source transaction is nested inside the target transaction, which commits. A
            // failure in either one discards both before anything is kept.
            var ret = this.try_transaction_commit((dbc) =>
            {
                // Inside this block, `dbc` writes to this project and `from_dbc` reads the source.
                // `from_rev` was fixed before either transaction began.
                return from.try_transaction_rollback((from_dbc) =>
                {
                    // ブランチ削除
                    if (this.DeleteBranch(cur, false) == false)
                        return new ResultInfo(Result.SQLError);

                    // viewpoint
                    if (!string.Equals(cur.home_viewpoint_uuid, from_rev.home_viewpoint_uuid))
                    {
                        // This is the same viewpoint step as in Rollback, taking the uuid from
                        // `from_rev`. No early return follows here, so every pass below runs even
                        // when the two sides already match.
                        ProjectRev upd_rev = dbc.Table<ProjectRev>().Where(row => row.id == cur.id).First();
                        cur.home_viewpoint_uuid = from_rev.home_viewpoint_uuid;
                        upd_rev.home_viewpoint_uuid = from_rev.home_viewpoint_uuid;
                        dbc.Update(upd_rev);
                    }

                    // v_scene_definition
                    ralveto.db.Responce cur_place_definition = this.queryContent(ContentType.v_scene_definition, null);
                    // `cur_place_definition` is this project's present scene definition, and
                    // `rev_responce` is the source's at `from_rev`. Because the rows belong to two
                    // projects, contents from here on are matched by location through
                    // Utils.IsEquals instead of project_revision_id.
                    ralveto.db.Responce rev_responce = from.queryContent(ContentType.v_scene_definition, from_rev);
                    if (rev_responce == null || rev_responce.location == null)
                    {
                        if (cur_place_definition != null && cur_place_definition.location != null)
                        {
                            ralveto.db.Content content = new ralveto.db.Content()
                            {
                                uuid = System.Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                content_type = ContentType.v_scene_definition
                            };
                            dbc.Insert(content);
                        }
                    }
                    else
                    {
                        for (int i = (int)ContentType.movie; i < (int)ContentType.v_scene_definition; ++i)
                        {
                            rev_responce = from.queryContent((ContentType)i, from_rev);
                            if (rev_responce == null) continue;

                            var cur_responce = this.queryContent((ContentType)i, null);
                            // A type is written when the branch lacks it or holds a different
                            // location. As in Rollback, a type missing from the source gets no
                            // removal row in this range.
                            if (cur_responce == null || !Utils.IsEquals(rev_responce.location, cur_responce.location))
                            {
                                ralveto.db.Content content = new ralveto.db.Content() {
                                    uuid = System.Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    content_type = (ContentType)i,
                                    location = rev_responce.location
                                };
                                dbc.Insert(content);
                            }
                        }
                    }


                    // This is the same three-way rule as Rollback's scene loop, with location
                    // equality replacing the project_revision_id test.
                    for (int i = (int)ContentType.scene_plane_top; i < (int)ContentType.scene_point_light; ++i)
                    {
                        var cur_responce = this.queryContent((ContentType)i, null);
                        var revision_responce = from.queryContent((ContentType)i, from_rev);
                        if (revision_responce == null || revision_responce.location == null)
                        {
                            if (cur_responce != null && cur_responce.location != null)
                            {
                                ralveto.db.Content content = new ralveto.db.Content()
                                {
                                    uuid = System.Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    content_type = (ContentType)i
                                };
                                dbc.Insert(content);
                            }
                            continue;
                        }

                        // Example: both sides report an equal location even though they were
                        // written in unrelated revisions, so nothing is inserted. A different or
                        // missing location here gives a new row holding the source's location.
                        if (cur_responce != null && Utils.IsEquals(revision_responce.location, cur_responce.location)) continue;

                        ralveto.db.Content regist_content = new ralveto.db.Content() {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            content_type = (ContentType)i,
                            location = revision_responce.location
                        };
                        dbc.Insert(regist_content);
                    }

                    foreach (db.Document doc in dbc.Table<ralveto.db.Document>())
                    {
                        // A document that is not cad gets a path-removal row here when it has a
                        // path and the source, by external_uuid, has none. The second pass
                        // updates the contents of documents still in the source.
                        if(doc.type != DocumentType.cad)
                        {// cad 以外ならパスあるかチェックする
                            var cur_res = this.queryDocumentContent(doc.id, DocumentContentType.path, null);
                            var from_path = from.queryDocumentContentExternal(doc.external_uuid, DocumentContentType.path, null);
                            if(cur_res != null && cur_res.location != null && (from_path == null || from_path.location == null))
                            {
                                ralveto.db.DocumentContent dc = new ralveto.db.DocumentContent() {
                                    uuid = System.Guid.NewGuid().ToString("N"),
                                    project_revision_id = cur.id,
                                    document_id = doc.id,
                                    type = DocumentContentType.path,
                                    sub_type = cur_res.sub_type
                                };
                                dbc.Insert(dc);
                            }
                            continue;
                        }

                        // 外部UUIDでみる
                        var qres = from.queryDocumentContentExternal(doc.external_uuid, DocumentContentType.path, null);
                        if(qres != null && qres.location != null)
                        {// あり
                            continue;
                        }

                        // なしパス
                        var cur_res2 = this.queryDocumentContent(doc.id, DocumentContentType.path, null);
                        // With no path in the source and none here either, there is nothing to
                        // remove.
                        if (cur_res2 == null || cur_res2.location == null)
                            continue;

                        // あイテムを生成する
                        ralveto.db.DocumentContent dc2 = new ralveto.db.DocumentContent() {
                            uuid = System.Guid.NewGuid().ToString("N"),
                            project_revision_id = cur.id,
                            document_id = doc.id,
                            type = DocumentContentType.path,
                            sub_type = cur_res2.sub_type
                        };
                        // The document's path is written with no location. Each of its parts that
                        // has a path location then gets the same kind of row, so the parts read as
                        // removed along with the document.
                        dbc.Insert(dc2);

                        // パーツ
                        var res_list = this.queryDocumentParts(doc.id, DocumentContentType.path, null);
                        if (res_list == null)
                            continue;
                        foreach(var qp in res_list)
                        {
                            if (qp.location == null) continue;
                            ralveto.db.DocumentPartContent dpc = new ralveto.db.DocumentPartContent()
                            {
                                uuid = System.Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                document_part_id = qp.part_id,
                                type = DocumentContentType.path,
                                sub_type = qp.sub_type
                            };
                            dbc.Insert(dpc);
                        }
                    }

                    // Second pass, driven by the source's Document table, so documents that exist
                    // only in this project are not touched here. Each source document is matched
                    // here by external_uuid. When no match exists, it is created with
                    // created_project_revision_id set to `cur.id`.
                    foreach(ralveto.db.Document from_doc in from_dbc.Table<ralveto.db.Document>())
                    {
                        ralveto.db.Document doc = dbc.Table<ralveto.db.Document>().Where(row => row.external_uuid == from_doc.external_uuid).FirstOrDefault();
                        if (doc == null)
                        {
                            doc = new ralveto.db.Document
                            {
                                uuid = System.Guid.NewGuid().ToString("N"),
                                external_uuid = from_doc.external_uuid,
                                type = from_doc.type,
                                created_project_revision_id = cur.id
                            };
                            // `doc.id` is used by every query below, so it must be the id assigned
                            // by this insert.
                            dbc.Insert(doc);
                        }

                        // Content kinds from order up to rfa follow the three-way rule. A removal
                        // row here carries no sub_type, while a copied row takes the source's
                        // sub_type.
                        for(int i = (int)DocumentContentType.order; i < (int)DocumentContentType.rfa; ++i)
                        {
                            var cur_res = this.queryDocumentContent(doc.id, (DocumentContentType)i, null);
                            var rev_res = from.queryDocumentContent(from_doc.id, (DocumentContentType)i, from_rev);
                            if (rev_res == null || rev_res.location == null)
                            {
                                if (cur_res != null && cur_res.location != null)
                                {
                                    ralveto.db.DocumentContent dc = new ralveto.db.DocumentContent()
                                    {
                                        uuid = System.Guid.NewGuid().ToString("N"),
                                        project_revision_id = cur.id,
                                        document_id = doc.id,
                                        type = (DocumentContentType)i
                                    };
                                    dbc.Insert(dc);
                                }
                                continue;
                            }

                            if (cur_res != null && Utils.IsEquals(rev_res.location, cur_res.location))
                                continue;

                            ralveto.db.DocumentContent dc2 = new ralveto.db.DocumentContent() {
                                uuid = System.Guid.NewGuid().ToString("N"),
                                project_revision_id = cur.id,
                                document_id = doc.id,
                                type = (DocumentContentType)i,
                                sub_type = rev_res.sub_type,
                                location = rev_res.location
                            };
                            dbc.Insert(dc2);
                        }

                        {
                            // パーツ
                            var doc_parts = this.queryDocumentParts(doc.id, DocumentContentType.path, null);
                            // First part block. A part of this document that has a path now, but
                            // has no DocumentPart with the same external_uuid under `from_doc` in
                            // the source, gets a path row with no location.
                            if(doc_parts != null)
                            {
                                foreach(var part in doc_parts)
                                {
                                    if(part.location == null) continue;
                                    // The lookup requires the source's own document id together
                                    // with the part's external_uuid. A part filed under a
                                    // different document in the source therefore also counts as
                                    // missing.
                                    if (from_dbc.Table<ralveto.db.DocumentPart>().Where(row => row.document_id == from_doc.id && row.external_uuid == part.part_external_uuid).FirstOrDefault() == null)
                                    {// ない、消されている
                                        ralveto.db.DocumentPartContent dpc = new ralveto.db.DocumentPartContent()
                                        {
                                            uuid = System.Guid.NewGuid().ToString("N"),
                                            project_revision_id = cur.id,
                                            document_part_id = part.part_id,
                                            type = DocumentContentType.path,
                                            sub_type = part.sub_type
                                        };
                                        dbc.Insert(dpc);
                                    }
                                }
                            }
                        }
                        {
                            // あちら側のパーツ
                            var doc_parts = from.queryDocumentParts(from_doc.id, DocumentContentType.path, null);
                            // Second part block. Every part the source lists for `from_doc` is
                            // matched here by document and external_uuid, and created under `doc`
                            // when absent. Its contents are then brought over with the three-way
                            // rule. Unlike the other lists, source parts whose path has no
                            // location are not skipped.
                            if(doc_parts != null)
                            {
                                foreach(var from_part in doc_parts)
                                {
                                    var dbpart = dbc.Table<db.DocumentPart>().Where(row => row.document_id == doc.id && row.external_uuid == from_part.part_external_uuid).FirstOrDefault();
                                    if(dbpart == null)
                                    {
                                        dbpart = new db.DocumentPart()
                                        {
                                            uuid = System.Guid.NewGuid().ToString("N"),
                                            external_uuid = from_part.part_external_uuid,
                                            document_id = doc.id,
                                            type = from_part.document_part_type,
                                            created_project_revision_id = cur.id
                                        };
                                        // A new part records `cur.id` as its creating revision and
                                        // takes its type from the source part. Its fresh id is
                                        // what the content queries below use.
                                        dbc.Insert(dbpart);
                                    }

                                    for (int i = (int)DocumentContentType.order; i < (int)DocumentContentType.rfa; ++i)
                                    {
                                        // `cur_res` is read by this project's part id and
                                        // `rev_res` by the source's part_id, because each side
                                        // keys its rows by its own ids.
                                        var cur_res = this.queryDocumentPartContent(dbpart.id, (DocumentContentType)i, null);
                                        var rev_res = from.queryDocumentPartContent(from_part.part_id, (DocumentContentType)i, from_rev);
                                        if (rev_res == null || rev_res.location == null)
                                        {
                                            if (cur_res != null && cur_res.location != null)
                                            {
                                                ralveto.db.DocumentPartContent dc = new ralveto.db.DocumentPartContent()
                                                {
                                                    uuid = System.Guid.NewGuid().ToString("N"),
                                                    project_revision_id = cur.id,
                                                    document_part_id = dbpart.id,
                                                    type = (DocumentContentType)i,
                                                    sub_type = cur_res.sub_type
                                                };
                                                dbc.Insert(dc);
                                            }
                                            continue;
                                        }

                                        if (cur_res != null && Utils.IsEquals(rev_res.location, cur_res.location))
                                            continue;

                                        ralveto.db.DocumentPartContent dc2 = new ralveto.db.DocumentPartContent() {
                                            uuid = System.Guid.NewGuid().ToString("N"),
                                            project_revision_id = cur.id,
                                            document_part_id = dbpart.id,
                                            type = (DocumentContentType)i,
                                            sub_type = rev_res.sub_type,
                                            location = rev_res.location
                                        };

                                        dbc.Insert(dc2);
                                    }
                                }
                            }
                        }
                    }

                    // Ok is reached only after both passes. The one error result inside this block
                    // comes from DeleteBranch.
                    return ResultInfo.Ok;
                });
            });

            return ret;
        }
    }
}
