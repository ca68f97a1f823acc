/*
 * Keeps a project revision's stored content in step between files under the project folder and
 * rows in a SQLite database. That content is the thumbnail, tracks, CAD documents with their link
 * trees, editor settings and watermark. Writers first copy payload streams to paths computed from
 * a transient Responce, and delete those files if copying fails. They then insert or update rows
 * in one try_transaction_commit. Most writers refuse to run when CurrentProjectRevIsMain is true.
 * Readers query inside try_transaction_rollback and build Track or Cad objects. Tracks are reused
 * through the documents cache, and the bind3dmap field is built lazily from all CAD links.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ralveto.db;
using vim;

namespace ralveto
{
    public partial class Project : IEnumerable<ProjectEntry>, IDisposable
    {
        /// <summary>
        /// Copies the stream to the preview path of a new thumb content, then in one commit either
        /// points the current revision's existing thumb row at the new file or inserts a new row,
        /// and finally calls do_viewer_branch_changed. A null stream or one over the size limit
        /// gives WrongParameters, a main revision gives SQLError, and any exception while writing
        /// the file gives UnexpectedError.
        /// </summary>
        public ResultInfo Prj4_UpdateTrumb(Stream small_stream, string contentType, bool dispose_stream = true)
        {
            // 64 * 1024 * 1024 = 67,108,864 bytes; the check below is strictly greater, so a
            // stream of exactly this length is accepted.
            const int MAX_Trumb_UploadSize = 64 * 1024 * 1024;
            if (small_stream == null) return new ResultInfo(Result.WrongParameters, null, null);
            // The main revision is never written to; the call returns before any file or row is
            // created.
            if (CurrentProjectRevIsMain()) return new ResultInfo(Result.SQLError, null, null);

            string file_name;
            db.Content content = new db.Content()
            {
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                content_type = ContentType.thumb,
            };
            {
                // Ordinal, case-sensitive comparison: only the exact string "image/jpeg" gets
                // ScreenshotExtension, while anything else, including null or "image/JPEG", gets
                // ".png".
                file_name = System.String.Equals("image/jpeg", contentType) ? (content.uuid + ScreenshotExtension) : (content.uuid + ".png");
                // A one-item location whose file name is built from a fresh GUID, so each call
                // writes to its own file instead of overwriting an earlier thumbnail.
                var il = ItemsLocation.CreateEmpty(1);
                il.items[0].file_name = file_name;
                content.location = ItemsLocation.SerializeToBytes(il);
            }

            // This response is never stored; it only gives Trumb the location and branch folder it
            // needs to resolve the local path before a database row exists.
            var response = new db.Responce()
            {
                location = content.location,
                branch_folder = currentProjectRev.branch_folder,
            };
            var trumb = new Trumb(this, response);

            try
            {
                // Reading Length needs a stream that can report it; if it throws, the catch below
                // turns that into UnexpectedError.
                System.Int64 filesize = small_stream.Length;
                if (filesize > MAX_Trumb_UploadSize)
                {
                    // On this early return the stream is disposed only when dispose_stream is
                    // true, matching the success path further down.
                    if (dispose_stream) small_stream.Dispose();
                    return new ResultInfo(Result.WrongParameters, String.Format("Max upload size = {0}", MAX_Trumb_UploadSize), null);
                }
                // Copy buffer of 4096 * 4 = 16,384 bytes.
                byte[] buffer = new byte[4096 * 4];
                string path = trumb.FullLocalPath(ContentSubtype.Preview, null); ;

                Utils.EnsureDirectory(path);

                // Rewinding makes the whole stream get copied even if the caller left its position
                // at the end after writing it.
                small_stream.Position = 0;
                using (FileStream outStr = File.Create(path))
                {
                    StreamUtils.Copy(small_stream, outStr, buffer);
                }

                if (dispose_stream) small_stream.Dispose();

            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                // Removes a partially written preview so no stray file stays behind; a failing
                // delete is swallowed so the original exception is the one reported.
                try { File.Delete(trumb.FullLocalPath(ContentSubtype.Preview, null)); } catch { }
                return new ResultInfo(Result.UnexpectedError, ex.Message, null);
            }

            // The row is written only after the file exists, so a committed location never points
            // at a file that failed to copy.
            ResultInfo rinfo = try_transaction_commit(dbc =>
            {
                // An existing thumb is overwritten in place only when its row belongs to the
                // current revision. A thumb owned by another revision is left alone and a new row
                // is inserted, so that revision keeps its own thumbnail.
                var old_responce = queryContent(ContentType.thumb, null);
                if (old_responce != null && old_responce.location != null)
                {
                    // First expects the content row the lookup pointed to; it throws if that row
                    // is missing.
                    var old_content = dbc.Table<db.Content>().Where(row => row.id == old_responce.content_id).First();
                    if (old_content.project_revision_id == currentProjectRev.id)
                    {
                        old_content.location = content.location;
                        dbc.Update(old_content);
                        return ResultInfo.Ok;
                    }
                }
                dbc.Insert(content);
                return ResultInfo.Ok;
            });

            // Runs whatever the transaction returned, so the viewer is refreshed even when rinfo
            // is not Ok.
            do_viewer_branch_changed(true);

            return rinfo;
        }
        /// <summary>
        /// Stores the thumbnail as a project property URL rather than as a file and content row.
        /// </summary>
        public ResultInfo Prj4_UpdateTrumbUrl(string url)
        {
            return Prj4_PropSet(ProjectPropType.thumb_url, url);
        }
        /// <summary>
        /// Returns null unless storage is a FolderStorage. Otherwise the local preview wins when
        /// its revision equals the current one, then a non-empty thumb_url property, then a local
        /// preview from another revision, and otherwise null.
        /// </summary>
        public string/*url or filepath*/ Prj4_GetTrumbUrlOrFilePath()
        {
            // The as-cast yields null both for a null storage and for any other storage type, so
            // both return null here.
            if (storage as FolderStorage == null) return null;

            Trumb trumb = Prj4_GetTrumb();
            string filepath = null;

            //локальный:
            if (trumb != null && trumb.IsLocalExist(ContentSubtype.Preview, null))
            {
                filepath = trumb.FullLocalPath(ContentSubtype.Preview, null);
                // A local file from an older revision is not returned yet, but stays in filepath
                // as the last fallback if no URL is set.
                bool local_if_actual = trumb.revision_id == currentProjectRev.id;
                if (local_if_actual) return filepath;
            }

            //URL:
            string url = Prj4_PropAsString(ProjectPropType.thumb_url);
            if (!String.IsNullOrEmpty(url)) return url;

            // Null when there is neither a local preview nor a URL.
            return filepath;
        }
        /// <summary>
        /// Lists tracks visible in the current revision. A cached Track is reused by external_uuid;
        /// otherwise a new one is built and cached only if its body content has a location. The
        /// transaction is rolled back, so nothing is written to the database.
        /// </summary>
        public List<Track> GetTracks()
        {
            List<Track> lst = new List<Track>();
            // Prepares memDB's document view for the current revision before the view queries
            // below run.
            memDB.MakeViewDocumentContent(currentProjectRev);

            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_path_List = queryViewDocuments(DocumentType.track, DocumentContentType.path);
                if (responce_path_List != null)
                {
                    foreach (var responce_path in responce_path_List)
                    {
                        if (responce_path.location != null)
                        {
                            // A cached document is returned as-is; its body response is not looked
                            // up again.
                            var doc = documentsCacheGet(responce_path.external_uuid);
                            if (doc != null)
                            {
                                lst.Add(doc as Track);
                            }
                            else
                            {
                                var track = new Track(this, responce_path);
                                var responce_body = queryViewDocumentContent(track.id, DocumentContentType.body);
                                // A track whose body has no location is neither listed nor cached,
                                // so the next call queries it again.
                                if (responce_body != null && responce_body.location != null)
                                {
                                    track.body_responce = responce_body;
                                    lst.Add(track);
                                    documentsCacheAdd(responce_path.external_uuid, track, false);
                                }
                            }
                        }
                    }
                }

                return ResultInfo.Ok;
            });

            return lst;
        }
        /// <summary>
        /// Without a revision, the cache is checked first and a found track is cached. With an
        /// explicit revision, the cache is neither read nor written, so a track from another
        /// revision never replaces the cached one for the current revision. Returns null when the
        /// path or body content is missing.
        /// </summary>
        public Track Prj4_GetTrack(string external_uuid, ProjectRev revision = null)
        {
            ProjectRev _revision = currentProjectRev;

            //если не задана ревизия, то пробуем взять из кэша:
            if (revision == null)
            {
                var doc = documentsCacheGet(external_uuid);
                if (doc != null) return doc as Track;
            }
            else
            {
                _revision = revision; //cache bypass
            }

            Track track = null;
            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_path = queryDocumentContentExternal(external_uuid, DocumentContentType.path, _revision);
                // Missing path content ends the lambda with track still null.
                if (responce_path == null || responce_path.location == null) return ResultInfo.Ok;

                track = new Track(this, responce_path);
                var responce_body = queryDocumentContent(track.id, DocumentContentType.body, _revision);
                if (responce_body != null && responce_body.location != null)
                {
                    track.body_responce = responce_body;
                    //cache push:
                    if (revision == null) documentsCacheAdd(external_uuid, track, false); //cache push
                }
                else
                {
                    // A path without a usable body is treated like a missing track.
                    track = null;
                }
                return ResultInfo.Ok;
            });

            return track;
        }
        /// <summary>
        /// Needs a non-empty title plus track and preview streams; the sound stream is optional.
        /// The streams are written to disk, then document, path and body rows are inserted in one
        /// commit and the new track is cached. Each written stream is disposed by its using block.
        /// Returns false on bad input, main revision or a file error, otherwise rinfo.IsOk.
        /// </summary>
        public bool Prj4_AddTrack(string title, MemoryStream stream, MemoryStream small_stream, MemoryStream sound_stream)
        {
            //check parameters:
            if (System.String.IsNullOrEmpty(title) || stream == null || small_stream == null) return false;
            // The duration and first frame are read from the track stream before the revision
            // check; the stream is rewound again before it is copied.
            var durationMS = tryGetTrackDuration(stream, out string firstFrame);
            if (CurrentProjectRevIsMain()) return false;

            // build content:
            var doc = new db.Document()
            {
                uuid = Guid.NewGuid().ToString("N"),
                external_uuid = Guid.NewGuid().ToString("N"),
                type = DocumentType.track,
                created_project_revision_id = currentProjectRev.id,
            };
            // The path content stores the title as its only item.
            var path_content = new db.DocumentContent()
            {
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                type = DocumentContentType.path,
                location = PathLocation.SerializeToBytes(new PathLocation() { items = new List<string>(1) { title } }),
            };
            var body_content = new db.DocumentContent()
            {
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                type = DocumentContentType.body,
            };
            // The body file name is the body content's uuid. The item list holds two entries when
            // sound_stream is null and three otherwise, the same count as the files written below.
            var trackLoc = new TrackLocation()
            {
                file_name = body_content.uuid,
                durationMS = durationMS,
                firstFrame = firstFrame,
                items = ItemLocation.CreateEmptyList(sound_stream == null ? 2 : 3),
            };
            body_content.location = TrackLocation.SerializeToBytes(trackLoc);

            // A transient response lets TrackContent compute the target paths before any row
            // exists.
            var response = new db.Responce()
            {
                location = body_content.location,
                branch_folder = currentProjectRev.branch_folder,
            };
            var trackContent = new TrackContent(this, response);

            try
            {
                byte[] buffer = new byte[4096 * 4];

                // файл трека
                string path = trackContent.FullLocalPath(ContentSubtype.Track, null);
                Utils.EnsureDirectory(path);

                // The using block disposes the caller's stream once it has been copied.
                using (stream)
                {
                    stream.Position = 0;
                    using (FileStream outStr = File.Create(path))
                    {
                        StreamUtils.Copy(stream, outStr, buffer);
                    }
                }

                //  файл трека (превью)
                path = trackContent.FullLocalPath(ContentSubtype.Preview, null);
                Utils.EnsureDirectory(path);

                using (small_stream)
                {
                    small_stream.Position = 0;
                    using (FileStream outStr = File.Create(path))
                    {
                        StreamUtils.Copy(small_stream, outStr, buffer);
                    }
                }

                //  файл трека (звуковая дорожка)
                if (sound_stream != null)
                {
                    path = trackContent.FullLocalPath(ContentSubtype.Sound, null);
                    Utils.EnsureDirectory(path);

                    using (sound_stream)
                    {
                        sound_stream.Position = 0;
                        using (FileStream outStr = File.Create(path))
                        {
                            StreamUtils.Copy(sound_stream, outStr, buffer);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                // A failure can happen at any of the three copies, so every candidate file is
                // deleted. File.Delete does nothing for a path that does not exist, and any other
                // error is swallowed.
                try { File.Delete(trackContent.FullLocalPath(ContentSubtype.Track, null)); } catch { }
                try { File.Delete(trackContent.FullLocalPath(ContentSubtype.Preview, null)); } catch { }
                if (sound_stream != null) try { File.Delete(trackContent.FullLocalPath(ContentSubtype.Sound, null)); } catch { }
                return false;
            }

            // insert parts to database:
            Track track = null;
            // Insert fills doc.id, so the document must go in before its two content rows, which
            // take it as document_id.
            ResultInfo rinfo = try_transaction_commit(dbc =>
            {
                dbc.Insert(doc);
                path_content.document_id = doc.id;
                dbc.Insert(path_content);
                body_content.document_id = doc.id;
                dbc.Insert(body_content);

                // The Track is built from the rows just inserted, read back inside the same
                // transaction.
                db.Responce responce = queryDocumentContent(doc.id, DocumentContentType.path);
                track = new Track(this, responce);
                db.Responce responce_body = queryDocumentContent(track.id, DocumentContentType.body);
                track.body_responce = responce_body;
                return ResultInfo.Ok;
            });

            // Added with true, unlike the reads in this file, which cache with false.
            if (track != null) documentsCacheAdd(doc.external_uuid, track, true);

            return rinfo.IsOk;
        }
        /// <summary>
        /// Maps every node with a non-zero unique_id, across all CAD link trees, to one node,
        /// walking each tree up to depth 99999. Each node's index is set to its link's number, and
        /// for a repeated unique_id the node from the higher-numbered link wins. Example: id 42 in
        /// links numbered 3 and 5 maps to the node from link 5; with equal numbers the first one
        /// seen stays.
        /// </summary>
        Dictionary<ulong, vim.VimedTreeNode> Prj4_GetAllBind3d()
        {
            using (Utils.LogStopwatch.New("Prj4_GetAllBind3d"))
            {
                Dictionary<ulong, vim.VimedTreeNode> lst = new Dictionary<ulong, vim.VimedTreeNode>();

                ResultInfo rinfo = try_transaction_rollback(dbc =>
                {
                    var responce_links = queryDocumentContentAllLinksCads();
                    if (responce_links != null)
                    {
                        Log.Write("num responces = " + responce_links.Count);
                        foreach (var responce in responce_links)
                        {
                            var link_location = LinkLocation.Deserialize(responce.location);
                            if (link_location.root != null)
                                link_location.root.traverseChilds((node) =>
                                {
                                    // This overwrite on every node, not just roots, is what the
                                    // comparison below relies on to choose between duplicates.
                                    node.index = responce.number; // пока не понятно... node.index имеет смысл только для корневых элементов в модели, которые sceneKey и bindKey
                                    if (node.unique_id != 0)
                                    {
                                        vim.VimedTreeNode defnode;
                                        if (lst.TryGetValue(node.unique_id, out defnode))
                                        {
                                            // Strictly greater, so a later link with the same
                                            // number does not replace the first node.
                                            if (node.index > defnode.index) lst[node.unique_id] = node;
                                        }
                                        else
                                        {
                                            lst.Add(node.unique_id, node);
                                            // Logged only on first insertion, not when a duplicate
                                            // replaces an entry.
                                            Log.Write("add node : '{2}' unique_id:{0} source_id:'{1}'       (orig : {3})"
                                                , node.unique_id
                                                , node.source_id
                                                , node.display_name
                                                , node.transform != null ? node.transform.Orig.ToString() : "");
                                        }
                                    }
                                }, 99999);
                        }
                    }
                    return ResultInfo.Ok;
                });

                return lst;
            }
        }
        /// <summary>
        /// Replaces the whole map; nothing here refreshes it except this method.
        /// </summary>
        void Prj4_UpdateAllBind3d()
        {
            bind3dmap = Prj4_GetAllBind3d(); ;
        }
        /// <summary>
        /// A unique_id of 0 returns null without touching the map. The map is built on the first
        /// lookup and reused afterwards, so links added later are not seen until
        /// Prj4_UpdateAllBind3d runs again.
        /// </summary>
        public vim.VimedTreeNode Prj4_GetBind3d(ulong scene_unique_id)
        {
            if (scene_unique_id == 0) return null;
            if (bind3dmap == null) Prj4_UpdateAllBind3d();

            vim.VimedTreeNode vtn = null;
            bind3dmap.TryGetValue(scene_unique_id, out vtn);
            if (vtn == null)
            {
                Log.WriteOnce(10, "Prj4_GetBind3d : node with unique_id={0} not found", scene_unique_id);
            }
            return vtn;
        }

        /// <summary>
        /// True only when at least one CAD has a body and no checked item of any CAD scanned so far
        /// is missing locally. Non-empty items whose cloud_flags include the value-2 bit are
        /// skipped. The first missing item makes the whole result false. With no CAD bodies at all,
        /// the result stays false.
        /// </summary>
        public bool Prj4_IsExistCads()
        {
            bool exist = false;
            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_path_List = queryDocuments(DocumentType.cad, DocumentContentType.path);
                if (responce_path_List != null)
                {
                    foreach (var responce_path in responce_path_List)
                    {
                        if (responce_path.location != null)
                        {
                            var responce_body = queryDocumentContent(responce_path.id, DocumentContentType.body);
                            if (responce_body != null && responce_body.location != null)
                            {
                                exist = true; // Document exists
                                CadContent cc = new CadContent(this, responce_body);
                                // Walks the CAD's item slots by index; empty slots are skipped.
                                int i, num = cc.Pathes();
                                for (i = 0; i < num; i++)
                                {
                                    if (!cc.IsEmpty(i))
                                    {
                                        vim.ItemLocation il = cc.GetLocation(i);
                                        if ((il.cloud_flags & 2) == 0)
                                        {
                                            if (!cc.IsLocalExistByIndex(i, null))
                                            {
                                                // Returning from the lambda stops the scan of all
                                                // remaining items and documents, not only this one.
                                                exist = false; // Subpath of the document does not exist
                                                return ResultInfo.Ok;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }

                return ResultInfo.Ok;
            });

            return exist;
        }
        /// <summary>
        /// Lists the current view's CADs for which IsCloudExist is false.
        /// </summary>
        public List<Cad> Prj4_ListRemovingCadsForBake()
        {
            List<Cad> lst = new List<Cad> { };
            var cads = Prj4_GetCads();
            foreach (var cad in cads)
            {
                if (!cad.IsCloudExist()) lst.Add(cad);
            }
            return lst;
        }
        /// <summary>
        /// Returns null when the path response or its location is missing. Otherwise builds a Cad
        /// and attaches, from the given revision's view, its import-local data and its body,
        /// property, user-property and link responses. Any of these without a location leaves the
        /// matching field unset.
        /// </summary>
        Cad Prj4_CreateCad(Responce path_responce, ProjectRev projectRev = null)
        {
            Cad cad = null;
            if (path_responce != null && path_responce.location != null)
            {
                ResultInfo rinfo = try_transaction_rollback(dbc =>
                {
                    cad = new Cad(this, path_responce);

                    // Import-local data is keyed by document id, and is applied with false as the
                    // second argument.
                    var importLocal = dbc.Table<ImportLocal>().Where(row => row.document_id == cad.id).FirstOrDefault();
                    if (importLocal != null && importLocal.location != null)
                        cad.ImportLocalUpdate(ImportLocalLocation.Deserialize(importLocal.location), false);

                    var responce_body = queryViewDocumentContent(cad.id, DocumentContentType.body, projectRev);
                    if (responce_body != null && responce_body.location != null)
                    {
                        cad.body_responce = responce_body;
                    }

                    var responce_property = queryViewDocumentContent(cad.id, DocumentContentType.property, projectRev);
                    if (responce_property != null && responce_property.location != null)
                    {
                        cad.property_responce = responce_property;
                    }

                    var responce_user_property = queryViewDocumentContent(cad.id, DocumentContentType.user_property, projectRev);
                    if (responce_user_property != null && responce_user_property.location != null)
                    {
                        cad.user_property_responce = responce_user_property;
                    }

                    var responce_link = queryViewDocumentContent(cad.id, DocumentContentType.link, projectRev);
                    if (responce_link != null && responce_link.location != null)
                    {
                        cad.link_responce = responce_link;
                    }

                    return ResultInfo.Ok;
                });
            }
            return cad;
        }
        /// <summary>
        /// Resolves the path content by external UUID; null follows when it is not found, because
        /// Prj4_CreateCad returns null for a null response.
        /// </summary>
        public Cad Prj4_GetCad(string UUID, ProjectRev projectRev = null)
        {
            Cad cad = null;
            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_path = queryDocumentContentExternal(UUID, DocumentContentType.path, projectRev);
                cad = Prj4_CreateCad(responce_path, projectRev);
                return ResultInfo.Ok;
            });
            return cad;
        }
        /// <summary>
        /// Builds one Cad per path response in the view, skipping entries that Prj4_CreateCad
        /// rejects.
        /// </summary>
        public List<Cad> Prj4_GetCads(ProjectRev projectRev = null)
        {
            memDB.MakeViewDocumentContent(currentProjectRev);
            List<Cad> lst = new List<Cad>();

            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_path_List = queryViewDocuments(DocumentType.cad, DocumentContentType.path, projectRev);
                if (responce_path_List != null)
                {
                    foreach (var responce_path in responce_path_List)
                    {
                        var cad = Prj4_CreateCad(responce_path, projectRev);
                        if (cad != null) lst.Add(cad);
                    }
                }
                return ResultInfo.Ok;
            });

            return lst;
        }
        /// <summary>
        /// Flattens every link tree of one document into a map keyed by unique_id, keeping the
        /// first node seen for each id; no id value is filtered out.
        /// </summary>
        public Dictionary<ulong, vim.VimedTreeNode> Prj4_GetCadLinks(int doc_id)
        {
            Dictionary<ulong, vim.VimedTreeNode> lst = new Dictionary<ulong, VimedTreeNode>();
            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_links = queryDocumentContentAllLinks(doc_id, false);
                if (responce_links != null)
                {
                    foreach (var responce_link in responce_links)
                    {
                        var link_location = LinkLocation.Deserialize(responce_link.location);
                        if (link_location.root != null)
                            link_location.root.traverseChilds((n) => { if (!lst.ContainsKey(n.unique_id)) lst.Add(n.unique_id, n); }, 99999);
                    }
                }
                return ResultInfo.Ok;
            });
            return lst;
        }
        /// <summary>
        /// Collects only the root of each link, in query order, skipping null roots and roots whose
        /// unique_id is 0.
        /// </summary>
        public List<VimedTreeNode> Prj4_GetCadRevisions46(int doc_id)
        {
            List<VimedTreeNode> lst = new List<VimedTreeNode>();
            ResultInfo rinfo = try_transaction_rollback(dbc =>
            {
                var responce_links = queryDocumentContentAllLinks(doc_id, false);
                if (responce_links != null)
                {
                    foreach (var responce_link in responce_links)
                    {
                        var link_location = LinkLocation.Deserialize(responce_link.location);
                        if (link_location.root != null && link_location.root.unique_id != 0) lst.Add(link_location.root);
                    }
                }
                return ResultInfo.Ok;
            });
            return lst;
        }
        /// <summary>
        /// Needs a non-empty path and a non-main revision, else returns null. Only the document and
        /// its path content are inserted; no body row is created here. An optional model name is
        /// stored as a single description entry keyed by vim.Constants.ModelName.
        /// </summary>
        public Cad Prj4_AddCad(List<string> path, string model_name = null)
        {
            //check parameters:
            if (path == null || path.Count == 0) return null;
            if (CurrentProjectRevIsMain()) return null;

            //build content:
            var doc = new db.Document()
            {
                uuid = Guid.NewGuid().ToString("N"),
                external_uuid = Guid.NewGuid().ToString("N"),
                type = DocumentType.cad,
                created_project_revision_id = currentProjectRev.id,
            };
            // The caller's list is serialized right away below, so later changes to it do not
            // reach the stored location.
            var path_location = new PathLocation() { items = path };
            if (model_name != null) path_location.desc = new ObjectDescripData() { descriptions = new List<EntryStringString>() { new EntryStringString() { key = vim.Constants.ModelName, value = model_name } } };
            var path_content = new DocumentContent()
            {
                uuid = Guid.NewGuid().ToString("N"),
                project_revision_id = currentProjectRev.id,
                type = DocumentContentType.path,
                location = PathLocation.SerializeToBytes(path_location),
            };

            //insert parts to database:
            Cad cad = null;
            ResultInfo rinfo = try_transaction_commit(dbc =>
            {
                dbc.Insert(doc);
                path_content.document_id = doc.id;
                dbc.Insert(path_content);

                Responce responce = queryDocumentContent(doc.id, DocumentContentType.path);
                cad = new Cad(this, responce);
                return ResultInfo.Ok;
            });

            return cad;
        }
        /// <summary>
        /// Matches a CAD by comparing the first path item with cadName using ordinal string
        /// equality, not by the stored model name. Returns the first match's link roots, or an
        /// empty list when nothing matches, never null.
        /// </summary>
        public List<VimedTreeNode> Prj4_GetRevisionsOfLinksByCadModelName(string cadName)
        {
            List<vim.VimedTreeNode> nodes = null;

            try_transaction_rollback(dbc =>
            {
                var responcePathList = queryDocuments(DocumentType.cad, DocumentContentType.path);
                if (responcePathList == null) return ResultInfo.Ok;

                foreach (var responcePath in responcePathList)
                {
                    if (responcePath == null || responcePath.location == null) continue;
                    int id = responcePath.id;
                    byte[] location = responcePath.location;

                    var pathLocation = PathLocation.Deserialize(location);
                    if (pathLocation.items[0] == cadName)
                    {
                        nodes = GetLinksForCad(id);
                        break;
                    }
                }

                return ResultInfo.Ok;
            });

            return nodes != null ? nodes : new List<vim.VimedTreeNode>();
        }
        /// <summary>
        /// One inner list per CAD with a path location, in query order; a CAD without links
        /// contributes an empty list.
        /// </summary>
        public List<List<vim.VimedTreeNode>> Prj4_GetRevisionsOfLinksByCads()
        {
            List<List<vim.VimedTreeNode>> nodesByCads = new List<List<vim.VimedTreeNode>>();

            try_transaction_rollback(dbc =>
            {
                var responcePathList = queryDocuments(DocumentType.cad, DocumentContentType.path);
                if (responcePathList == null) return ResultInfo.Ok;

                foreach (var responcePath in responcePathList)
                {
                    if (responcePath == null || responcePath.location == null) continue;

                    nodesByCads.Add(GetLinksForCad(responcePath.id));
                }

                return ResultInfo.Ok;
            });

            return nodesByCads;
        }
        /// <summary>
        /// Reads all link contents of a document, skips those without a location and collects each
        /// deserialized root in order.
        /// </summary>
        private List<vim.VimedTreeNode> GetLinksForCad(int docId)
        {
            var revisions = new List<vim.VimedTreeNode>();
            //get new document to get the newest version
            var responceLinkList = queryDocumentContentAllLinks(docId, true);

            if (responceLinkList != null)
                foreach (var responceLink in responceLinkList)
                {
                    if (responceLink.location == null) continue;

                    revisions.Add(LinkLocation.Deserialize(responceLink.location).root);
                }

            return revisions;
        }

        /// <summary>
        /// Writes the JSON to a new file under .project in the branch folder, updates the watermark
        /// from the settings, then records the file location. The commit returns NoChanges for an
        /// identical location, updates a row owned by the current revision, or inserts a new one.
        /// opEditorSettingsChanged runs only when rinfo.IsSucceeded.
        /// </summary>
        public bool Prj4_UpdateEditorSceneSettingsJson(LitJson.JsonData jData)
        {
            ////validate parameters:
            if (CurrentProjectRevIsMain()) return false;

            ////create db content:
            //здесь мы предварительно кладем json во временный файл, и создаем ссылку на файл, чтобы в цикле не дублировать типовой код не относящийся к json.

            string file_name;
            string branchFolder;
            {
                // Uses a fresh GUID in its default hyphenated form, so each call writes to a new
                // file.
                file_name = ".project/" + Guid.NewGuid().ToString();
                branchFolder = Prj4_FolderPath();
                // With an empty branch_folder the file goes straight under the project folder.
                if (!String.IsNullOrEmpty(currentProjectRev.branch_folder)) branchFolder = System.IO.Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);
                try
                {
                    string jsonString = LitJson.JsonMapper.ToJson(jData);
                    var destPath = System.IO.Path.Combine(branchFolder, file_name);
                    Utils.EnsureDirectory(destPath);
                    using (var destFile = System.IO.File.CreateText(destPath))
                    {
                        destFile.Write(jsonString);
                        destFile.Flush();
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is logged and nothing is saved to the database.
                    Log.Write("ERROR at Prj4_UpdateEditorSceneSettingsJson : [{0}]", ex.Message);
                    return false;
                }
            }

            // The location is built only after the file has been written successfully.
            vim.ItemLocation il = Utils.LocalItemLocation(file_name, branchFolder, null);

            db.Content db_settings = new db.Content()
            {
                uuid = Guid.NewGuid().ToString("N"),
                content_type = ContentType.e_settings,
                project_revision_id = currentProjectRev.id,
                location = ItemLocation.SerializeToBytes(il),
            };

            string watermarkPath = null;
                // A watermark path is read only when the entry under SettingsFileName has
                // watermarkEnabled set to true; otherwise watermarkPath stays null.
                if (jData.TryGetValue(SettingsFileName, out var jsonWatermarkProp))
                {
                    if (jsonWatermarkProp.TryGetValue("watermarkEnabled", out bool bval) && bval)
                        jsonWatermarkProp.TryGetValue("watermarkPath", out watermarkPath);
                }

            // Runs before the settings transaction, and its result is ignored, so a watermark
            // failure does not stop the settings from being saved.
            Prj4_UpdateWatermark(watermarkPath);

            ResultInfo rinfo = try_transaction_commit(dbc =>
            {
                var old_responce = queryContent(ContentType.e_settings, null);
                if (old_responce != null)
                {
                    var old_content = dbc.Table<db.Content>().Where(row => row.id == old_responce.content_id).First();
                    // Compares the serialized location bytes; equal bytes mean the row is left
                    // alone and NoChanges is returned.
                    if (Utils.IsEquals(old_content.location, db_settings.location))
                    {
                        Log.Write("Update e_settings : NoChanges");
                        return new ResultInfo(Result.NoChanges, null, null);
                    }
                    // A settings row from another revision is kept as is, and the insert below
                    // gives the current revision its own row.
                    if (old_responce.project_revision_id == currentProjectRev.id)
                    {
                        old_content.location = db_settings.location;
                        dbc.Update(old_content);
                        return ResultInfo.Ok;
                    }
                }
                dbc.Insert(db_settings);
                return ResultInfo.Ok;
            });

            if (rinfo.IsSucceeded) opEditorSettingsChanged(true);

            return rinfo.IsSucceeded;
        }
        /// <summary>
        /// Inserts a content row on the caller's connection, with cloud_flag OR-ed into the item's
        /// flags. It does not check for an existing row or the main revision, so two calls create
        /// two rows.
        /// </summary>
        public static void saveContent(ContentType type, SQLite.SQLiteConnection dbc, int project4_revision_id, int cloud_flag, string branchFolder, string fileName )
        {
            vim.ItemLocation il = Utils.LocalItemLocation(fileName, branchFolder, null);
            il.cloud_flags |= cloud_flag;

            db.Content db_content = new db.Content()
            {
                uuid = Guid.NewGuid().ToString("N"),
                content_type = type,
                location = ItemLocation.SerializeToBytes(il),
                project_revision_id = project4_revision_id,
            };
            dbc.Insert(db_content);
            Log.Write("insertContent '{0}'", type);
            Log.Write("              '{0}'", il.file_name);
        }
        /// <summary>
        /// Three input modes: a given fileName is recorded as it is, without copying. With only a
        /// path, the file is copied to a new .project name. With both empty, no file is involved.
        /// The row is then handled as in the settings update: NoChanges for an identical location,
        /// update for a row owned by the current revision, otherwise insert.
        /// </summary>
        public bool Prj4_UpdateContent(string fileName/*in .project folder*/, string path/*important file*/, ContentType type)
        {
            //validate parameters:
            if (CurrentProjectRevIsMain()) return false;

            //create db content:
            string branchFolder = Prj4_FolderPath();
            // The branch folder is joined in only when some input is given; with both inputs
            // empty, the project folder is used as is.
            if (!String.IsNullOrEmpty(path) || !String.IsNullOrEmpty(fileName))
            {
                if (!String.IsNullOrEmpty(currentProjectRev.branch_folder)) branchFolder = System.IO.Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);
                if (String.IsNullOrEmpty(fileName))
                {
                    fileName = ".project/" + Guid.NewGuid().ToString();

                    try
                    {
                        var destPath = System.IO.Path.Combine(branchFolder, fileName);
                        Utils.EnsureDirectory(destPath);
                        // Overwrite is allowed, though the GUID-based destination name is new on
                        // every call.
                        System.IO.File.Copy(path, destPath, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("ERROR at Prj4_UpdateContent[{1}] : [{0}]", ex.Message, type);
                        return false;
                    }
                }
            }

            vim.ItemLocation il = Utils.LocalItemLocation(fileName, branchFolder, path);

            db.Content db_settings = new db.Content()
            {
                uuid = Guid.NewGuid().ToString("N"),
                content_type = type,
                project_revision_id = currentProjectRev.id,
                location = ItemLocation.SerializeToBytes(il),
            };

            ResultInfo rinfo = try_transaction_commit(dbc =>
            {
                var old_responce = queryContent(type, null);
                if (old_responce != null)
                {
                    var old_content = dbc.Table<db.Content>().Where(row => row.id == old_responce.content_id).First();
                    if (Utils.IsEquals(old_content.location, db_settings.location)) return new ResultInfo(Result.NoChanges, null, null);
                    if (old_responce.project_revision_id == currentProjectRev.id)
                    {
                        old_content.location = db_settings.location;
                        dbc.Update(old_content);
                        Log.Write("updateContent '{0}'", type);
                        Log.Write("              '{0}'", il.file_name);
                        return ResultInfo.Ok;
                    }
                }
                // Only on the insert path: an item without a file name is stored with a null
                // location.
                if (String.IsNullOrEmpty(il.file_name)) db_settings.location = null;
                dbc.Insert(db_settings);
                Log.Write("insertContent '{0}'", type);
                Log.Write("              '{0}'", il.file_name);
                return ResultInfo.Ok;
            });

            return rinfo.IsSucceeded;
        }
        /// <summary>
        /// A watermark is stored in path-only mode; a null path goes down the both-empty branch of
        /// Prj4_UpdateContent.
        /// </summary>
        public bool Prj4_UpdateWatermark(string path)
        {
            return Prj4_UpdateContent(null, path, ContentType.e_watermark);
        }
    }
}
