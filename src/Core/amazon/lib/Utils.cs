/*
 * Loads and saves the editor and viewer state of a revision-controlled project. OpenProject4 opens
 * a project and selects its latest viewer or editor revision, then LoadProjectInfo downloads each
 * CAD's content and walks each CAD's vimed node tree into a ProjectDef of per-scene descriptors
 * with global node indices. The public SaveProjectInfo reverses this: it writes the ProjectDef's
 * scenes back as document content rows in the project's SQLite database, then repacks the viewer
 * scene through saveViewerScene4, convertViewerScene2to4 and convertViewerSceneTo4, and finally
 * reloads the ProjectDef. The repack copies or quantizes mesh and collider data into hash-named
 * blob files and records their locations as Content rows. findMatching pairs the current CAD's
 * nodes with an earlier revision's nodes so per-scene files can be carried over, and small helpers
 * handle '&'-joined login ticket strings and stream copying.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using vim;
using ralveto;
using ralveto.db;
using System.Runtime.InteropServices;

using Path = System.IO.Path;

namespace amazon.lib
{
    public static partial class Utils
    {
        /// <summary>
        /// Consulted by convertViewerSceneTo4 before it repacks an existing viewer folder. It
        /// receives the estimated bytes needed and the drive name, and returning false aborts the
        /// conversion with ERROR_CANCELED. It is called only when it is non-null and the estimated
        /// shortfall exceeds 10 MiB; when it is null, the low-disk check only logs.
        /// </summary>
        public static Func<long, string, bool> LowDiskSpaceWarningHandler;

        public static event Action<string/*sceneMergeParams*/, ProjectDef/*projectDef*/> OnEditorSplitVimed;

        #region viewer project loading

        // prj.reference & progress -> projectDef & node_indices
        public static ResultInfo OpenProject4(ProjectReference projectReference, out ProjectDef projectDef2, ref ralveto.Project prj, ProgressAsyncInterface progress = null, CadMergeData scene_merge_params = null, bool doEdit = false)
        {
            // projectDef and prj42 are locals because a lambda cannot capture out or ref
            // parameters. Both are copied back into projectDef2 and prj after RevisionControl.Try
            // returns, so the caller sees the opened project even when the lambda returned an
            // error result.
            ProjectDef projectDef = null;
            ralveto.Project prj42 = prj;
            // The lambda's ResultInfo becomes ret. Whatever Try does with a thrown exception is
            // decided inside RevisionControl, and this method passes that result through
            // unchanged.
            var ret = RevisionControl.Try(()=>
            {
                // A caller-supplied project is used as it is, keeping its current revision
                // selection. Only when prj is null is the project opened from the reference and
                // positioned on a revision here.
                if(prj42 == null)
                {
                    var file_path = projectReference.FilePath;
                    if(String.IsNullOrEmpty(file_path)) {
                        file_path = ProjectReference.MakeFilePath(projectReference.BucketName);
                    }
                    // A null from TryOpenProject is reported as ERROR_NOT_FOUND. The file_path
                    // computed just above is not passed to this call.
                    prj42 = RevisionControl.TryOpenProject(projectReference, true);

                    if(prj42 == null) {
                        return new ResultInfo(Result.ERROR_NOT_FOUND, "Failed to open project");
                    }

                    // A cleared project is refused with ERROR_CLEARED before any revision is
                    // selected, so the caller has to update it before it can be loaded.
                    if(prj42.IsCleared) {
                        return new ResultInfo(Result.ERROR_CLEARED, "Project cleared. Needs Update");
                    }

                    // The VIEWER branch is tried first, and EDITOR is tried only when the viewer
                    // query returns no positive id. For example, viewer 0 and editor 17 select
                    // revision 17. When neither query returns a positive id, the project stays on
                    // whatever revision it opened with.
                    foreach( var branch_type in new ProjectBranchType[] { ProjectBranchType.VIEWER, ProjectBranchType.EDITOR } ) {
                        var viewer_rev_id = prj42.Prj4_QueryLastRevision(branch_type);
                        if(viewer_rev_id>0) { 
                            prj42.Prj4_SelectRevisonById(viewer_rev_id);
                            break;
                        }
                    }
                }
                // The ERROR_CANCELED test sits beside IsSucceeded so that a cancel result is
                // returned as a failure whatever IsSucceeded reports for it. In both cases
                // projectDef is cleared, so the caller never receives a partly built definition.
                var xa = LoadProjectInfo(prj42, out projectDef, progress, scene_merge_params, doEdit);
                if(!xa.IsSucceeded || xa.res == Result.ERROR_CANCELED) {
                    projectDef = null;
                    Log.Write("LoadProjectInfo returned {0}", xa);
                    return xa;
                }
                // A load that succeeds but yields no definition or no scenes is reported as
                // NeedUpdate with no message, not as Ok.
                if(projectDef == null || projectDef.scenes.Count == 0) {
                    return new ResultInfo(Result.NeedUpdate, null);
                }
                return ResultInfo.Ok;
            }, "OpenProject4");
            prj = prj42;
            projectDef2 = projectDef;
            return ret;
        }

        /// <summary>
        /// For each description row, the key is split at the group delimiter into group and key0,
        /// and key0, group and value are each hashed to a 32-bit id. The three strings are stored
        /// in StringsDictionary through InsertOrReplace, so a repeated string collapses onto one
        /// row per id. A PropertyKeysValues row then links the ids under one 64-bit key shared by
        /// every row of this call. With dbc null the rows are still rewritten in memory and a key
        /// is still returned, but nothing is stored.
        /// </summary>
        private static long insertObjectDescripData(SQLite.SQLiteConnection dbc, ObjectDescripData data)
        {
            // The key is the hash of a fresh GUID string, so every call gets a new key that does
            // not depend on the data it groups.
            long key = (long)vim.Hash.Long(Guid.NewGuid().ToString());
            {
                foreach(var row in data.descriptions) {
                    // A key written as group, delimiter, name yields group and name. Without a
                    // delimiter the whole key becomes key0 and row.group is left as it was, so its
                    // existing value is what gets hashed and stored.
                    var g_sep = row.key.IndexOf(ralveto.Utils.GROUP_DELIMETER);
                    if(g_sep >= 0) {
                        row.key0 = row.key.Substring(g_sep+ralveto.Utils.GROUP_DELIMETER.Length);
                        row.group = row.key.Substring(0, g_sep);
                    } else {
                        row.key0 = row.key;
                    }
                    uint NameId = vim.Hash.Int(row.key0);
                    uint GroupId = vim.Hash.Int(row.group);
                    uint valId = vim.Hash.Int(row.value);
                    if(dbc != null) {
                        dbc.InsertOrReplace(new StringsDictionary { Id = NameId, Value = row.key0 });
                        dbc.InsertOrReplace(new StringsDictionary { Id = GroupId, Value = row.group });
                        dbc.InsertOrReplace(new StringsDictionary { Id = valId, Value = row.value });
                    }

                    // The ids are recomputed with the same hash calls as NameId, GroupId and
                    // valId, so this row points at exactly the dictionary rows written above.
                    var pr = new PropertyKeysValues()
                    {
                        Id = key,
                        GroupKeyId = vim.Hash.Int(row.group),
                        KeyId = vim.Hash.Int(row.key0),
                        ValueId = vim.Hash.Int(row.value),
                    };
                    if(dbc != null) {
                        dbc.Insert(pr);
                    }
                }
            }
            return key;
        }
        private static void setObjectColliderDef(ObjectColliderDef obj, int DB_SceneIndex, long DB_PropsId)
        {
            obj.DB_SceneIndex = DB_SceneIndex;
            obj.DB_PropsId = DB_PropsId;
        }

        /// <summary>
        /// преобразует состояние проекта в 4-м формате
        /// </summary>
        private static ResultInfo getViewerProperties_v4(ralveto.Project prj, ref ItemsLocation locations)
        {
            // locations is reset first so that the NeedUpdate early return leaves the caller
            // holding null. convertViewerScene2to4 checks for null before storing a PROPS slot.
            locations = null;

            List<ralveto.Project.Cad> cads = prj.Prj4_GetCads(null);
            if(cads == null || cads.Count == 0)
                return new ResultInfo(Result.NeedUpdate, null);

            locations = new ItemsLocation
            {
                items = new List<ItemLocation>(),
            };

            using(ralveto.Utils.LogStopwatch.New("getViewerProperties_v4"))
            {
                int cad_i = 0;
                // For every CAD and every property path j, two entries are appended: the property
                // location, then the user-property location. Missing ones are replaced by empty
                // ItemLocation placeholders, so the list stays interleaved with two entries per
                // path. For example, CADs with 3 and 2 property paths give 10 entries (p0, u0, p1,
                // u1, …) before any hierarchy entry.
                foreach(var document in cads) {
                    Log.Write("cad {0} : {1} props", cad_i++, document.property.Pathes());
                    for(int j = 0; j < document.property.Pathes(); j++) {
                        var vl = document.property.GetLocation(j);
                        if(vl==null) {
                            vl = new ItemLocation();
                        }
                        locations.items.Add(vl);

                        ItemLocation up_vl = null;
                        // user_property may be null or have fewer paths than property. Indices
                        // past its end get a placeholder, which keeps the property and
                        // user-property pairing intact.
                        if(document.user_property != null && j < document.user_property.Pathes()) {
                            up_vl = document.user_property.GetLocation(j);
                        }
                        if(up_vl==null) {
                            up_vl = new ItemLocation();
                        }
                        locations.items.Add(up_vl);

                    }
                }
            }
            // When the editor scene settings report collider generation, the hierarchy database
            // under the branch folder is appended last with cloud_flags 1. It is the only entry in
            // this list that is not part of a pair.
            if(prj.Prj4_EditorSceneSettings_IsMakeColls()) {
                // save obj_hierarhy.db
                var hierlocation = ralveto.Utils.UpdateItemLocation(null, ".scene/viewer/obj_hierarhy.db", prj.CurrentBranchFolderPath(), false);
                hierlocation.cloud_flags = 1;
                locations.items.Add(hierlocation);
            }
            return ResultInfo.Ok;
        }

        // convert viewer style to editor style
        private static ResultInfo saveViewerScene4(ralveto.Project prj, bool useLossyCompression)
        {
            // The loop allows one recovery. The first DirectoryNotFoundException copies the main
            // project's .scene/viewer folder into the branch and retries, and a second one, or a
            // missing source folder, ends with ERROR_NOT_FOUND. A FileNotFoundException is logged
            // and treated as success.
            bool copied = false;
            while(true) {
                try {
                    var p4Folder = prj.CurrentBranchFolderPath();
                    Storage p2Stor = null;
                    try {
                        // A missing or unreadable "scene" storage is not fatal. p2Stor stays null
                        // and convertViewerScene2to4 then records only the viewer property
                        // locations. A missing directory is logged as info and any other error as
                        // an error, but both cases continue.
                        p2Stor = FolderStorage.Open(p4Folder, "scene");
                    } catch(Exception _ex) {
                        if(_ex is DirectoryNotFoundException) {
                            Log.Write("INFO: saveViewerScene4.FolderStorage.Open : [{0}]", _ex.Message);
                        } else {
                            Log.WriteError("INFO: saveViewerScene4.FolderStorage.Open", _ex);
                        }
                        p2Stor = null;
                    }

                    // The progress object is local, spans 0 to 1, and is not connected to any
                    // caller-visible progress.
                    return convertViewerScene2to4(prj, p2Stor,
                        p4Folder, prj.sqliteConnection, prj.currentProjectRev.id, new BelbevikProgressArgs("saveViewerScene4", null, 0f, 1f, 1f), useLossyCompression);
                } catch(FileNotFoundException _ex) {
                    Log.Write("INFO: saveViewerScene4 : [{0}]", _ex.ToString());
                    return ResultInfo.Ok;
                } catch(DirectoryNotFoundException dnf_ex) {
                    // The copy source is the main project folder (Prj4_FolderPath) and the
                    // destination is the current branch folder. The two may differ when a branch
                    // has not yet received a viewer scene.
                    var srs_pth = Path.Combine(prj.Prj4_FolderPath(), ".scene/viewer/");
                    var dest_pth = Path.Combine(prj.CurrentBranchFolderPath(), ".scene/viewer/");
                    // copied turns true after one successful directory copy, so a second
                    // DirectoryNotFoundException falls into this error return and the loop cannot
                    // repeat forever.
                    if(copied || !Directory.Exists(srs_pth)) {
                        Log.WriteError("saveViewerScene4", dnf_ex);
                        return new ResultInfo(Result.ERROR_NOT_FOUND, dnf_ex.Message);
                    }
                    if(Directory.Exists(srs_pth)) {
                        try {
                            Log.Write("INFO: copy viewer scene from main to branch");
                            ralveto.Utils.DirectoryCopy(srs_pth, dest_pth, true);
                            copied = true;
                        } catch(Exception __ex) {
                            Log.WriteError("saveViewerScene4.dirCopy", __ex);
                            return new ResultInfo(Result.ERROR_COMMON, __ex.ToString());
                        }
                    }
                    // Re-enters the loop so that FolderStorage.Open and the conversion run again
                    // against the folder just copied into the branch.
                    continue;
                }
            }
        }

        /// <summary>
        /// Collects ItemsLocation lists into a slot array indexed by ContentType, then inserts one
        /// Content row per filled slot for project_revision_id. Without storage, only the viewer
        /// property locations are gathered into the PROPS slot. With storage, the properties are
        /// gathered, prepare44 runs, and convertViewerSceneTo4 repacks the blobs. RESOURCE then
        /// receives the scene definition file, and each new blob is filed under ITEMS, TEXTURES,
        /// TEXTURES_COMPRESSED, TEXTURES_COMPRESSED_PVRTC or LIGHTMAPS according to its pre-rename
        /// name.
        /// </summary>
        private static ResultInfo convertViewerScene2to4(ralveto.Project prj2, Storage p2Storage, string p4Folder, SQLite.SQLiteConnection dbc, int project_revision_id, BelbevikProgressArgs progress, bool useLossyCompression)
        {
            ResultInfo ret = ResultInfo.Ok;
            ItemsLocation locations = null;
            // Seven slots mean every ContentType used as an index below must have a numeric value
            // from 0 to 6; a larger value throws IndexOutOfRangeException inside the catch blocks
            // that follow.
            ItemsLocation[] locArr = new ItemsLocation[7];

            if(p2Storage == null) {
                ret = getViewerProperties_v4(prj2, ref locations);
                if(!ret.IsSucceeded)
                    return ret;

                if(locations != null)
                    locArr[(int)ContentType.PROPS] = locations;
            } else {

                // defe is passed by ref into convertViewerSceneTo4, which replaces its blobs list
                // with the hash-renamed blobs. The loop further down relies on defe.blobs then
                // being parallel to origin_blob_names.
                var defe = p2Storage.sceneDef;

                try {
                    var fullname = Path.Combine(p4Folder, ".scene/viewer/");
                    if(!Directory.Exists(fullname)) Directory.CreateDirectory(fullname);
                } catch(Exception ex) {
                    Log.WriteError("convertViewerScene2to4.createFolder", ex);
                    return new ResultInfo(Result.ERROR_COMMON, ex.ToString());
                }

                string dest_scene_name_def = null;
                ulong dest_scene_hash_def = 0;

                List<string> origin_blob_names = null;

                // prepare viewer properties
                if(locations == null) {
                    // Properties are gathered before any blob file is written, so a failure here
                    // returns without touching the .scene/viewer folder contents.
                    ResultInfo xa = getViewerProperties_v4(prj2, ref locations);
                    if(!xa.IsSucceeded)
                        return xa;
                }

                var cont1 = new ViewerScene44();
                // prepare44 receives the storage cast to FolderStorage, which is null for any
                // other Storage type. Conversion runs only if prepare44 succeeds, and either
                // result ends up in ret.
                ret = cont1.prepare44(prj2, p2Storage as FolderStorage);
                if(ret.IsSucceeded) {
                    ret = convertViewerSceneTo4(p2Storage,
                        ref defe, p4Folder, true, useLossyCompression,
                        ref dest_scene_name_def, out dest_scene_hash_def, out origin_blob_names,
                        progress);
                }

                // Covers conversion errors and the ERROR_CANCELED returned when the low-disk
                // handler declines. No Content rows are written in either case.
                if(!ret.IsSucceeded || ret.res == Result.ERROR_CANCELED) {
                    return ret;
                }

                // update locations
                try {
                    var scene_fullname = Path.Combine(p4Folder, ".scene/viewer/");
                    var new_loc = new ItemsLocation() {
                        items = new List<ItemLocation>(),
                    };
                    {
                        // dest_scene_name_def went in null, so convertViewerSceneTo4 returned a
                        // hash-based file name for the serialized SceneDef. FileInfo.Length throws
                        // FileNotFoundException if that file is absent, and the catch below turns
                        // this into ERROR_COMMON.
                        var loc = new ItemLocation
                        {
                            file_name = dest_scene_name_def,
                            hash = dest_scene_hash_def,
                            cloud_flags = 1,
                            size = new FileInfo(Path.Combine(scene_fullname, dest_scene_name_def)).Length,
                        };
                        new_loc.items.Add(loc);

                        locArr[(int)ContentType.RESOURCE] = new_loc;
                    }

                    if(locations != null) {
                        locArr[(int)ContentType.PROPS] = locations;
                    }

                    // blobs
                    for(int i = 0; i < defe.blobs.Count; ++i) {
                        // Index i addresses both defe.blobs and origin_blob_names, because
                        // convertViewerSceneTo4 fills the two lists in the same loop.
                        var blob = defe.blobs[i];
                        // items
                        ContentType itms_type = ContentType.ITEMS;
                        // The longer prefixes must be tested before "texs" because they also start
                        // with it. For example, "texs_pvrtc0" maps to TEXTURES_COMPRESSED_PVRTC,
                        // "texs3" to TEXTURES, "lights0" to LIGHTMAPS, and anything else, such as
                        // "items2", stays ITEMS.
                        var tmp_name = origin_blob_names[i];
                        if(tmp_name.StartsWith("texs_dxt")) {
                            itms_type = ContentType.TEXTURES_COMPRESSED;
                        } else if(tmp_name.StartsWith("texs_pvrtc")) {
                            itms_type = ContentType.TEXTURES_COMPRESSED_PVRTC;
                        } else if(tmp_name.StartsWith("texs")) {
                            itms_type = ContentType.TEXTURES;
                        } else if(tmp_name.StartsWith("lights")) {
                            itms_type = ContentType.LIGHTMAPS;
                        }

                        // Each content type's list is created the first time a blob of that type
                        // is seen.
                        ItemsLocation itms_loc = locArr[(int)itms_type];
                        if(itms_loc==null) {
                            itms_loc = new ItemsLocation() {
                                items = new List<ItemLocation>(),
                            };
                            locArr[(int)itms_type] = itms_loc;
                        }

                        // A blob file that is missing on disk is recorded with size 0 instead of
                        // raising an error.
                        long file_size = 0;
                        var fileInfo = new FileInfo(Path.Combine(scene_fullname, blob.path));
                        if(fileInfo.Exists) {
                            file_size = fileInfo.Length;
                        }

                        // cloud_flags is 1 only for blobs written in LZMA format. In
                        // convertViewerSceneTo4 those are the items, string-list, sorted-tree and
                        // collider blobs, while texture and lightmap blobs are written as NOZIP.
                        itms_loc.items.Add(new ItemLocation()
                        {
                            file_name = blob.path,
                            hash = blob.hash,
                            cloud_flags = (blob.format == BlobDef.Format.SCENEDEF_VIEWER_BLOB_LZMA)
                                ? 1
                                : 0,
                            size = file_size,
                        });

                    }
                } catch(Exception ex) {
                    Log.WriteError("convertViewerScene2to4.collectLocations", ex);
                    return new ResultInfo(Result.ERROR_COMMON, ex.ToString());
                }
            }
            // The transaction is owned here only when the caller has none open. Otherwise the
            // inserts join the caller's transaction, and the caller decides whether to commit or
            // roll back.
            bool IsInTransaction = dbc.IsInTransaction;
            try {
                if(!IsInTransaction) { dbc.BeginTransaction(); }

                int i_locArr = 0;
                // content_type is the slot index cast back to ContentType, and each row gets a new
                // GUID. Empty slots produce no row.
                for(; i_locArr < locArr.Length; ++i_locArr) {
                    var itms_loc = locArr[i_locArr];
                    if(itms_loc!=null) {
                        var content = new ralveto.db.Content
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            content_type = (ContentType)i_locArr,
                            location = vim.ItemsLocation.SerializeToBytes(itms_loc),
                            project_revision_id = project_revision_id,
                        };
                        dbc.Insert(content);
                    }
                }

                if(!IsInTransaction) dbc.Commit();
            } catch (Exception ex) {
                // A failing Rollback is swallowed so that the original insert exception is the one
                // logged and returned.
                if(!IsInTransaction) { try { dbc.Rollback(); } catch {} }
                Log.WriteError("convertViewerScene2to4.addContentToDB", ex);
                return new ResultInfo(Result.ERROR_COMMON, ex.ToString());
            }

            // Returns the result of the property or conversion step instead of a fresh Ok, so a
            // status carried by that step reaches the caller.
            return ret;
        }

        private static ResultInfo convertViewerSceneTo4(Storage storage, ref SceneDef def, string p4Folder,
            bool saveProperties, bool useLossyCompression,
            ref string definition_file_name, out ulong definition_hash, out List<string> originBlobNames, BelbevikProgressArgs progress)
        {
            // Rewrites def in place and streams every referenced entry from storage into new blob
            // files under .scene/viewer. When useLossyCompression is set, MD1Q LODs and MD1
            // colliders are quantized. Blob files are then renamed to their content hashes, and
            // the updated def is serialized and hashed. The out parameters are set first so every
            // early return leaves them defined.
            definition_hash = 0;
            originBlobNames = null;

            const string prefix_items = "items";
            const string prefix_tex = "texs";
            const string prefix_lights = "lights";
            const string prefix_texDXT = "texs_dxt";
            const string prefix_texPVRTC = "texs_pvrtc";

            // rebuild def to md3
            def.major_version = 1;
            // The def is stamped 1.3 before the format choice below.
            def.minor_version = 3;

            // The lossy defaults target quantized MD3 LODs and MD2 colliders. Without lossy
            // compression the MD1 formats are kept and entries are copied byte for byte.
            var lodDef_format = LodDef.Format.SCENEDEF_MD3;
            var colliderDef_format = ColliderDef.Format.SCENEDEF_MD2_COLLIDER;

            // unpack if needed
            if(!useLossyCompression) {
                lodDef_format = LodDef.Format.SCENEDEF_MD1Q;
                colliderDef_format = ColliderDef.Format.SCENEDEF_MD1_COLLIDER;
                if(def.major_version == 1 && def.minor_version == 1) {
                    def.minor_version = 0;
                }
            }

            // A blob is closed and a new one started once its position passes the threshold after
            // an entry is written, so a blob can exceed the threshold by one entry. For example,
            // an items blob at 69 MiB that receives a 5 MiB LOD reaches 74 MiB and then rolls
            // over. Textures and lightmaps roll over at 10 MiB, items and colliders at 70 MiB.
            long texMinChunkSize = 10 * (1L << 20);// 10Mb
            long minChunkSize = 70 * (1L << 20);// 70Mb min reserve
            long maxCollChunkSize = 70 * (1L << 20);

            List<BlobDef> blobs = new List<BlobDef>();

            string BlobsPathPrefix = Path.Combine(p4Folder, ".scene/viewer/");
            // One 16 KiB buffer is shared by every copy, conversion and hash call in this method.
            byte[] buff = new byte[1024 * 16];
            FileStream fs = null;
            string blobName;
            int blob_index = 0;
            // Items blobs get the LZMA format. Texture and lightmap blobs pass a literal false and
            // are written as NOZIP.
            bool cloud_compress_outgoing_blobs = true;
       

            try {
                if(!Directory.Exists(BlobsPathPrefix)) {
                    Directory.CreateDirectory(BlobsPathPrefix);
                } else {
                    try {
                        // The requirement is 1.5 times the current folder size. For example, a 400
                        // MiB folder needs 600 MiB; with 550 MiB free the shortfall is 50 MiB,
                        // which is over 10 MiB, so the handler is asked. Any exception while
                        // measuring is swallowed and conversion goes ahead.
                        var requiredSize = ralveto.Utils.DirectorySize(BlobsPathPrefix, "", true);
                        var driveInfo = new DriveInfo(BlobsPathPrefix);
                        var avail = driveInfo.AvailableFreeSpace;
                        requiredSize = (3 * requiredSize) / 2;
                        var minimal = requiredSize - avail;
                        Log.Write("{1} available on {2}, needed size : {0}", requiredSize.ToSizeString(), avail.ToMBString(), driveInfo.Name);
                        if(LowDiskSpaceWarningHandler != null && minimal > 10 * (1L << 20)) {
                            // lowDiskSpace need more info
                            Log.Write("Possible low disk space.");
                            if(!LowDiskSpaceWarningHandler(requiredSize, driveInfo.Name)) {
                                return new ResultInfo(Result.ERROR_CANCELED);
                            }
                            Log.Write("after freeing : {0} available on {1}", avail.ToMBString(), driveInfo.Name);
                        }
                    } catch {}
                }
                // Progress moves through fixed milestones (0, 0.2, 0.25, 0.3, 0.4, 0.5, 0.6, 0.7,
                // 0.9, 1) per stage, not in proportion to bytes copied.
                progress.SetValue(0);
                blob_index = 0;

                // blobs.Count - 1 is always the BlobDef of the file currently being written. Each
                // copy receives it so the entry's StorageDef is rewritten to point into that new
                // blob.
                fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, null, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                // The rollover check runs after each mesh, not after each LOD, so every LOD of one
                // mesh lands in the same blob.
                foreach(var mesh in def.meshes) {
                    if(mesh.lods != null) {
                        foreach(var lod in mesh.lods) {
                            if(lodDef_format == LodDef.Format.SCENEDEF_MD3) {
                                convertViewerSceneTo4_lodConvertToMD3(storage, lod, fs, buff, blobs.Count - 1);
                            } else {
                                // MD1
                                convertViewerSceneTo4_entryCopy(storage, lod.storage, fs, buff, blobs.Count - 1);
                            }
                        }
                    }
                    // Rolling over closes this blob, hashes it or drops it if empty, and opens the
                    // next items blob with the following index.
                    if(fs.Position > maxCollChunkSize) {
                        fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                    }
                }
                progress.SetValue(0.2f);
                // Tree objects and tree colliders are appended to the same items stream as the
                // meshes.
                if(def.tree_objects != null) {
                    convertViewerSceneTo4_entryCopy(storage, def.tree_objects.storage, fs, buff, blobs.Count - 1);
                    if(fs.Position > maxCollChunkSize) {
                        fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                    }
                }
                if(def.tree_colliders != null) {
                    convertViewerSceneTo4_entryCopy(storage, def.tree_colliders.storage, fs, buff, blobs.Count - 1);
                    if(fs.Position > maxCollChunkSize) {
                        fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                    }
                }
                // Object descriptions are copied only when saveProperties is true.
                // convertViewerScene2to4 passes true.
                if(saveProperties) {
                    foreach(var objDescr in def.objectsDescrip) {
                        convertViewerSceneTo4_entryCopy(storage, objDescr.storage, fs, buff, blobs.Count - 1);
                        if(fs.Position > maxCollChunkSize) {
                            fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                        }
                    }
                }
                // The extended collider entry is appended without a rollover check, so it always
                // ends up in the current items blob.
                if(def.objectsColliderExt != null) {
                    convertViewerSceneTo4_entryCopy(storage, def.objectsColliderExt, fs, buff, blobs.Count - 1);
                }

                // A null blobName makes nextFile finalize the current blob and return null, which
                // ends this items group. The string list therefore starts a file of its own.
                fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);
                progress.SetValue(0.25f);

                // The string list gets a dedicated blob containing only that entry, which is
                // closed right after the copy.
                if(def.string_list != null) {
                    fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, null, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                    convertViewerSceneTo4_entryCopy(storage, def.string_list.storage, fs, buff, blobs.Count - 1);
                    fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);
                }

                // copy sorted tree objects
                if(def.sorted_tree_obects != null) {
                    // Sorted tree objects open a new items blob. The index keeps counting from the
                    // earlier items groups, for example items0, items1, items2.
                    fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, null, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                    foreach(var sorted_tree_objects in def.sorted_tree_obects) {
                        convertViewerSceneTo4_entryCopy(storage, sorted_tree_objects.storage, fs, buff, blobs.Count - 1);
                        if(fs.Position > maxCollChunkSize) {
                            fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                        }
                    }
                    fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);
                }

                progress.SetValue(0.3f);


                // convert colliders
                var collidersDef = def.colliders;
                // Colliders are converted only when the lossy format was chosen, and roll over at
                // minChunkSize, which has the same 70 MiB value as the items limit.
                if(collidersDef.Count > 0) {
                    fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, null, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                    foreach(var collider in collidersDef) {
                        if(colliderDef_format == ColliderDef.Format.SCENEDEF_MD2_COLLIDER) {
                            convertViewerSceneTo4_colliderConvertToMD3(storage, collider, fs, buff, blobs.Count - 1);
                        } else {
                            // MD1
                            convertViewerSceneTo4_entryCopy(storage, collider.storage, fs, buff, blobs.Count - 1);
                        }

                        if(fs.Position > minChunkSize) {
                            fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, prefix_items, blobs, ref blob_index, out blobName, buff);
                        }
                    }
                    fs = convertViewerSceneTo4_nextFile(cloud_compress_outgoing_blobs, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);
                }

                progress.SetValue(0.4f);

                // Resetting blob_index makes file names restart per prefix (texs0, lights0,
                // texs_dxt0, texs_pvrtc0). This keeps them distinct from the items names, which
                // are still on disk until the rename step.
                blob_index = 0;
                // Passing false marks these blobs NOZIP, which later gives them cloud_flags 0 in
                // convertViewerScene2to4.
                fs = convertViewerSceneTo4_nextFile(false, null, BlobsPathPrefix, prefix_tex, blobs, ref blob_index, out blobName, buff);
                {
                    var texs = def.textures;
                    foreach(var lm in texs) {
                        convertViewerSceneTo4_entryCopy(storage, lm.storage, fs, buff, blobs.Count - 1);
                        if(fs.Position > texMinChunkSize) {
                            fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, prefix_tex, blobs, ref blob_index, out blobName, buff);
                        }
                    }
                    fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);

                    progress.SetValue(0.5f);


                    // copy lightmaps
                    blob_index = 0;
                    // Lightmaps follow the texture pattern: a fresh "lights" prefix, a 10 MiB
                    // rollover and a final close.
                    fs = convertViewerSceneTo4_nextFile(false, null, BlobsPathPrefix, prefix_lights, blobs, ref blob_index, out blobName, buff);
                    {
                        var lgs = def.lightMaps;
                        foreach(var lm in lgs) {
                            convertViewerSceneTo4_entryCopy(storage, lm.storage, fs, buff, blobs.Count - 1);
                            if(fs.Position > texMinChunkSize) {
                                fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, prefix_lights, blobs, ref blob_index, out blobName, buff);
                            }
                        }
                        fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);

                        progress.SetValue(0.6f);

                        // copy textures dxt1
                        if(def.textures_dxt != null) {
                            blob_index = 0;
                            // DXT and PVRTC texture sets are optional in the def, and each gets
                            // its own prefix group when present.
                            fs = convertViewerSceneTo4_nextFile(false, null, BlobsPathPrefix, prefix_texDXT, blobs, ref blob_index, out blobName, buff);
                            var texs_dxt = def.textures_dxt;
                            foreach(var lm in texs_dxt) {
                                convertViewerSceneTo4_entryCopy(storage, lm.storage, fs, buff, blobs.Count - 1);
                                if(fs.Position > texMinChunkSize) {
                                    fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, prefix_texDXT, blobs, ref blob_index, out blobName, buff);
                                }
                            }
                            fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);
                        }

                        progress.SetValue(0.7f);


                        // copy textures PVRTC
                        if(def.textures_pvrtc != null) {
                            blob_index = 0;
                            fs = convertViewerSceneTo4_nextFile(false, null, BlobsPathPrefix, prefix_texPVRTC, blobs, ref blob_index, out blobName, buff);
                            var texs_pvrtc = def.textures_pvrtc;
                            foreach(var lm in texs_pvrtc) {
                                convertViewerSceneTo4_entryCopy(storage, lm.storage, fs, buff, blobs.Count - 1);
                                if(fs.Position > texMinChunkSize) {
                                    fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, prefix_texPVRTC, blobs, ref blob_index, out blobName, buff);
                                }
                            }
                            fs = convertViewerSceneTo4_nextFile(false, fs, BlobsPathPrefix, null, blobs, ref blob_index, out blobName, buff);
                        }
                        progress.SetValue(0.9f);

                        // rename blobs to its hashes
                        originBlobNames = new List<string>(blobs.Count);
                        // Each blob file is renamed to the decimal text of its hash, and the
                        // pre-rename name is recorded in the same order for the caller's
                        // classification. A file already holding that hash name is deleted first.
                        foreach(var itm in blobs) {
                            var origin_name = Path.Combine(BlobsPathPrefix, itm.path);

                            var hash_blb_path = Path.Combine(BlobsPathPrefix, itm.hash.ToString());
                            // After Delete, the file is checked up to three times with 10 ms
                            // sleeps. File.Move throws if the target still exists.
                            if(File.Exists(hash_blb_path)) {
                                File.Delete(hash_blb_path);
                                for( int chk_times=0; chk_times < 3; ++chk_times ) {
                                    if(!File.Exists(hash_blb_path))
                                        break;
                                    if(chk_times==0) {
                                        Log.Write("convertViewerSceneTo4. wait delete: '{0}'", hash_blb_path);
                                    }
                                    Thread.Sleep(10);
                                }
                            }
                            File.Move(origin_name, hash_blb_path);


                            originBlobNames.Add(itm.path);

                            // Only now does the BlobDef take its hash name. Every copy above
                            // resolved source blobs through storage.sceneDef, so def.blobs must
                            // not be replaced before this loop.
                            itm.path = itm.hash.ToString();
                        }

                        // Installing the new list here, after all copies, matters because def may
                        // be the same object as storage.sceneDef, whose old blob names the copies
                        // depended on.
                        def.blobs = blobs;

                        // With no name supplied, the def is written under a GUID and then renamed
                        // to its hash. A supplied name is written and kept as it is.
                        bool make_hash_name = false;
                        if(string.IsNullOrEmpty(definition_file_name)) {
                            // new expp
                            definition_file_name = Guid.NewGuid().ToString("N");
                            make_hash_name = true;
                        }
                        var temp_scenedef_file_name = Path.Combine(BlobsPathPrefix, definition_file_name);
                        using(var f = File.Create(temp_scenedef_file_name)) {
                            SceneDef.Serialize(f, def);
                        }
                        // The definition hash uses the same Hash.file call as the blobs, over the
                        // whole serialized file.
                        definition_hash = Hash.file(0, temp_scenedef_file_name, -1, buff);

                        // If a file with the hash name already exists, the move is skipped, and
                        // definition_file_name still becomes the hash name.
                        if(make_hash_name) {
                            // переименовываем по хэшу, если мы только что создали дефиниции
                            var hash_blb_path = definition_hash.ToString();
                            var full_hash_path = Path.Combine(BlobsPathPrefix, hash_blb_path);
                            if(!File.Exists(full_hash_path)) {
                                File.Move(temp_scenedef_file_name, full_hash_path);
                            }
                            definition_file_name = hash_blb_path;
                        }
                          progress.SetValue(1f);


                    }
                }
            } catch (Exception ex) {
                // Any exception closes the stream and recursively deletes the whole .scene/viewer
                // folder, including files that existed before this call. It then returns
                // ERROR_COMMON, and failures during this cleanup are ignored.
                try { fs.Close(); } catch {}
                try { Directory.Delete(BlobsPathPrefix, true); } catch {}
                Log.WriteError("convertViewerSceneTo4", ex);
                return new ResultInfo(Result.ERROR_COMMON, ex.ToString());
            }

            return ResultInfo.Ok;
        }

        /// <summary>
        /// This overload uses an empty file-name suffix.
        /// </summary>
        private static FileStream convertViewerSceneTo4_nextFile(
            bool cloud_compress,
            FileStream currentFileStream, string fileNamePrefix,
            string blobName, List<BlobDef> blobs, ref int blobIndex, out string fileName, byte[] buff )
        { return convertViewerSceneTo4_nextFile(cloud_compress, currentFileStream, fileNamePrefix, blobName, "", blobs, ref blobIndex, out fileName, buff); }
        private static FileStream convertViewerSceneTo4_nextFile(
            bool cloud_compress,
            FileStream currentFileStream, string fileNamePrefix,
            string blobName, string fileNameSuffix, List<BlobDef> blobs, ref int blobIndex, out string blobNameN, byte[] buff)
        {
            // Closing a blob has two outcomes: an empty file (Position 0) removes its BlobDef and
            // deletes the file, while a non-empty one has its hash stored on the BlobDef. This
            // relies on the last BlobDef in blobs belonging to currentFileStream, which holds
            // because the BlobDef is added just before File.Create below.
            if(currentFileStream != null) {
                var blob_is_empty = currentFileStream.Position == 0;
                currentFileStream.Close();

                var has_blob = blobs[blobs.Count - 1];

                // remove last blob if not used
                if(blob_is_empty) {
                    blobs.RemoveAt(blobs.Count - 1);
                    try {
                        File.Delete(fileNamePrefix + has_blob.path);
                    } catch { }
                } else {
                    has_blob.hash = Hash.file(0, Path.Combine(fileNamePrefix, has_blob.path + fileNameSuffix), -1, null);
                }
            }
            // A null blobName only finalizes the current blob and opens nothing, signalling the
            // end of a group.
            if(blobName == null) {
                blobNameN = null;
                return null;
            }

            // blobName is the prefix and the index is post-incremented. For example, "texs" with
            // blobIndex 2 creates file "texs2" and leaves blobIndex at 3.
            blobNameN = blobName + (blobIndex++);
            var blob = new BlobDef()
            {
                path = blobNameN,
                format = cloud_compress ? BlobDef.Format.SCENEDEF_VIEWER_BLOB_LZMA : BlobDef.Format.SCENEDEF_VIEWER_BLOB_NOZIP,
            };
            blobs.Add(blob);
            string fileName = Path.Combine(fileNamePrefix, blobNameN + fileNameSuffix);
            return File.Create(fileName);
        }

        /// <summary>
        /// Appends st.lenght bytes, read from offset st.offset of the source blob, at the
        /// destination's current position. It then repoints st at the new blob index and offset;
        /// the length is unchanged. Any Read that returns fewer bytes than asked throws IOException
        /// with the blob name.
        /// </summary>
        private static void convertViewerSceneTo4_entryCopy(Storage storage, StorageDef st, Stream to, byte[] buff, int blob_index)
        {
            var new_offset = to.Position;
            // The source blob is looked up in storage.sceneDef, whose blob list still holds the
            // pre-conversion names until convertViewerSceneTo4 replaces it.
            var blobName = storage.sceneDef.blobs[st.blob_index].path;
            var from_offset = st.offset;
            var length = st.lenght;

            using(var from = storage.OpenEntry(blobName)) {
                from.Position = from_offset;

                // Reads in chunks of at most the buffer size. For example, 40,000 bytes with a 16
                // KiB buffer read as 16384, 16384 and 7232.
                while(length > 0) {
                    int to_read = buff.Length;
                    if(to_read > length)
                        to_read = (int)length;
                    int rd = from.Read(buff, 0, to_read);
                    if(rd != to_read) {
                        throw new System.IO.IOException(string.Format("'{2}' : bytes readed({0}) != count required({1})", rd, to_read, blobName));
                    }
                    to.Write(buff, 0, to_read);
                    length -= to_read;
                }

                // new offsets
                st.offset = new_offset;
                // st is updated only after the whole entry has been copied. An exception partway
                // through leaves it pointing at the old location.
                st.blob_index = blob_index;
            }
        }

        /// <summary>
        /// Copies exactly length bytes from the reader's current position to the writer. The
        /// conversion routines use it to pass sections through unchanged, keeping reader and writer
        /// in step.
        /// </summary>
        private static void convertViewerSceneTo4_copy(BinaryReader from, BinaryWriter to, long length, byte[] buff)
        {
            while(length > 0) {
                int to_read = buff.Length;
                if(to_read > length)
                    to_read = (int)length;
                int rd = from.Read(buff, 0, to_read);
                if(rd != to_read) {
                    throw new System.IO.IOException(String.Format("convertViewerSceneTo4_copy : bytes readed({0}) != count required({1})", rd, to_read));
                }
                to.Write(buff, 0, to_read);
                length -= to_read;
            }
        }

        /// <summary>
        /// Packs a unit normal into 16 bits: the high byte holds atan2(y,x) and the low byte holds
        /// acos(z), both scaled by 255/2π and truncated. For example, (1,0,0) gives 0x003F, (0,1,0)
        /// gives 0x3F3F, and (0,-1,0) gives azimuth -63, masked to 0xC1, so 0xC13F. Straight up and
        /// down are special-cased because the azimuth is undefined there: (0,0,1) gives 0 and
        /// (0,0,-1) gives 0x0080.
        /// </summary>
        private static ushort convertViewerSceneTo4_MD3_encodenormal(float n0, float n1, float n2)
        {
            int lat, lng;
            if(n0 == 0.0f && n1 == 0.0f)
            {
                if(n2 > 0.0f)
                {
                    lat = 0;
                    lng = 0;
                }
                else
                {
                    lat = 0;
                    lng = 128;
                }
            }
            else
            {
                // Truncation toward zero, followed by the 0xff mask, wraps negative angles into
                // the upper half of the byte.
                lat = (int)(System.Math.Atan2(n1, n0) * (255.0 / (2 * System.Math.PI)));
                lng = (int)(System.Math.Acos(n2) * (255.0 / (2 * System.Math.PI)));
            }
            return (ushort)(((lat & 0xff) << 8) | (lng & 0xff));
        }
        /// <summary>
        /// Like encodenormal, but the azimuth uses 128/2π and keeps 7 bits, while bit 15 records
        /// whether w is negative. For example, (0,1,0,-1) gives azimuth 32 (0x20) and polar 63, so
        /// 0x203F | 0x8000 = 0xA03F. (0,-1,0,1) gives -32 masked to 0x60, so 0x603F.
        /// </summary>
        private static ushort convertViewerSceneTo4_MD3_encodetangent(float n0, float n1, float n2, float n3)
        {
            int lat, lng;
            if(n0 == 0.0f && n1 == 0.0f)
            {
                if(n2 > 0.0f)
                {
                    lat = 0;
                    lng = 0;
                }
                else
                {
                    lat = 0;
                    lng = 128;
                }
            }
            else
            {
                lat = (int)(System.Math.Atan2(n1, n0) * (128.0 / (2 * System.Math.PI)));
                lng = (int)(System.Math.Acos(n2) * (255.0 / (2 * System.Math.PI)));
            }
            return (ushort)(((lat & 0x7f) << 8) | (lng & 0xff) | (n3 < 0.0f ? 0x8000 : 0));
        }


        /// <summary>
        /// Only MD1Q LODs are converted; any other format is copied verbatim. The source is read in
        /// its stored section order: positions (3 floats per vertex), then optional colors, uv1,
        /// uv2, normals, tangents, per-surface indices and lights. The output is a header of 3
        /// scale floats and 3 offset floats, followed by the same sections with positions, uv2,
        /// normals and tangents quantized. The section order is the format, so reordering breaks
        /// every reader.
        /// </summary>
        private static void convertViewerSceneTo4_lodConvertToMD3(Storage storage, LodDef lod, Stream toStream, byte[] buff, int blob_index)
        {
            if(lod.format != LodDef.Format.SCENEDEF_MD1Q)
            {
                convertViewerSceneTo4_entryCopy(storage, lod.storage, toStream, buff, blob_index);
                return;
            }
            var lodst = lod.storage;
            var new_offset = toStream.Position;
            var blobName = storage.sceneDef.blobs[lodst.blob_index].path;
            var from_offset = lodst.offset;
            var from_length = lodst.lenght;

            using (var from = storage.OpenEntry(blobName))
            {
                var fromR = new BinaryReader(from);
                // Neither wrapper is disposed. Disposing a BinaryWriter would close toStream, the
                // shared blob file that later entries are still appended to.
                var to = new BinaryWriter(toStream);

                from.Position = from_offset;


                int vc = lod.verticesCount;
                float[] vertices = new float[3 * vc];

                for(int i=0; i<3*vc; i++)
                {
                    vertices[i] = fromR.ReadSingle();
                }

                #region encoding of vertices

                // Per axis, scale is range/65535 and the offset is the minimum, and each
                // coordinate is stored as round((v - min)/scale), clamped to 0 to 65535. For
                // example, an x range of 2 to 12 maps x = 7 to floor(32767.5 + 0.5) = 32768. A
                // flat axis has scale 0 and inverse 0, so all its values store 0 and decode to the
                // offset exactly.
                float scalef = 65535.0f;

                // принудительное выключение трансфом
                float[] trans = new float[3];
                float[] scale = new float[3];

                // посчитаем ббх
                float[] bbMin = new float[3];
                float[] bbMax = new float[3];
                float[] iscale = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    // The bounding box is seeded with the first vertex, and the loop below starts
                    // at the second.
                    bbMin[i] = bbMax[i] = vertices[i];
                }
                var iNum = vertices.Length / 3;
                int ptr = 3;
                for (int v = 1; v < iNum; v++)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        var vert = vertices[ptr++];
                        bbMin[e] = Math.Min(bbMin[e], vert);
                        bbMax[e] = Math.Max(bbMax[e], vert);
                    }
                }

                // посчитаем трансформ и скейл, scale - это маштаб, trans - сдвиг
                ptr = 0;
                for (; ptr < 3; ptr++)
                {
                    scale[ptr] = (bbMax[ptr] - bbMin[ptr]) * (1.0f / scalef);
                    trans[ptr] = bbMin[ptr];
                    iscale[ptr] = scale[ptr] != 0 ? (1.0f / scale[ptr]) : 0;
                }

                ptr = 0;
                // The scale triple comes first and the offset triple second; a decoder restores v
                // = q × scale + offset.
                for (; ptr < 3; ptr++) to.Write((float)scale[ptr]);
                ptr = 0;
                for (; ptr < 3; ptr++) to.Write((float)trans[ptr]);

                ptr = 0;
                for (int v = 0; v < iNum; v++)
                {
                    for (int e=0; e<3; e++)
                    {
                        var vert = vertices[ptr++];
                        var val = ((vert - trans[e]) * iscale[e]);
                        val = (float)System.Math.Floor(val + 0.5f);
                        // Clamping guards against rounding just past either end of the range.
                        val = (val < 0) ? 0 : (val > scalef) ? scalef : val;
                        var qvert = (ushort)(val);
                        to.Write((ushort)qvert);
                    }
                }
                // Colors take 3 bytes per vertex and are passed through unchanged.
                if(lod.exist_colors)
                {
                    var skiplen = (long)3 * vc;
                    convertViewerSceneTo4_copy(fromR, to, skiplen, buff);
                }
                // uv1 takes 2 floats per vertex and is copied as raw bytes without quantization.
                if(lod.exist_uv1)
                {
                    // vertices * 2 (uv1) * sizeof(float)
                    var skiplen = (long)8 * vc;
                    convertViewerSceneTo4_copy(fromR, to, skiplen, buff);
                }
                if(lod.exist_uv2)
                {
                    // uv2 is stored as round(uv × 4095), clamped to 0 to 4095, so values outside
                    // [0,1] saturate. For example, 0.5 becomes floor(2047.5 + 0.5) = 2048 and 1.2
                    // becomes 4095.
                    const float scalefuv2 = 4095.0f;
                    //vertices * 2 (uv2) * sizeof(float)
                    for (int i = 0; i < 2*vc; i++)
                    {
                        float uv = fromR.ReadSingle();
                        var uvv = (float)System.Math.Floor(uv * scalefuv2 + 0.5f);
                        uvv = (uvv < 0) ? 0 : (uvv > scalefuv2) ? scalefuv2 : uvv;
                        to.Write((ushort)uvv);
                    }
                }
                // Each normal shrinks from 12 bytes to one 2-byte code from encodenormal.
                if(lod.exist_normals)
                {
                    // сжатие нормалей
                    for (int i = 0; i < vc; ++i)
                    {
                        float x = fromR.ReadSingle(), y = fromR.ReadSingle(), z = fromR.ReadSingle();
                        var enc_norm = convertViewerSceneTo4_MD3_encodenormal(x, y, z);
                        to.Write((ushort)enc_norm);
                    }
                }
                // Each tangent shrinks from 16 bytes to one 2-byte code that keeps the sign of w
                // in its top bit.
                if(lod.exist_tangents)
                {
                    // сжатие тангентов
                    for (int i = 0; i < vc; ++i)
                    {
                        float x = fromR.ReadSingle(), y = fromR.ReadSingle(), z = fromR.ReadSingle(), w = fromR.ReadSingle();
                        var enc_norm = convertViewerSceneTo4_MD3_encodetangent(x, y, z, w);
                        to.Write((ushort)enc_norm);
                    }
                }

                // process surfaces
                for(int sfi=0; sfi<lod.surfaces.Count; ++sfi)
                {
                    var sf = lod.surfaces[sfi];
                    var indicesCount = sf.indicesCount;
                    // Indices are 16-bit and copied per surface, so the surface counts in lod must
                    // match the data exactly.
                    var skiplen = (long)2 * indicesCount;
                    convertViewerSceneTo4_copy(fromR, to, skiplen, buff);
                }

                if(lod.exist_lights)
                {
                    var skiplen = (long)4 * vc;
                    convertViewerSceneTo4_copy(fromR, to, skiplen, buff);
                }
                // Flushed before toStream.Position is read below to compute the new entry length.
                to.Flush();

                #endregion
            }

            // The StorageDef now describes the converted bytes: the new blob, the new offset, and
            // a length taken from how far toStream advanced.
            lodst.offset = new_offset;
            lodst.blob_index = blob_index;
            lodst.lenght = toStream.Position - new_offset;

            // Marking the LOD MD3 keeps the serialized def consistent with the quantized layout
            // just written.
            lod.format = vim.LodDef.Format.SCENEDEF_MD3;
        }

        /// <summary>
        /// MD1 colliders quantize their positions exactly as lodConvertToMD3 does, then copy the
        /// per-surface 16-bit indices, then copy whatever remains of the original entry unchanged.
        /// The remainder is lenght - 12 × vertices - 2 × indices. For example, 10,000 bytes with
        /// 500 vertices (6,000) and 1,000 indices (2,000) leaves a 2,000-byte tail. Other formats
        /// are copied verbatim.
        /// </summary>
        private static void convertViewerSceneTo4_colliderConvertToMD3(Storage storage, ColliderDef collider, Stream toStream, byte[] buff, int blob_index)
        {
            if(collider.format != ColliderDef.Format.SCENEDEF_MD1_COLLIDER)
            {
                convertViewerSceneTo4_entryCopy(storage, collider.storage, toStream, buff, blob_index);
                return;
            }
            var coll_st = collider.storage;
            var new_offset = toStream.Position;
            var blobName = storage.sceneDef.blobs[coll_st.blob_index].path;

            var from_offset = coll_st.offset;
            var length = coll_st.lenght;
            using (var from = storage.OpenEntry(blobName))
            {
                // As for LODs, the reader and writer are left undisposed so the shared blob stream
                // stays open.
                var fromR = new BinaryReader(from);
                var to = new BinaryWriter(toStream);

                from.Position = from_offset;

                // process vertices
                int vc = collider.verticesCount;
                float[] vertices = new float[3 * vc];

                for (int i = 0; i < 3 * vc; i++)
                {
                    vertices[i] = fromR.ReadSingle();
                }

                #region encoding of vertices

                float scalef = 65535.0f;

                // принудительное выключение трансфом
                float[] trans = new float[3];
                float[] scale = new float[3];

                // посчитаем ббх
                float[] bbMin = new float[3];
                float[] bbMax = new float[3];
                float[] iscale = new float[3];
                for (int i = 0; i < 3; i++)
                {
                    bbMin[i] = bbMax[i] = vertices[i];
                }
                var iNum = vertices.Length / 3;
                int ptr = 3;
                for (int v = 1; v < iNum; v++)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        var vert = vertices[ptr++];
                        bbMin[e] = Math.Min(bbMin[e], vert);
                        bbMax[e] = Math.Max(bbMax[e], vert);
                    }
                }

                // посчитаем трансформ и скейл, scale - это маштаб, trans - сдвиг
                ptr = 0;
                for (; ptr < 3; ptr++)
                {
                    scale[ptr] = (bbMax[ptr] - bbMin[ptr]) * (1.0f / scalef);
                    trans[ptr] = bbMin[ptr];
                    iscale[ptr] = scale[ptr] != 0 ? (1.0f / scale[ptr]) : 0;
                }

                ptr = 0;
                for (; ptr < 3; ptr++) to.Write((float)scale[ptr]);
                ptr = 0;
                for (; ptr < 3; ptr++) to.Write((float)trans[ptr]);

                ptr = 0;
                for (int v = 0; v < iNum; v++)
                {
                    for (int e = 0; e < 3; e++)
                    {
                        var vert = vertices[ptr++];
                        var val = ((vert - trans[e]) * iscale[e]);
                        val = (float)System.Math.Floor(val + 0.5f);
                        val = (val < 0) ? 0 : (val > scalef) ? scalef : val;
                        var qvert = (ushort)(val);
                        to.Write((ushort)qvert);
                    }
                }

                // The original float positions (12 bytes per vertex) are subtracted from the
                // remaining length even though fewer bytes were written for them, because the tail
                // is measured in source bytes.
                length -= iNum * 12;// sizeof(float) * 3
                // process surfaces
                for (int sfi = 0; sfi < collider.surfaces.Count; ++sfi)
                {
                    var sf = collider.surfaces[sfi];
                    var indicesCount = sf.indicesCount;
                    var skiplen = (long)2 * indicesCount;
                    convertViewerSceneTo4_copy(fromR, to, skiplen, buff);
                    length -= skiplen;
                }

                // Any bytes after the indices are copied as they are, so collider data beyond
                // positions and indices survives the conversion.
                if(length>0) { convertViewerSceneTo4_copy(fromR, to, length, buff); }

                to.Flush();

                #endregion
            }

            // The StorageDef is repointed to the converted entry and the format is marked MD2
            // collider to match.
            coll_st.offset = new_offset;
            coll_st.blob_index = blob_index;
            coll_st.lenght = toStream.Position - new_offset;

            collider.format = ColliderDef.Format.SCENEDEF_MD2_COLLIDER;
        }

        /// <summary>
        /// rev -1 means the revision is taken from the project parameters. If that text does not
        /// parse, int.TryParse leaves rev at 0.
        /// </summary>
        private static vim.ProjectParams ToProjectDefPrms(ralveto.Project prj2, int rev = -1)
        {
            if(rev == -1) {
                int.TryParse(prj2.Params.revision, out rev);
            }
            var prms = new vim.ProjectParams
            {
                bucket_name = prj2.Params.bucketName,
                revision = rev,
                revit_file_path = prj2.Params.revitFilePath,
                title = prj2.Params.title,
            };
            return prms;
        }

        /// <summary>
        /// Returns the full local path and index of the first location, in index order, whose file
        /// name contains source_id. It returns null with index -1 when none does. Null locations or
        /// names are skipped.
        /// </summary>
        private static string findByName(ralveto.Project.CadContent content, string source_id, ref int new_body_index, string logKey)
        {
            new_body_index = -1;
            string located = null;
            // source_id is UNIQUE key
            {
                for (int i = 0; i < content.Pathes(); i++)
                {
                    var loc = content.GetLocation(i);
                    if(loc == null || loc.file_name == null) {
                        continue;
                    }

                    // The match is a substring match, so an id contained in an earlier file name
                    // is found there first.
                    if (loc.file_name.Contains(source_id))
                    {
                        new_body_index = i;
                        located = content.FullLocalPathByIndex(new_body_index);
                        Log.Write(logKey+": finded by node.source_id");
                        break;
                    }
                }
            }
            return located;
        }

        /// <summary>
        /// Resolves which content index to use for a node and reports the path and file name
        /// through onSetParams. With a source id, the path at node_index must contain that id, and
        /// otherwise findByName searches by name. If that search also fails, the original index and
        /// path are kept and a mismatch is logged. Without a source id, node_index is used
        /// unchecked, and the returned index is the one actually used.
        /// </summary>
        private static int getCadContentParams(int node_index, ralveto.Project.CadContent body, DocumentContentType ct, string node_source_id, Action<string, string> onSetParams, bool prev = false)
        {
            int new_body_index = node_index;
            string body_path = body.FullLocalPathByIndex(new_body_index);
            if (!String.IsNullOrEmpty(node_source_id)) {
                 // For example, a path at index 3 that lacks the id and a match found at index 5
                 // return 5 and report the path of 5.
                 if(String.IsNullOrEmpty(body_path) || !body_path.Contains(node_source_id)) {
                     // совпадения по имени нет
                     var source_path = findByName(body, node_source_id, ref new_body_index, ct.ToString());
                     if(new_body_index<0) {
                        if(!String.IsNullOrEmpty(body_path)) {
                            Log.Write("'{0}' filename mismatch : source_id: '{1}'", (prev ? ("prev_"):String.Empty)+ct.ToString(), node_source_id);
                            Log.Write("                          filename : '{0}'", body_path);
                        } else if(ct != DocumentContentType.USER_PROPERTY) {
                            Log.Write("No {0}{1} found", prev? "existing " : String.Empty, ct.ToString());
                        }
                        new_body_index = node_index;
                     }
                     else { body_path = source_path; }
                 }
            }
            // The file name comes from the location at the resolved index, or null when there is
            // none.
            var loc = body.GetLocation(new_body_index);
            onSetParams(body_path, loc != null ? loc.file_name : null);
            return new_body_index;
        }

        /// <summary>
        /// Returns a new random 64-bit id hashed from a GUID. It does not depend on node, so each
        /// call yields a different id.
        /// </summary>
        private static ulong findSceneUniqueId(VimedTreeNode node)
        {
            Log.Write("creating new scene.unique_id");
            return vim.Hash.Long(Guid.NewGuid().ToString());
        }

        private static string getNodeString(VimedTreeNode node)
        {
            return "["+node.source_id+"] ["+(node.display_name != null ? node.display_name : "]");
        }

        /// <summary>
        /// State for FindSceneByNodeIndex: nodeIndex is the global index sought, tmpIndex is the
        /// global index last visited, and node is the match, which stays null until found.
        /// </summary>
        private class SearchInfo
        {
            public int nodeIndex;
            public int tmpIndex;
            public VimedTreeNode node;
        }

        /// <summary>
        /// Numbers CADs consecutively. The count returned here is added to the next CAD's offset,
        /// so global index = node.index + the counts of earlier CADs. For example, a first CAD
        /// counting 4 puts the second CAD's node 2 at global index 6. The count is the number of
        /// distinct source ids visited, unless the CAD's property path count differs, in which case
        /// that count wins.
        /// </summary>
        private static int traverseVimeds(vim.VimedTreeNode node,
            ralveto.Project.Cad cad, ralveto.Project.Cad prevCad,
            int[] new_to_prev_remap,
            vim.VimedSceneDesc vimedDesc,
            int nodeIndexOffset, SearchInfo searchInfo = null)
        {
            var scenes = new HashSet<string>();
            traverseVimedsInt(node, cad, prevCad,
                new_to_prev_remap,
                vimedDesc, nodeIndexOffset, scenes, searchInfo);
            // A cad that is null (search mode) skips this check, so the distinct source id count
            // is returned.
            if(cad!=null && cad.property!=null && cad.property.Pathes()!=scenes.Count) {
                Log.Write(String.Format("traverseVimeds : scenes.Count != props.Count ({0}/{1})", scenes.Count, cad.property.Pathes()));
                return cad.property.Pathes();
            }
            return scenes.Count;
        }
        private static void traverseVimedsInt(vim.VimedTreeNode node,
            ralveto.Project.Cad cad, ralveto.Project.Cad prevCad,
            int[] new_to_prev_remap,
            vim.VimedSceneDesc vimedDesc,
            int nodeIndexOffset, HashSet<string> sceneIds, SearchInfo searchInfo = null)
        {
            // Three modes: vimedDesc set fills descriptors, searchInfo set searches, and both null
            // only collects source ids. A using statement accepts a null resource, so search mode
            // skips the stopwatch.
            bool is_search_mode = searchInfo != null;
            // Each visited node is timed and logged under its source id and display name.
            using(!is_search_mode ? new ralveto.Utils.LogStopwatch("traverseVimeds: "+getNodeString(node)) : null)
            {
                // The source id is recorded before any early return, so every visited node counts
                // toward the wrapper's total.
                sceneIds.Add(node.source_id);

                if (vimedDesc != null)
                {
                    // In fill mode a null cad stops this branch before descriptors or children are
                    // processed.
                    if(cad == null) {
                        Log.Write("unexpected cad = null");
                        return;
                    }
                    var node_index = node.index;
                    // Without a previous CAD, the "previous" lookups below read the current CAD's
                    // own content.
                    var prev_cad = prevCad == null ? cad : prevCad;
                    var source_id = node.source_id;
                    // source_id_1 keeps the node's own id, because source_id may be replaced with
                    // the previous revision's id below.
                    var source_id_1 = node.source_id;
                    // Lookups against previous content happen only when the body has paths and the
                    // node has a non-negative index.
                    if(prev_cad.body.Pathes()>0 && node.index >= 0)
                    {
                        int prev_body_index = node.index;
                    
                        // The remap array is indexed by current property index. An out-of-range
                        // node index logs a warning and keeps the current index.
                        if(new_to_prev_remap != null) {
                            if(prev_body_index >= new_to_prev_remap.Length) {
                                Log.Warning(String.Format("node.index >= new_to_prev_remap.Length {0}/{1}", node.index, new_to_prev_remap.Length));
                            } else {
                                // получим индекс файла из пред контента
                                prev_body_index = new_to_prev_remap[prev_body_index];
                                // запомним source_id из пред контента
                                if(prevCad != null && prev_body_index >= 0) {
                                    // The previous node with the mapped index lends its source id,
                                    // so the name checks below look for files named after the old
                                    // id.
                                    prevCad.link.root.traverseChilds(delegate(VimedTreeNode n) {
                                        if(n.index == prev_body_index) {
                                            source_id = n.source_id;
                                            return false;
                                        }
                                        return true;
                                    });
                                }
                            }
                        }

                        // The body lookup fills the scene path and file name. node_index here is
                        // the resolved body index, used only for the comparison log below.
                        node_index = getCadContentParams(prev_body_index, prev_cad.body, 
                                DocumentContentType.SCENE, source_id,
                                (string full_path, string file_name)=> {
                                    vimedDesc.full_path = full_path;
                                    vimedDesc.file_name = file_name;
                                },
                                true);
                        // The previous properties path is kept separately from the current
                        // properties path resolved afterwards.
                        int prev_prop_index = getCadContentParams(prev_body_index, prev_cad.property,
                                DocumentContentType.OBJECT_PROPERTIES, source_id,
                                (string full_path, string file_name) => {
                                    vimedDesc.prev_props_full_path = full_path;
                                },
                                true);
                        int prev_uprop_index = getCadContentParams(prev_body_index, prev_cad.user_property,
                            DocumentContentType.USER_PROPERTY, source_id, 
                            (string full_path, string file_name) => {
                                    vimedDesc.user_props_full_path = full_path;
                                    vimedDesc.user_props_file_name = file_name;
                                },
                                true);
                        // A differing resolved index for body and properties is logged but not
                        // corrected.
                        if (node_index != prev_prop_index)
                        {
                            Log.Write("new_body_index {0} != prev_prop_index {1}", node_index, prev_prop_index);
                        }
                    }
                    // Current properties are looked up by node.index with no source id, so no name
                    // check or search takes place.
                    getCadContentParams(node.index, cad.property, DocumentContentType.OBJECT_PROPERTIES, null,
                        (string full_path, string file_name) => {
                            vimedDesc.props_full_path = full_path;
                            vimedDesc.props_file_name = file_name;
                        });
                    if(source_id_1 != source_id && !String.IsNullOrEmpty(vimedDesc.props_full_path)) {
                        // props not in prev_cad (old), but in body
                        // copy them into current cad folder
                        var prev_folder = vimedDesc.props_full_path;
                        // The destination path is the current properties path with every
                        // occurrence of the current id replaced by the previous revision's id. The
                        // whole directory holding the current properties file is copied there.
                        var dest_folder = vimedDesc.props_full_path.Replace(source_id_1, source_id);

                        Log.Write("Using prev scene folder '{0}' instead of '{1}'", source_id, source_id_1);

                        // Only a successful copy repoints props_full_path and props_file_name;
                        // otherwise the current paths stay in place.
                        if(ralveto.Utils.DirectoryCopy(Path.GetDirectoryName(prev_folder), Path.GetDirectoryName(dest_folder), false).IsOk) {
                            vimedDesc.props_full_path = dest_folder;
                            vimedDesc.props_file_name = vimedDesc.props_file_name.Replace(source_id_1, source_id);
                        } else {
                            Log.Write("Error copying export files");
                        }
                    }

                    vimedDesc.transform = node.transform;
                    vimedDesc.source_id = source_id;
                    vimedDesc.scene_id = node.vimed_id;
                    // A unique_id of 0 counts as unassigned and gets a fresh random id.
                    if(node.unique_id == 0)
                    {
                        vimedDesc.unique_id = findSceneUniqueId(node);
                    }
                    else
                    {
                        vimedDesc.unique_id = node.unique_id;
                    }
                    // The descriptor carries the global index (node index plus offset), which
                    // LoadProjectInfo's numbering and FindSceneByNodeIndex share.
                    vimedDesc.node_index = node.index + nodeIndexOffset;

                    vimedDesc.aabb = node.aabb;
                    vimedDesc.ref_scene_id = node.ref_scene_id;
                    vimedDesc.source_name = node.source_name;
                    vimedDesc.cad_model_id = node.cad_model_id;
                    vimedDesc.cad_transform = node.cad_transform;
                    vimedDesc.display_name = node.display_name;
                    vimedDesc.invisible = node.invisible;

                    // log
                    {
                        // null childs for log -> avoid exception by serialize
                        var node_childs_bak = node.childs;
                        // childs is restored in finally, so even a serializer exception leaves the
                        // tree intact.
                        try {
                            node.childs = null;
                            Log.Write("node:'{2}->{1}', node_idx:{3} : [{0}]", LitJson.JsonMapper.ToJson(node), node.index, node_index, vimedDesc.node_index);
                        } finally {
                            node.childs = node_childs_bak;
                        }
                    }
                }
                else if(searchInfo != null)
                {
                    // tmpIndex always holds the global index of the most recently visited node,
                    // whether or not it matches.
                    searchInfo.tmpIndex = node.index + nodeIndexOffset;
                    if(node.index+nodeIndexOffset == searchInfo.nodeIndex) {
                        searchInfo.node = node;
                        return;
                    }
                }

                int localOffset = nodeIndexOffset;

                if (node.childs != null)
                {
                    foreach (var child in node.childs)
                    {
                        // Children with a negative index are skipped together with their whole
                        // subtrees. They get no descriptor and add no source id.
                        if(child.index < 0)
                            continue;
                        vim.VimedSceneDesc child_scene_desc = null;
                        if(vimedDesc != null)
                        {
                            // The child descriptor is attached before recursing, so linked_scenes
                            // follows the order of childs.
                            child_scene_desc = new vim.VimedSceneDesc();
                            if(vimedDesc.linked_scenes == null)
                                vimedDesc.linked_scenes = new List<vim.VimedSceneDesc>();
                            vimedDesc.linked_scenes.Add(child_scene_desc);
                        }
                        using(new Log.ScopedIndent()) {
                            traverseVimedsInt(child, cad, prevCad,
                            new_to_prev_remap,
                            child_scene_desc, nodeIndexOffset, sceneIds, searchInfo);
                            if(searchInfo != null)
                            {
                                // Once a subtree has found the target, recursion unwinds at once
                                // without visiting later siblings.
                                if(searchInfo.node != null) {
                                    return;
                                }
                                if(localOffset < searchInfo.tmpIndex)
                                    localOffset = searchInfo.tmpIndex;
                            }
                            if(child_scene_desc != null && localOffset<child_scene_desc.node_index)
                                localOffset = child_scene_desc.node_index;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a VimedTreeNode tree from a descriptor tree, the reverse of the fill mode
        /// above. func is called for each node in pre-order, parent before children, and its return
        /// value becomes node.index. SaveProjectInfo uses it to hand out location-list positions,
        /// so earlier nodes get smaller indices.
        /// </summary>
        private static void traverseVimeds(VimedSceneDesc desc, VimedTreeNode node, Func<VimedSceneDesc, VimedTreeNode, int> func)
        {
            if(desc==null)
                return;
            node.source_id = desc.source_id;
            node.source_name = desc.source_name;
            node.display_name = desc.display_name;
            node.vimed_id = desc.scene_id;
            node.unique_id = desc.unique_id;
            node.ref_scene_id = desc.ref_scene_id;
            // func sees the node's ids already copied but its transform, bounding box and children
            // not yet set.
            node.index = func(desc, node);
            node.transform = desc.transform;
            node.aabb = desc.aabb;
            node.cad_model_id = desc.cad_model_id;
            node.cad_transform = desc.cad_transform;
            node.invisible = desc.invisible;
            node.childs = new List<VimedTreeNode>();
            foreach(var child in desc.linked_scenes)
            {
                var childNode = new VimedTreeNode();
                node.childs.Add(childNode);
                traverseVimeds(child, childNode, func);
            }
        }

        /// <summary>
        /// For a remote project with non-empty content at indx, this requests the download and
        /// blocks until the callback fires, logging every 2 s. It has no timeout and no
        /// cancellation. The content is returned whatever the download result, and local projects
        /// or empty content return at once.
        /// </summary>
        private static ralveto.Project.IContent getContent(ralveto.Project prj, ContentType type, int indx = 0)
        {
            var content = prj.GetContent(type);
            if(content!=null && !content.IsEmpty(indx) && !prj.IsLocal) {
                var evnt = new ManualResetEvent(false);
                RevisionControl.Prj4_RequestContentByIndex(content, indx, (ResultInfo res, string path) =>
                {
                    evnt.Set();
                    Log.Write("getContent.Prj4_RequestContentByIndex finished, {0}, {2}:'{1}'", res, prj.toRelPath(path), type);
                }, null, -1, 1);
                // WaitOne(2000) returns false on each 2-second timeout, which only writes a log
                // line before waiting again.
                while(!evnt.WaitOne(2000)) {
                    Log.Write("getContent [{0}]: wait for Prj4_RequestContentByIndex finished", type);
                }
            }
            return content;
        }

        /// <summary>
        /// The description key under which a CAD records the vimed format version it was saved
        /// with.
        /// </summary>
        private const string VimedVersionKey = "vimed_version";
        /// <summary>
        /// Returns the version as an integer. It is 0 when the description, the entry or a parsable
        /// value is missing.
        /// </summary>
        public static int GetVimedVersion(ralveto.Project.Cad cad) {
            // get vimed version
            int vimedVer = 0;
            if(cad.desc!=null && cad.desc.descriptions!=null) {
                var entrVer = cad.desc.descriptions.Find(item => item.key == VimedVersionKey);
                if(entrVer!=null) {
                    int.TryParse(entrVer.value, out vimedVer);
                }
            }
            return vimedVer;
        }

        /// <summary>
        /// Conversion is needed only when the application is newer than the file and the file is
        /// below 42. For example, (43, 41) is true, (43, 42) is false, and (41, 30) is false
        /// because the application is not newer.
        /// </summary>
        public static bool IsNeedConvert(int app_vimed_ver, int file_vimed_ver) {
            if(app_vimed_ver <= file_vimed_ver)
                return false;
            if(file_vimed_ver < 42)
                return true;

            return false;
        }

        /// <summary>
        /// Creates the description and its list when missing, then overwrites the first matching
        /// entry or appends a new one. Callers must persist the CAD afterwards, as SaveProjectInfo
        /// does with SaveChanges.
        /// </summary>
        private static void updateVimedVersion(ralveto.Project.Cad cad, string vimedVerStr)
        {
            if(cad.desc==null) { cad.desc = new ObjectDescripData(); }
            if(cad.desc.descriptions == null) { cad.desc.descriptions = new List<EntryStringString>(); }
            var entrVer = cad.desc.descriptions.Find(item => item.key == VimedVersionKey);
            if(entrVer == null) {
                cad.desc.descriptions.Add(new EntryStringString {
                    key = VimedVersionKey,
                    value = vimedVerStr,
                });
            } else {
                entrVer.value = vimedVerStr;
            }
        }

        /// <summary>
        /// Polls the event once a second until it is set or the global cancel flag is raised. The
        /// caller must check BelbevikProgressArgs.Canceled itself, because both ways out look the
        /// same.
        /// </summary>
        private static void WaitForDownload(System.Threading.ManualResetEvent evnt, ProgressAsync progressItem, string logText)
        {
            const int timeout_period_ms = 1000;
            const int timeout_freq_ms = 15000;
            int nextShow = timeout_period_ms;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            int lastVisibleProgressPercent = -1;

            // Once progress changes, nextShow becomes 15000 ms. A log line is written only after
            // 15 s of stopwatch time, and the stopwatch restarts each time, so waiting logs at
            // most once per 15 s.
            while(!evnt.WaitOne(timeout_period_ms) && !BelbevikProgressArgs.Canceled) {
                int v2 = (int)(100 * progressItem.Get());

                // lastVisibleProgressPercent is tracked in whole percent, so changes smaller than
                // 1% do not count as changes.
                if(sw.ElapsedMilliseconds >= nextShow || v2 != lastVisibleProgressPercent) {
                    lastVisibleProgressPercent = v2;
                    nextShow = timeout_freq_ms;

                    if(sw.ElapsedMilliseconds >= nextShow) {
                        sw.Reset(); sw.Start();
                        Log.Write("LoadProjectInfo : wait for {1} finished [{0}]", progressItem.Get(), logText);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh ProjectDef from the project's CADs. For remote projects, each CAD is
        /// downloaded with progress shared across the CADs, and each CAD with a link is walked into
        /// a CadVimedScene with global node indices. When not editing and merge data is given,
        /// files are matched against an earlier revision of the CAD. Settings, skybox and watermark
        /// files are downloaded and named. fromSave skips the viewer properties request, its wait
        /// and viewer_prop_db_path.
        /// </summary>
        private static ResultInfo LoadProjectInfo(ralveto.Project prj, out ProjectDef projectDef, ProgressAsyncInterface progress = null, CadMergeData scene_merge_params = null, bool doEdit = false, bool fromSave = false)
        {
            using (ralveto.Utils.LogStopwatch.New("LoadProjectInfo"))
            {
                projectDef = new ProjectDef
                {
                    project_path = prj.CurrentBranchFolderPath(),
                    project_root_path = prj.Prj4_FolderPath(),
                    scenes = new List<CadVimedScene>(),
                    prms = ToProjectDefPrms(prj),
                };
                projectDef.viewer_scene_def_name = prj.Prj4_ViewerScene_DefinitionLocalFileName();

                var cads = prj.Prj4_GetCads(null);
                Log.Write("has {0} cad scenes", cads == null ? 0 : cads.Count);
                int cI = 0;
                // Each CAD owns an equal share of the progress range. For example, 4 CADs give
                // 0.25 each, and zero CADs give 1.
                var progress_scale = (cads.Count == 0 ? 1f : (1f / cads.Count));

                long transferred_bytes = 0;
                long total_bytes_downloaded = 0;
                // The total byte count covers only CADs with body or property content. It serves
                // as the denominator for the overall byte progress.
                if(!prj.IsLocal) {
                    foreach(var cad in cads) {
                        if(cad.body.Pathes() != 0 || cad.property.Pathes() != 0) {
                            total_bytes_downloaded += RevisionControl.Prj4_GetEditorCadSize(cad);
                        }
                    }
                }
                var evntViewer = new ManualResetEvent(false);
                // The viewer properties request runs asynchronously while the CAD loop downloads,
                // and it is awaited after the loop.
                if(fromSave == false) {
                    RevisionControl.Prj4_RequestViewerScenePropsViewer(prj, (ResultInfo res) =>
                    {
                        Log.Write("Prj4_RequestViewerScenePropsViewer finished with {0}", res);
                        evntViewer.Set();
                    }, null, -1, 1);
                }
                // checkout starts true for remote projects and is cleared if any CAD download
                // falls back to its cached copy.
                projectDef.checkout = !prj.IsLocal;
                {
                    int new_body_i = 0;
                    foreach (var cad in cads)
                    {
                        using(new ralveto.Utils.LogStopwatch("cad : " + (new_body_i++)))
                        {
                            var cadDesc = new CadVimedScene();
                            // The source comes from the CAD's first path and its external uuid. It
                            // is null when the CAD has no paths, and SaveProjectInfo then cannot
                            // match the scene to an existing document.
                            cadDesc.source = ((cad.path.Count>0) ? (new SceneSrcLocation { source_name = cad.path[0], cad_guid = cad.external_uuid }) : null);

                            // CADs with neither body nor property paths are skipped. They still
                            // advance the progress, but add no scene and no node-index offset.
                            if(cad.body.Pathes()==0 && cad.property.Pathes()==0) {
                                Log.Write("no cad locs for '{0}'", cad.path[0]);
                                if(progress!=null) progress.inc(progress_scale);
                                continue;
                            }

                            if(prj.IsLocal == false)
                            {
                                var res_text = String.Format("downloading cad: '{0}'", (cad.path == null || cad.path.Count == 0) ? "" : cad.path[0]);
                                // Maps this CAD's download fraction onto its progress share. The
                                // byte counter adds the bytes already finished for earlier CADs to
                                // this CAD's transferred bytes.
                                var progressItem = new ProgressAsync((ProgressAsyncInterface prs) =>
                                {
                                    if(progress != null) {
                                        int form_prs = (int)(100f * prs.Get());
                                        var txt = String.Format("{1}% {0}", res_text, form_prs);
                                        long tr, tt;
                                        prs.GetOperation(out tr, out tt);
                                        progress.setOperation(0, transferred_bytes + tr, total_bytes_downloaded);
                                        progress.set(prs.Get() * progress_scale, txt);
                                    }
                                }, false);
                                using (new ralveto.Utils.LogStopwatch(res_text, ()=> { progressItem.set(1f); }, false, false ) )
                                {

                                    var evnt = new ManualResetEvent(false);
                                    int maxBufferSize = 7500000;
                                    // USE_CACHE is the starting value. The callback overwrites it
                                    // from another thread before setting the event, and it is read
                                    // only after the wait.
                                    var resDownload = new ResultInfo(Result.USE_CACHE);
                                    RevisionControl.Prj4_RequestEditorCad(cad, maxBufferSize, (ResultInfo res) =>
                                    {
                                        Log.Write("Prj4_RequestEditorCad finished with {0}", res);
                                        resDownload = res;
                                        evnt.Set();
                                    }, progressItem, -1, 1, false);
                                    // The wait may end through cancellation before the callback
                                    // has run, which the checks below handle.
                                    WaitForDownload(evnt, progressItem, "Prj4_RequestEditorCad");
                                    {
                                        long tr, tt;
                                        progressItem.GetOperation(out tr, out tt);
                                        transferred_bytes += tr;
                                    }
                                    
                                    // Checked in order: download failure first, then user cancel,
                                    // then whether the result came from cache.
                                    if(!resDownload.IsSucceeded) {
                                        return resDownload;
                                    }
                                    if(BelbevikProgressArgs.Canceled) {
                                        Log.Write("download cad canceled");
                                        return new ResultInfo(Result.ERROR_CANCELED);
                                    }
                                    // USE_CACHE counts as success here; only the checkout flag
                                    // changes.
                                    if(resDownload.res == Result.USE_CACHE) {
                                        // user offline, but has local version
                                        projectDef.checkout = false;
                                    }
                                }
                            }
                            else
                            {
                                if(progress!=null) progress.inc(progress_scale);
                            }

                            // A CAD without a link is skipped after its download. It is not added
                            // to scenes and does not advance cI.
                            if(cad.link == null) {
                                Log.Write("cad.link == null");
                                continue;
                            }

                            var root = cad.link.root;
                            if(root == null) {
                                root = new VimedTreeNode();
                            }

                            cadDesc.scene = new VimedSceneDesc();
                            cadDesc.base_points = cad.link.base_points;

                            int[] remap = null;
                            ralveto.Project.Cad prev_cad4_meta = null;
                            // A previous revision of the CAD is looked up only when not editing
                            // and merge data is given. The last EDITOR revision in the list is
                            // preferred, then the highest-numbered MAIN revision, and at least two
                            // revisions are required.
                            if(!doEdit && scene_merge_params != null) {
                                var revisions = cad.Revisions();
                                if(revisions.Count > 1) {
                                    // FindLast picks the EDITOR revision nearest the end of the
                                    // list returned by Revisions().
                                    var revEditor = revisions.FindLast(r => r.branch_type == ProjectBranchType.EDITOR);
                                    if(revEditor != null) {
                                        prev_cad4_meta = prj.Prj4_GetCad(cad.UUID, revEditor);
                                    }
                                    if(prev_cad4_meta == null) {
                                        // no editor revidion found, find main
                                        int rev_numb = -1;
                                        ralveto.db.ProjectRev rev_main = null;
                                        // The MAIN fallback compares revision numbers, so list
                                        // order does not matter here.
                                        foreach(var r in revisions) {
                                            if(r.branch_type == ProjectBranchType.MAIN
                                             && r.number > rev_numb) {
                                                rev_numb = r.number;
                                                rev_main = r;
                                            }
                                        }
                                        if(rev_main!=null) {
                                            prev_cad4_meta = prj.Prj4_GetCad(cad.UUID, rev_main);
                                        }
                                        else {
                                            Log.Write("main_rev not found");
                                        }
                                    }
                                }
                                if(prev_cad4_meta == null) {
                                    Log.Write("no prev cad found");
                                }
                                else if(prev_cad4_meta.link == null) {
                                    Log.Write("No link at prevCad");
                                    prev_cad4_meta = null;
                                }
                                else if(prev_cad4_meta.id == cad.id && prev_cad4_meta.LinkId == cad.LinkId) {
                                        Log.Write("prev cad link same as current");
                                        prev_cad4_meta = null;
                                }
                                // findMatching returns null when prev_cad4_meta is null, in which
                                // case traverseVimeds uses current indices unchanged.
                                remap = findMatching(cad, prev_cad4_meta, scene_merge_params);
                            }

                            Log.Write("{0} props", cad.property != null ? cad.property.Pathes().ToString() : "n/a");
                            // cI is this CAD's global index offset. Afterwards it grows by the
                            // CAD's scene count, so the next CAD's indices continue where this one
                            // ended.
                            var created_objs_this_cad = traverseVimeds(
                                root, cad, prev_cad4_meta,
                                remap,
                                cadDesc.scene, cI);
                            cI += created_objs_this_cad;

                            // Identifies which CAD is the project's current document.
                            // SaveProjectInfo later restricts updates of existing documents to
                            // this CAD.
                            if(cad.id == prj.CurrentDocId) {
                                projectDef.exported_cad_guid = cad.external_uuid;
                            }
                            projectDef.scenes.Add(cadDesc);
                        }
                    }
                }
                if(fromSave == false)
                {
                    // The empty progress callback exists only to satisfy WaitForDownload's
                    // polling.
                    WaitForDownload(evntViewer, new ProgressAsync((ProgressAsyncInterface prs) =>
                    {
                    }, false), "Prj4_RequestViewerScenePropsViewer");
                    // save viewer old format url, for compatibility
                    var vpdef = prj.GetContent(ContentType.PROPS);
                    // A negative index means no viewer property database was found, and the path
                    // stays unset.
                    var prop_idx = RevisionControl.GetViewerPropsDBIndex(vpdef);
                    if(prop_idx >= 0) {
                        projectDef.viewer_prop_db_path = vpdef.FullLocalPathByIndex(prop_idx);
                    }

                }
                if(progress != null) {
                    progress.set(0f);
                }

                Log.Write("nodeIndexOffset={0}", cI);
                using(new ralveto.Utils.LogStopwatch(null))
                {
                    // The logging pass resolves every global index 0 to cI - 1 back to its node
                    // using a filtered cached CAD list. Each lookup walks the trees from the
                    // start, so the cost grows with cI times the number of nodes.
                    var cads_good = cads.FindAll(c=>{
                        if(c.link!=null)
                            return true;
                        var info = (c.desc!=null&&c.desc.descriptions!=null && c.desc.descriptions.Count > 0) ? (c.desc.descriptions[0] as Object).ToString() : "no_desc";
                        Log.Write(String.Format("cad.id: {0} : link == null (cad.path:'{1}')", c.id, info));
                        return false;
                    });
                    for (int i = 0; i < cI; ++i)
                    {
                        Log.Write("{0} : '{1}'", i, GetSceneInfoByIndex(prj, i, cads_good));
                    }
                }

                // Each of these getContent calls blocks until its download finishes, then location
                // 0 supplies both the file name and the full local path.
                var content_settings = getContent(prj, ContentType.SETTINGS, 0);
                if(content_settings != null) {
                    var loc = content_settings.GetLocation(0);
                    projectDef.prms.settings_file = loc.file_name;
                    projectDef.prms.settings_full_path = content_settings.FullLocalPathByIndex(0);
                }
                var content_skybox = getContent(prj, ContentType.SKYBOX, 0);
                if(content_skybox != null) {
                    var loc = content_skybox.GetLocation(0);
                    projectDef.prms.skybox_file = loc.file_name;
                    projectDef.prms.skybox_full_path = content_skybox.FullLocalPathByIndex(0);
                }
                var content_watermark = getContent(prj, ContentType.WATERMARK, 0);
                if(content_watermark != null) {
                    var loc = content_watermark.GetLocation(0);
                    projectDef.prms.watermark_file = loc.file_name;
                    projectDef.prms.watermark_full_path = content_watermark.FullLocalPathByIndex(0);
                }

                var scene_desc = prj.Prj4_GetSceneDesc();
                if(scene_desc!=null) {
                    projectDef.scene_desc = scene_desc.Data;
                }

                return ResultInfo.Ok;
            }
        }

        /// <summary>
        /// Returns an array indexed by current property path, holding the matching node index in
        /// the previous CAD or -1. Matching runs in stages: first unique_id, or by position from
        /// the merge models for older data, then source id, then case-insensitive display name. It
        /// returns null without a previous CAD or when both share one property content. Exceptions
        /// are logged and the partly filled array is returned.
        /// </summary>
        private static int[] findMatching(ralveto.Project.Cad cad, ralveto.Project.Cad prevCad, CadMergeData scene_merge_params)
        {
            if(prevCad == null)
                return null;

            using(new ralveto.Utils.LogStopwatch("findMatching"))
            {
                // Identical property content means no new export took place, so no remapping is
                // produced.
                if(cad.property.content_id == prevCad.property.content_id) {
                    Log.Write("cad.property same as prevCad.property (export without 3d?)");
                    return null;
                }
                int[] new_to_prev_remap = null;
                try {

                    // Every slot starts at -1, meaning unmatched, and each later stage fills only
                    // slots that are still -1, except the unique_id stage, which writes first.
                    new_to_prev_remap = new int[cad.property.Pathes()];
                    for (int i = 0; i < cad.property.Pathes(); ++i) {
                        new_to_prev_remap[i] = -1;
                    }

                    var prev_scene_uid_to_index = new Dictionary<ulong, vim.VimedTreeNode>();
                    // use unique_id (by node.unique_id from prev cad)
                    prevCad.link.root.traverseChilds(node=> {
                        // Dictionary.Add throws ArgumentException on a repeated unique_id. That
                        // lands in the outer catch and returns the array with all slots still -1.
                        if(node.unique_id != 0) {
                            // prev cad has node.unique_id
                            prev_scene_uid_to_index.Add(node.unique_id, node);
                            return true;
                        }
                        return false;
                    });

                    if(prev_scene_uid_to_index.Count > 0) {
                        // find by node.unique_id
                        cad.link.root.traverseChilds(node =>
                        {
                            // Nodes with a negative index are passed over in the matching.
                            if(node.index < 0)
                                return true;
                            vim.VimedTreeNode value;
                            // по мне, так уникальны должны быть только source_name детей
                            // по данному скрипту - работает неоднозначно. Вообще не работает, если старый код
                            if(prev_scene_uid_to_index.TryGetValue(node.unique_id, out value)) {
                                // Out-of-range current indices are logged, not written, so the
                                // array keeps its size.
                                if(node.index < new_to_prev_remap.Length) {
                                    new_to_prev_remap[node.index] = value.index;
                                } else {
                                    Log.Warning(string.Format("findMatching : node.index >= new_to_prev_remap.Length {0}/{1}", node.index, new_to_prev_remap.Length));
                                }
                            }
                            return true;
                        });
                    } else {
                        // support for pre-4.6 format
                        Log.Write("No node.unique_id at prev cad. (pre-4.6 format)");
                        Log.Write("num scenes : {0}, scene_merge_params.models : {1}", cad.property.Pathes(), scene_merge_params.models.Count);
                        // old couple props with index of editor_merge_params
                        if(cad.property.Pathes() == scene_merge_params.models.Count) {
                            for(int i = 0; i < cad.property.Pathes(); ++i) {
                                if(scene_merge_params != null && i < scene_merge_params.models.Count) {
                                    new_to_prev_remap[i] = scene_merge_params.models[i].traverse_index;
                                } else {
                                    new_to_prev_remap[i] = -1;
                                }
                            }
                        }
                    }
                    // here start old logic to find by source_id (not unique for groups)
                    var prev_scene_to_index = new Dictionary<string, List<vim.VimedTreeNode>>();
                    // use filename (source_name)
                    prevCad.link.root.traverseChilds(node =>
                    {
                        // Previous nodes are grouped by source id in traversal order. Groups and
                        // instances can share an id, so each list acts as a queue consumed from
                        // the front.
                        List<vim.VimedTreeNode> list;
                        if (prev_scene_to_index.TryGetValue(node.source_id, out list))
                        {
                            list.Add(node);
                        }
                        else
                        {
                            prev_scene_to_index.Add(node.source_id, new List<vim.VimedTreeNode> { node });
                        }
                        return true;
                    });
                    // mulitple scenes with the same source_name are matched before
                    int matched_by_source_id = 0;
                    var unmatched_scenes = new Dictionary<string, vim.VimedTreeNode>();
                    // Current nodes still at -1 take the first unconsumed previous node with the
                    // same source id. For example, two current "A" nodes against previous "A"
                    // nodes at indices 5 and 9 receive 5 and then 9.
                    cad.link.root.traverseChilds(node =>
                    {
                        if (node.index == -1)
                            return true;
                        if(node.index<new_to_prev_remap.Length
                         &&new_to_prev_remap[node.index] == -1)
                        {
                            List<vim.VimedTreeNode> value;
                            if (prev_scene_to_index.TryGetValue(node.source_id, out value))
                            {
                                new_to_prev_remap[node.index] = value[0].index;
                                Log.Write("{0} matched by source_id", node.SceneName);
                                ++matched_by_source_id;
                                value.RemoveAt(0);
                                if (value.Count == 0)
                                {
                                    prev_scene_to_index.Remove(node.source_id);
                                }
                            }
                            else
                            {
                                // Only the first unmatched current node per source id is kept for
                                // the name stage below.
                                if (!unmatched_scenes.ContainsKey(node.source_id))
                                {
                                    unmatched_scenes.Add(node.source_id, node);
                                }
                            }
                        }
                        return true;
                    });
                    // Each unmatched node is compared with the front node of every remaining
                    // source id group, using its display name or, failing that, its source id. The
                    // first case-insensitive match wins and is consumed.
                    if (unmatched_scenes.Count > 0)
                    {
                        Log.Write("has {0} unmatched scenes. Trying to find match by sceneName...", unmatched_scenes.Count);
                        // match NEW unmatched to OLD unmatched by SceneName
                        foreach (var p in unmatched_scenes)
                        {
                            // Once every previous group is used up, the remaining unmatched nodes
                            // are set to -1.
                            if (prev_scene_to_index.Count == 0)
                            {
                                new_to_prev_remap[p.Value.index] = -1;
                            }
                            else
                            {
                                var new_node = p.Value;
                                var new_name = new_node.display_name;
                                string prev_scene_to_delete = null;
                                // try to find by name
                                foreach (var r in prev_scene_to_index)
                                {
                                    var prev_node = r.Value[0];

                                    // Falls back to the source id when the previous node has no
                                    // display name.
                                    var prev_name = (prev_node.display_name ?? prev_node.source_id);
                                    if (IsSimilarSceneName(prev_name, new_name))
                                    {
                                        new_to_prev_remap[new_node.index] = r.Value[0].index;
                                        r.Value.RemoveAt(0);
                                        if (r.Value.Count == 0)
                                        {
                                            prev_scene_to_delete = r.Key;
                                        }
                                        break;
                                    }
                                }
                                if (prev_scene_to_delete != null)
                                {
                                    prev_scene_to_index.Remove(prev_scene_to_delete);
                                }
                            }
                        }
                        // Counts the slots still at -1, that is, scenes left without a match, for
                        // the log line.
                        int count_remapped = 0;
                        foreach (var r in new_to_prev_remap)
                        {
                            if (r == -1)
                                count_remapped += 1;
                        }
                        if (count_remapped > 0)
                        {
                            Log.Write("{0} scenes remains unmatched", count_remapped);
                        }
                        else
                        {
                            Log.Write("all scenes matched by sceneName");
                        }
                    }
                    else if (matched_by_source_id == 0)
                    {
                        Log.Write("all scenes matched by unique_id");
                    }
                    else
                    {
                        Log.Write("{0} scenes matched by unique_id, {1} matched by source_id", new_to_prev_remap.Length - matched_by_source_id, matched_by_source_id);
                    }
                } catch (Exception ex) {
                    Log.WriteError("findMatching", ex);
                }

                return new_to_prev_remap;
            }
        }

        /// <summary>
        /// Ordinal comparison that ignores case: "Wall" equals "WALL", and no culture-specific
        /// rules apply.
        /// </summary>
        private static bool IsSimilarSceneName(string name1, string name2)
        {
            return String.Equals(name1, name2, System.StringComparison.OrdinalIgnoreCase);
        }

        public static string GetSceneName(vim.VimedTreeNode node)
        {
            if (node == null)
                return string.Empty;
            return node.SceneName;
        }
        public static string GetSceneInfo(vim.VimedTreeNode node)
        {
            if (node == null)
                return string.Empty;
            return node.SceneName+" ["+node.display_name+"] ("+node.source_id+")";
        }
        public static string GetSceneNameByIndex(ralveto.Project prj, int scene_index) {
            return GetSceneName(FindSceneByNodeIndex(prj, scene_index));
        }
        public static string GetSceneInfoByIndex(ralveto.Project prj, int scene_index, List<ralveto.Project.Cad> cads_cache = null) {
            return GetSceneInfo(FindSceneByNodeIndex(prj, scene_index, cads_cache));
        }
        public static int GetScenesCount(ralveto.Project prj)
        {
            // scene counts == cad scenes counts by now
            return 1;
        }

        /// <summary>
        /// Searches the CADs in order for the node whose global index (node.index plus the
        /// preceding CADs' counts) equals scene_index. CADs without a link are skipped and add
        /// nothing to the offset. Passing cads_cache avoids re-reading the CAD list on every
        /// lookup.
        /// </summary>
        public static vim.VimedTreeNode FindSceneByNodeIndex(ralveto.Project prj, int scene_index, List<ralveto.Project.Cad> cads_cache = null)
        {
            var cads = (cads_cache==null) ? prj.Prj4_GetCads(null) : cads_cache;
            int indexStartOffset = 0;
            var search_info = new SearchInfo()
            {
                nodeIndex = scene_index,
            };
            foreach(var cad in cads)
            {
                if(cad.link==null) {
                    Log.Write("cad.link == null");
                    continue;
                }
                var root = cad.link.root;

                // Search mode passes null cad and descriptor, so the count returned is the number
                // of distinct source ids visited in this CAD.
                int foundIndex = traverseVimeds(root, null, null, null, null, indexStartOffset, search_info);
                if(search_info.node != null) {
                    return search_info.node;
                }
                // No match in this CAD, so its count is added to the offset before the next CAD is
                // searched.
                indexStartOffset += foundIndex;
            }
            return null;
        }

        /// <summary>
        /// Runs three steps in order: write the scenes to the database with convert off, repack the
        /// viewer scene, and reload the ProjectDef. Each later step runs only if the previous one
        /// returned Ok. The ref projectDef is replaced by the reloaded definition only when the
        /// repack succeeded.
        /// </summary>
        public static ResultInfo SaveProjectInfo(ref ProjectDef projectDef, ralveto.Project prj) {
            int ignore_doc_id;
            var ret = SaveProjectInfo(prj.sqliteConnection, prj.CurrentBranchFolderPath(), projectDef, prj, -1, null, out ignore_doc_id, false);
            if(ret.IsOk) {
                var xa = RevisionControl.Try(() =>
                {
                    bool useLossyCompression = false;
                    // get settings_json{lm_settings{lhOpt(24bits), lCompMethod(0-8bits,1-floats)}}
                    getContent(prj, ContentType.SETTINGS, 0);
                    var scene_ed_settings_json = prj.Prj4_EditorSceneSettingsJson();
                    if(scene_ed_settings_json != null) {
                        bool lhOpt = false;
                        LitJson.JsonData lm_settings_def;
                        // Lossy compression is chosen when lm_settings.lhOpt is true, or otherwise
                        // when lCompMethod equals 1. Missing keys leave it off.
                        if(scene_ed_settings_json.TryGetValue("lm_settings", out lm_settings_def)) {
                            lm_settings_def.TryGetValue("lhOpt", out lhOpt);
                            if(lhOpt) {
                                useLossyCompression = true;
                            } else {
                                int lCompMethod = 0;
                                lm_settings_def.TryGetValue("lCompMethod", out lCompMethod);
                                if(lCompMethod == 1) {
                                    useLossyCompression = true;
                                }
                            }
                        }
                    }
                    // getContent above ensures the settings file is downloaded before
                    // Prj4_EditorSceneSettingsJson reads it.
                    return saveViewerScene4(prj, useLossyCompression);
                }, "saveViewerScene4");
                if(xa.IsOk) {

                    // A local is needed because the out parameter cannot be assigned from inside
                    // the lambda. It is copied into projectDef after Try returns.
                    vim.ProjectDef projectDef_ = null;
                    xa = RevisionControl.Try(() =>
                    {
                        return LoadProjectInfo(prj, out projectDef_, null, null, false, fromSave: true);
                    }, "tryLoadProjectInfo");
                    projectDef = projectDef_;
                }
                return xa;
            }
            return ret;
        }

        /// <summary>
        /// Looks up an existing row for this revision, type and document. With no row, no current
        /// content, or empty content, the whole list is inserted as a new row. Otherwise each index
        /// whose stored file name differs is updated in place, and indices with no current location
        /// are skipped.
        /// </summary>
        private static void insertOrUpdateDocContent(ralveto.Project.CadContent content, SQLite.SQLiteConnection dbc, DocumentContentType type, VimedsLocation loc, int project4_revision_id, int document_id) {
            var cont_row = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.project_revision_id==project4_revision_id && row.type==type && row.document_id==document_id).FirstOrDefault();
            bool has_cont = (cont_row!=null);
            // For example, a stored name "a" against a new "a" at index 0 is skipped and logged,
            // while "b" against "c" at index 1 is updated.
            if(has_cont == false || content == null || content.Pathes() == 0) {
                // no content or now use new : insert new all
                insertDocContent(dbc, type, loc, project4_revision_id, document_id);
                return;
            } else {
                for(int i = 0; i < loc.list.Count; ++i) {
                    var l = loc.list[i];
                    if(content.GetLocation(i) != null) {
                        if(!String.Equals(content.GetLocation(i).file_name, l.file_name)) {
                            content.UpdateLocation(i, l);
                        } else {
                            Log.Write("DocContent:SkipLoc   '{0}':{1} same file exist '{2}'", type, i, l.file_name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty location list inserts no row, but the log line is still written.
        /// </summary>
        private static void insertDocContent(SQLite.SQLiteConnection dbc, DocumentContentType type, VimedsLocation loc, int project4_revision_id, int document_id) {
            if(loc.list.Count > 0) {
                var cont_scen = new ralveto.db.DocumentContent()
                {
                    uuid = Guid.NewGuid().ToString("N"),
                    document_id = document_id,
                    type = type,
                    location = vim.VimedsLocation.SerializeToBytes(loc),
                    project_revision_id = project4_revision_id,
                };
                dbc.Insert(cont_scen);
            }
            Log.Write("DocContent.InsertLoc '{0}', count = {1}", type, loc.list.Count);
            foreach(var l in loc.list) {
                Log.Write("                     '{0}'", l.file_name);
            }
        }

        /// <summary>
        /// Each newly created document receives a PATHS row holding its source name ("Unknown"
        /// without a source) and the current vimed version, so GetVimedVersion can read it back
        /// later.
        /// </summary>
        private static void insertPathContent(SQLite.SQLiteConnection dbc, CadVimedScene s, int project4_revision_id, int document_id) {
            var loc_bytes = vim.PathLocation.SerializeToBytes(new PathLocation
            {
                items = new List<string>(1) { (s.source != null) ? s.source.source_name : "Unknown" },
                desc = new ObjectDescripData
                {
                    descriptions = new List<EntryStringString>
                    {
                        new EntryStringString() { key=VimedVersionKey, value=VimedVersionStr },
                    },
                },
            });
            var cont_path = new ralveto.db.DocumentContent
            {
                uuid = Guid.NewGuid().ToString("N"),
                document_id = document_id,
                type = DocumentContentType.PATHS,
                location = loc_bytes,
                project_revision_id = project4_revision_id,
            };
            dbc.Insert(cont_path);

        }

        // trick to remove line wrapping at generated code by [cs2js]
        private static string VimedVersionStr { get { return 0x2b.ToString(); } }

        /// <summary>
        /// Serializes the node for the log with childs temporarily removed, and restores them in
        /// finally even if serialization throws.
        /// </summary>
        private static void logNode(VimedTreeNode node, int prev_body_index, int vimedDesc_node_index)
        {
            // null childs for log -> avoid exception by serialize
            var node_childs_bak = node.childs;
            try {
                node.childs = null;
                Log.Write("node:'{2}->{1}', vsd_node_idx:{3} : [{0}]", LitJson.JsonMapper.ToJson(node), node.index, prev_body_index, vimedDesc_node_index);
            } finally {
                node.childs = node_childs_bak;
            }
        }

        /// <summary>
        /// сохраняет вьюверную сцену в базу данных текущего редакторского проекта
        // important to not change prev versions
        // for old links
        // but new links 
        // links MUST be placed at the end because of Content can REPLACE itself by local file of old revision
        /// </summary>
        public static ResultInfo SaveProjectInfo(SQLite.SQLiteConnection dbc, string p4Folder, ProjectDef projectDef, ralveto.Project prj, int project4_revision_id, string sRev, out int document_id_, bool convert) {
            // Inside RevisionControl.Try and a transaction opened only when none is active, this
            // writes the settings, skybox and watermark content first. Each scene is then matched
            // to an existing document by cad_guid, or a new document with a PATHS row is created.
            // The scene's link tree is rebuilt while scene, property and user-property locations
            // are assigned, those three content rows are written, and the link row is inserted or
            // overwritten. document_id_ ends as the last existing document matched, or the first
            // document created if none matched.
            document_id_ = 0;
            int document_id_first = 0;
            var result = RevisionControl.Try(()=>
            {
            // -1 selects the project's current revision.
            if(project4_revision_id == -1)
                project4_revision_id = prj.currentProjectRev.id;

            document_id_first = 0;
            // save materials collections links & paths
            var IsInTransaction = dbc.IsInTransaction;
            try {

            // Rows are written inside a transaction opened only when the connection has none, so
            // everything below commits together.
            if(!IsInTransaction) { dbc.BeginTransaction(); }

            // settings, skybox, watermark, forec update light maps
            foreach(var type in new ContentType[] { ContentType.SETTINGS, ContentType.SKYBOX, ContentType.WATERMARK }) {
                string fileName = null;
                string fileFullPath = null;
                switch(type) {
                case ContentType.SETTINGS:
                    fileName = (projectDef.prms.settings_file);
                    fileFullPath = (projectDef.prms.settings_full_path);
                    break;
                case ContentType.SKYBOX:
                    fileName = (projectDef.prms.skybox_file);
                    fileFullPath = (projectDef.prms.skybox_full_path);
                    break;
                case ContentType.WATERMARK:
                    fileName = (projectDef.prms.watermark_file);
                    fileFullPath = (projectDef.prms.watermark_full_path);
                    break;
                }
                // The three file types are pushed regardless of whether a name was set in
                // projectDef.
                prj.Prj4_UpdateContent(fileName, fileFullPath, type);
            }

            var cads = prj.Prj4_GetCads(null);
            if(projectDef.scenes == null || projectDef.scenes.Count == 0) {
                Log.Write("projectDef have no scenes (no vimed changes?)");
            }
            foreach (var s in projectDef.scenes)
            {
                int obj_doc_id = 0;
                // A scene without a source never matches an existing document and always creates a
                // new one.
                var doc = (cads == null) ? null : cads.Find(c=>s.source != null && c.external_uuid == s.source.cad_guid);
                if(doc == null) {
                    var insert_doc = new ralveto.db.Document()
                    {
                        uuid = Guid.NewGuid().ToString("N"),
                        external_uuid = Guid.NewGuid().ToString("N"),
                        type = ralveto.db.DocumentType.DOCUMENT,
                        created_project_revision_id = project4_revision_id,
                    };
                    dbc.Insert(insert_doc);
                    // A created document sets the reported id only when none is set yet, while a
                    // matched document overwrites it.
                    if(document_id_first == 0) document_id_first = insert_doc.id;
                    obj_doc_id = insert_doc.id;

                    insertPathContent(dbc, s, project4_revision_id, insert_doc.id);

                } else {
                    // When an exported CAD is named, only its document is updated, and other
                    // existing documents are skipped with no rows written. New documents are not
                    // affected by this filter.
                    if(!String.IsNullOrEmpty(projectDef.exported_cad_guid) && doc.external_uuid != projectDef.exported_cad_guid) { continue; }
                    document_id_first = obj_doc_id = doc.id;
                    updateVimedVersion(doc, VimedVersionStr);
                }

                // The placeholder root is overwritten with the scene descriptor's fields and an
                // index from the callback during traverseVimeds.
                var link_loc = new vim.LinkLocation()
                {
                    root = new vim.VimedTreeNode { index = -1, childs = new List<vim.VimedTreeNode>() },
                    base_points = s.base_points,
                };

                var vimedLocs = new VimedsLocation { list = new List<ItemLocation>() };
                var propsLocs = new VimedsLocation { list = new List<ItemLocation>() };
                var userPropsLocs = new VimedsLocation { list = new List<ItemLocation>() };

                // Maps scene_id to location index, so later nodes that reference the scene reuse
                // its index.
                var scenes = new Dictionary<string, int>();
                bool updateProperties = convert;

                // Previous nodes are keyed by unique_id through the indexer, so a repeated id
                // keeps the last node visited.
                Dictionary<ulong, vim.VimedTreeNode> prev_nodes = new Dictionary<ulong, vim.VimedTreeNode>();
                if(doc != null && doc.link != null) {
                    // find prev nodes
                    doc.link.root.traverseChilds(n => {
                        // Collects the previous link's nodes so their stats can be carried over to
                        // the rebuilt nodes.
                        prev_nodes[n.unique_id] = n;
                    });
                }
                // scenes & objects
                traverseVimeds(s.scene, link_loc.root,
                    delegate(VimedSceneDesc vsd, VimedTreeNode node)
                {
                    // Copies stats from the previous node with the same unique_id, so the rebuilt
                    // link keeps them.
                    if(node!=null ) {
                        // update old_node.aabb
                        if(prev_nodes.TryGetValue(vsd.unique_id, out VimedTreeNode prev_node)) {
                            node.stats = prev_node.stats;
                        }
                    }

                    var prefix = p4Folder;

                    // The three location lists grow in step, so one index addresses the scene, its
                    // properties and its user properties. For example, the third distinct scene
                    // gets index 2 in all three lists.
                    int node_index = vimedLocs.list.Count;
                    // перепаривание нод с линтом source_id
                    // process links with same source_id (from group or instances)
                    if(!String.IsNullOrEmpty(vsd.ref_scene_id)) {
                        // A node referencing an earlier scene reuses that scene's index and adds
                        // no locations. This works because traverseVimeds numbers parents before
                        // children. A reference not found yet is logged and the node gets its own
                        // entries.
                        if(!scenes.TryGetValue(vsd.ref_scene_id, out int ref_node_index)) {
                            Log.Write("Can't find scene with id='{0}' in scenes list(cur sz={1})", vsd.ref_scene_id, scenes.Count);
                        } else {
                            // this node added above
                            return ref_node_index;
                        }
                    }

                    if(!String.IsNullOrEmpty(vsd.scene_id)) {
                        // A repeated scene_id is logged as an error, and the node receives the
                        // current list length without adding any locations.
                        if(!scenes.ContainsKey(vsd.scene_id)) {
                            scenes.Add(vsd.scene_id, node_index);
                        } else {
                            logNode(node, -1, vsd.node_index);
                            var caption = String.Format("traverseVimeds : {0} already exist at scenes map", vsd.scene_id);
                            Log.WriteError(caption, null);
                            return node_index;
                        }
                    }

                    // All three locations are built from the descriptor's file name and full path
                    // relative to the branch folder, each marked with cloud_flags 1.
                    var user_props_loc = ralveto.Utils.LocalItemLocation(vsd.user_props_file_name, prefix, vsd.user_props_full_path);
                    user_props_loc.cloud_flags = 1;
                    userPropsLocs.list.Add(user_props_loc);

                    var scene_loc = ralveto.Utils.LocalItemLocation(vsd.file_name, prefix, vsd.full_path);
                    scene_loc.cloud_flags = 1;
                    vimedLocs.list.Add(scene_loc);

                    var prop_loc = ralveto.Utils.LocalItemLocation(vsd.props_file_name, prefix, vsd.props_full_path);
                    prop_loc.cloud_flags = 1;
                    propsLocs.list.Add(prop_loc);

                    return node_index;
                });
                // always convert content
                insertOrUpdateDocContent(doc == null ? null : doc.body, dbc, DocumentContentType.SCENE, vimedLocs, project4_revision_id, obj_doc_id);
                insertOrUpdateDocContent(doc == null ? null : doc.property, dbc, DocumentContentType.OBJECT_PROPERTIES, propsLocs, project4_revision_id, obj_doc_id);
                insertOrUpdateDocContent(doc == null ? null : doc.user_property, dbc, DocumentContentType.USER_PROPERTY, userPropsLocs, project4_revision_id, obj_doc_id);

                bool create_new_links = false;// must be false because old link case requires create content to link

                if ( create_new_links || doc == null || doc.link == null )
                {
                    // append root by scences and properties
                    if(!String.IsNullOrEmpty(link_loc.root.source_id) || !String.IsNullOrEmpty(link_loc.root.vimed_id)) {
                        // A new LINK row is inserted only when the rebuilt root has a source id or
                        // vimed id, and only then is the root given the scene's transform.
                        link_loc.root.transform = s.transform;
                        dbc.Insert(new ralveto.db.DocumentContent
                        {
                            uuid = Guid.NewGuid().ToString("N"),
                            document_id = obj_doc_id,
                            type = DocumentContentType.LINK,
                            location = vim.LinkLocation.SerializeToBytes(link_loc),
                            project_revision_id = project4_revision_id,
                        });
                    }

                }else {
                    // update file
                    var link_content = dbc.Table<ralveto.db.DocumentContent>().Where(row => row.id==doc.link_responce.content_id).First();
                    // and write old link file
                    link_content.location = vim.LinkLocation.SerializeToBytes(link_loc);
                    // The existing link row, found through link_responce.content_id, is
                    // overwritten in place; First throws if that row is missing. This keeps old
                    // links pointing at the same content.
                    dbc.Update(link_content);
                }
                if(doc != null) {
                    // Persists the CAD's in-memory changes, including the vimed version set by
                    // updateVimedVersion.
                    doc.SaveChanges();
                }
            }
            // The scene description is saved once for the whole project, after all scenes.
            prj.Prj4_UpdateSceneDesc(projectDef.scene_desc);

            if(!IsInTransaction) dbc.Commit();

            } catch (Exception) {
                // Rollback runs only for a transaction opened here, and the exception is rethrown
                // so RevisionControl.Try reports it.
                if(!IsInTransaction) { try { dbc.Rollback(); } catch {} }
                throw;
            }

            return ResultInfo.Ok;
            }, "SaveProjectInfo");
            // Assigned after Try because the out parameter cannot be set inside the lambda.
            document_id_ = document_id_first;
            return result;
        }

        /// <summary>
        /// Trims null or nameless entries from the end of the list only, stopping at the last valid
        /// entry. Gaps before it stay in place. For example, [a, null, b, null, nameless] becomes
        /// [a, null, b].
        /// </summary>
        private static void removeEmptyEntries(VimedsLocation items)
        {
            if(items == null || items.list == null || items.list.Count == 0)
                return;

            for (int i = items.list.Count - 1; i >= 0; i--)
            {
                if(items.list[i] != null && items.list[i].file_name != null)
                    break;
                else
                    items.list.RemoveAt(i);
            }
        }
        #endregion


        #region login

        /// <summary>
        /// Wraps the raw ticket string without parsing or validating it.
        /// </summary>
        internal static ITicket CreateTicket(string value)
        {
            return new Ticket(value);
        }

        /// <summary>
        /// Builds an '&amp;'-joined ticket: the user name, then token, avatar, user id, expires and
        /// expiration. It also sets the process-wide UserInfo.CurrentUser as a side effect.
        /// </summary>
        internal static ITicket CreateTicketAndCurrentUser(string email, string uncoded, string token, string avatar, string userId, string expires, string expiration, ServerNode region)
        {
            // '&' in the first field is replaced with '_' so that splitting at '&' still finds the
            // user name in field 0. The other fields are joined as they are.
            uncoded = uncoded.Replace('&', '_');
            var result = new Ticket(uncoded + "&" + token + "&" + avatar + "&" + userId + "&" + expires + "&" + expiration);
            UserInfo.CurrentUser = new UserInfo(result, email, region);
            return result;
        }

        /// <summary>
        /// Splits at '&amp;' and takes fields 0 and 1 as user name and token. For example,
        /// "bob&amp;t0k&amp;x" gives "bob" and "t0k".
        /// </summary>
        internal static bool ExtractUserNameAndToken(string ticketString, out string userName, out string token, out string errMsg)
        {
            var tokens = ticketString.Split('&');
            userName = token = null;
            errMsg = "";

            // With fewer than two fields, both outputs stay null and an error message is set.
            if (tokens.Length < 2)
            {
                errMsg = "invalid ticket format";
                return false;
            }

            userName = tokens[0];
            token = tokens[1];
            return true;
        }

        /// <summary>
        /// Returns null unless the ticket is a Ticket whose value has at least two
        /// '&amp;'-separated fields; otherwise returns the first field.
        /// </summary>
        internal static string GetUserName(ITicket ticket)
        {
            var tc = ticket as Ticket;
            if (tc == null)
                return null;
            var tokens = ticket.Value.Split('&');
            if (tokens.Length < 2)
                return null;
            return tokens[0];
        }
        #endregion

        #region misc

        /// <summary>
        ///   Copy from one stream to another.
        /// </summary>
        /// <remarks>
        /// <para>
        /// We cannot rely on the Stream.CopyTo(), because it is not available in .NET 3.5.
        /// </para>
        /// </remarks>
        /// <param name="source">The source stream</param>
        /// <param name="destination">The destination stream</param>
        /// <param name="buffer">The buffer to use. It must be at least 128 bytes.</param>
        public static void Copy(System.IO.Stream source, System.IO.Stream destination, Byte[] buffer)
        {
            // Reads from the source's current position until Read returns 0, writing each chunk as
            // it arrives, so the whole remainder of the source is copied. The destination is
            // flushed once at the end.
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (buffer.Length < 128)
                throw new ArgumentException("Buffer is too small", "buffer");

            // A 0-byte read is the only stop condition, so a source that never reports end of
            // stream keeps this loop running.
            bool done = false;
            while (!done)
            {
                // Only the n bytes actually read are written, so short reads are handled.
                int n = source.Read(buffer, 0, buffer.Length);
                if (n > 0)
                    destination.Write(buffer, 0, n);
                else
                {
                    destination.Flush();
                    done = true;
                }
            }
        }

        /// <summary>
        /// Tries to read the stream into an array sized to its Length. If Length or the read throws
        /// NotSupportedException, as non-seekable streams do, it falls back to copying into a
        /// MemoryStream.
        /// </summary>
        public static byte[] GetStreamBytes(Stream s1)
        {
            try
            {
                // Allocates exactly Length bytes and fills them with a single Read from the
                // current position.
                byte[] ba = new byte[s1.Length];
                var err = s1.Read(ba, 0, (int)s1.Length);
                return ba;
            }
            catch(NotSupportedException)
            {
                // The fallback copies in 16 KiB chunks until the stream ends, so the final size
                // does not need to be known in advance.
                const int maxSize = 1024 * 16;
                byte[] buffer = new byte[maxSize];
                using (MemoryStream destination = new MemoryStream())
                {
                    Utils.Copy(s1, destination, buffer);
                    return destination.ToArray();
                }
            }
        }
        #endregion
    }
}
