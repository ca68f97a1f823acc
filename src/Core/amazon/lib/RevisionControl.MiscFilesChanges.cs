/*
 * Builds item lists and request bodies that connect a project's miscellaneous files with cloud
 * storage and the web API. For tracks and sheets, one method lists the stored objects under the
 * type's prefix and pairs each thumbnail with its full object. Tracks also get their sound and the
 * web API's track list; sheets get a description read in parallel. Each pair becomes an item with
 * pre-signed links. For viewpoints, SViewPoint objects are serialized into single or batched
 * request parameters, sent with the method matching the operation code, and replies are parsed
 * back into viewpoints or per-entry results. Inputs and outputs travel on the SMiscFileOperation
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib.WebStorage;
using LitJson;
using ralveto;
using vim;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;

using static amazon.lib.Web;

namespace amazon.lib
{

    public static partial class RevisionControl
    {
        
        public partial class MiscFilesWeb : vim.MiscFilesAPI.Web
        {
            // ----------    tracks
            static private SMiscFileItem getTrackItem(MiscFileInfo it, JsonData tracksData, List<MiscFileInfo> files_list, SMiscFileOperation op)
            {
                // The thumbnail entry `it` supplies the preview link, and the track and sound
                // objects are looked up under the same name. Either may be absent, which leaves
                // its link null while the item is still returned.
                MiscFileInfo guid_png = findKey(Project.FileType.kTrack, it.name, files_list);
                MiscFileInfo guid_mp3 = findKey(Project.FileType.kTrackSound, it.name, files_list);

                int duration = 0;
                string firstFrame = null;
                // Duration and first frame come from the web API's track list, and only when a
                // full track object exists. Otherwise they stay 0 and null.
                if (guid_png != null && tracksData != null)
                {
                    
                    getTrackInfo(tracksData, Path.GetFileName(it.name), out duration, out firstFrame);
                }

                    // The bare file name serves as both title and id, so two thumbnails with the
                    // same file name in different folders would produce items with equal ids.
                    string title = Path.GetFileName(it.name);
                    SMiscFileItem item = new SMiscFileItem()
                    {
                        belbevik_id = -1,
                        Title = title,
                        Id = title,
                        type = SMiscFileItem.TypeEnum.kSoundNarrationPair,
                        previewImageLink = (op.project as BelbevikProject).client.GetPreSignedUrl(it.key, 120, true),
                        fullImageLink = (guid_png == null || string.IsNullOrEmpty(guid_png.key)) ? null : (op.project as BelbevikProject).client.GetPreSignedUrl(guid_png.key, 120, true),
                        soundLink = (guid_mp3 == null || string.IsNullOrEmpty(guid_mp3.key)) ? null : (op.project as BelbevikProject).client.GetPreSignedUrl(guid_mp3.key, 120, true),
                        created = it.date,
                        durationSec = duration,
                        firstFrame = firstFrame
                    };
                    return item;
                
            }

            /// <summary>
            /// Turns a sheet thumbnail into an item, or returns null (after logging) when either
            /// the sheet object or the sheet's entry in the description is missing. The thumbnail
            /// name minus the image extension must match a sheet object in files_list, and its file
            /// name must equal a sheet id, e.g. ".../42" followed by the extension maps to sheet
            /// 42.
            /// </summary>
            static private SMiscFileItem getSheetTilesData(MiscFileInfo it, SSheets sheets, List<MiscFileInfo> files_list, SMiscFileOperation op)
            {
                // Replace removes every occurrence of the extension, not just a trailing one.
                string pathNoExt = it.name.Replace(SSheet.IMAGE_EXT, "");
                MiscFileInfo obj_ref = findKey(Project.FileType.kSheet, pathNoExt, files_list);
                if (obj_ref == null)
                {
                    Log.Write("No sheet for thumb file : {0}", pathNoExt);
                    return null;
                }

                string name = Path.GetFileName(pathNoExt);
                int id = -1;
                // With no sheets description loaded, id stays -1 and every thumbnail is rejected
                // below.
                if (sheets != null)
                {
                    foreach (SSheet sh in sheets.sheets)
                    {
                        if (sh.id.ToString() == name)
                        {
                            name = sh.GetName();
                            id = sh.id;
                            break;
                        }
                    }
                }
                if (id == -1)
                {
                    Log.Write("No sheet data for file : {0}", pathNoExt);
                    return null;
                }
                int ts = 120;
                // Unlike track items, the creation date is converted to UTC here.
                SMiscFileItem item = new SMiscFileItem()
                {
                    belbevik_id = -1,
                    Title = name,
                    Id = id.ToString(),
                    type = SMiscFileItem.TypeEnum.kSheet,
                    previewImageLink = (op.project as BelbevikProject).client.GetPreSignedUrl(it.key, ts, true),
                    fullImageLink = (obj_ref == null || string.IsNullOrEmpty(obj_ref.key)) ? null : (op.project as BelbevikProject).client.GetPreSignedUrl(obj_ref.key, ts, true),
                    created = it.date.ToUniversalTime(),
                };
                return item;

            }

            /// <summary>
            /// Lists the storage objects of op.fileType and fills op.out_items, with one item per
            /// thumbnail that could be matched. For sheets, the description file is read
            /// asynchronously while the listing runs. The event is waited on before the first sheet
            /// item is built, or after the loop if no item was built. A final wait in the finally
            /// block guarantees the read callback has finished before the method returns on any
            /// path, including the early error returns.
            /// </summary>
            static private ResultInfo TrackOrSheetsGetChanges(SMiscFileOperation op)
            {
                IAsyncResult ar = null;
                ManualResetEvent eventSheet = null;
                ResultInfo readSheetsInfo = new ResultInfo();
                using (new ralveto.Utils.LogStopwatch("TrackOrSheetsGetChanges " + op.fileType))
                {
                    try
                    {
                        // The stream is filled by the asynchronous read and deserialized inside
                        // its callback, so it must stay alive until eventSheet is set.
                        MemoryStream fs = new MemoryStream();
                        IMiscFileInfoHolder holder;

                        if (op.fileType == Project.FileType.kSheet)
                        {
                            // Only sheets create the event, so for tracks every wait below is
                            // skipped because eventSheet is null.
                            eventSheet = new ManualResetEvent(false);
                            string path_sheets = Project.MakePath(Project.FileType.kSheet, SSheet.SHEETS_DESC_FILE);
                            ar = (op.project as BelbevikProject).client.BeginReadingAnObject(path_sheets, fs, "", null, true, (IAsyncResult ar1) =>
                            {
                                try
                                {
                                    // The end call takes the client's own result (ar, not ar1), which
                                    // is assigned once BeginReadingAnObject returns.
                                    SpinWait.SpinUntil(() => ar != null);
                                    // If the read ends without success and without an exception,
                                    // op.sheets stays null and readSheetsInfo keeps its default
                                    // value. Each sheet thumbnail is then rejected in
                                    // getSheetTilesData.
                                    if ((op.project as BelbevikProject).client.EndReadingAnObject(ar))
                                    {
                                        op.sheets = SSheets.Deserialize(fs);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Write("ERROR at MiscFiles.TrackOrSheetsGetChanges : failed loading sheetDesc: {0}", ex.Message);
                                    // This result is written on the callback thread and read only
                                    // after eventSheet has been waited on.
                                    readSheetsInfo = new ResultInfo(Result.NothingLetsTry, ex.Message, ex);
                                }
                                finally
                                {
                                    // Signalling in finally releases the waiting thread even when
                                    // deserialization throws.
                                    eventSheet.Set();
                                }
                            }, null);
                        }

                        string prefix = Project.MakePath(op.fileType, "");
                        // An empty prefix name yields the folder path of the file type, so the
                        // listing covers every object of that type.
                        ResultInfo res1 = (op.project as BelbevikProject).client.ListingObjectsInProject(out holder, ListingObjectsFlags.SkipEmpty, prefix);
                        if (res1.res != Result.Success)
                        {
                            Log.Write("ERROR at MiscFiles.TrackOrSheetsGetChanges : failed ListingObjects: {0}", res1.info);
                            return res1;
                        }

                        JsonData jTracks = null;
                        if (op.fileType == Project.FileType.kTrack)
                        {
                            // The track list is needed only for tracks. A failed request aborts
                            // the whole operation rather than producing items without durations.
                            jTracks = Request(Methods.trackList, out res1, "project_id", op.projectReference.BucketName);
                            if (res1.res == Result.Success)
                                jTracks = jTracks["entities"];
                            else
                            {
                                Log.Write("MiscFiles.TrackOrSheetsGetChanges.trackList failed : {0}", res1);
                                return new ResultInfo(res1.res, "MiscFiles.TrackOrSheetsGetChanges.trackList", null);
                            }
                        }

                        IDictionary<string, MiscFileInfo> storageData = holder.GetList();
                        List<MiscFileInfo> resD = new List<MiscFileInfo>(), resM = new List<MiscFileInfo>();
                        string sheetDescFileName = Project.MakePath(Project.FileType.kSheet, SSheet.SHEETS_DESC_FILE);
                        DateTime? sheetsModifiedTime = null;
                        // Thumbnails of the requested type become candidates in resD. Everything
                        // else goes to resM, the lookup pool for full objects, so a thumbnail is
                        // never matched against itself.
                        foreach (KeyValuePair<string, MiscFileInfo> item in storageData)
                        {
                            MiscFileInfo it = item.Value;
                            string name = it.name;
                            if (Project.IsThumbnailName(it.name) &&
                                Project.GetTypeFromPath(it.name) == op.fileType)
                            {
                                resD.Add(item.Value);
                            }
                            else
                            {
                                resM.Add(item.Value);
                            }

                            // The description file's modification time is captured once and used
                            // later to date the sheets when the description carries no date of its
                            // own.
                            if (op.fileType == Project.FileType.kSheet && !sheetsModifiedTime.HasValue)
                            {
                                if (name == sheetDescFileName)
                                {
                                    sheetsModifiedTime = (item.Value.date).ToUniversalTime();
                                }
                            }
                        }

                        // A track's sound lies beside the tracks (.sounds), outside the listing above.
                        IMiscFileInfoHolder sounds;
                        // A failed sounds listing is ignored, and tracks then get a null
                        // soundLink.
                        if (op.fileType == Project.FileType.kTrack && (op.project as BelbevikProject).client.ListingObjectsInProject(out sounds, ListingObjectsFlags.SkipEmpty, Project.MakePath(Project.FileType.kTrackSound, "")).res == Result.Success)
                            resM.AddRange(sounds.GetList().Values);

                        op.out_items = new List<SMiscFileItem>(resD.Count);
                        foreach (var it in resD)
                        {

                            SMiscFileItem item = null;
                            switch (op.fileType)
                            {
                                case Project.FileType.kTrack:
                                    item = getTrackItem(it, jTracks, resM, op);
                                    break;
                                case Project.FileType.kSheet:
                                    // The event is nulled after the first wait so later thumbnails
                                    // don't wait again, and a failed description read aborts the
                                    // operation at that point.
                                    if (eventSheet != null)
                                    {
                                        eventSheet.WaitOne();
                                        eventSheet = null;
                                        if (readSheetsInfo.res != Result.Success)
                                            return readSheetsInfo;
                                    }
                                    item = getSheetTilesData(it, op.sheets, resM, op);
                                    break;

                                default:
                                    break;
                            }
                            if (item != null)
                            {
                                op.out_items.Add(item);

                            }
                        }

                        if (op.fileType == Project.FileType.kSheet)
                        {
                            // This covers the case where no sheet thumbnail was listed, so the
                            // description read was never waited on in the loop.
                            if (eventSheet != null)
                            {
                                eventSheet.WaitOne();
                                eventSheet = null;
                                if (readSheetsInfo.res != Result.Success)
                                    return readSheetsInfo;
                            }

                            if (op.sheets != null)
                            {
                                // A default date means the description held none.
                                // sheetsModifiedTime is also default if the description file was
                                // not in the listing.
                                if (op.sheets.dateModifiedUTC == default(DateTime))
                                {
                                    op.sheets.dateModifiedUTC = sheetsModifiedTime.GetValueOrDefault();
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Waiting here keeps the callback from writing to op or readSheetsInfo
                        // after the method has returned. The event is nulled after every earlier
                        // wait, so this runs only on early exits.
                        if (eventSheet != null)
                        {
                            eventSheet.WaitOne();
                            eventSheet = null;
                        }
                    }
                }
                return new ResultInfo();
            }

            // ----------     viewpoints    ------------------------
            VisGroup packVisGroup(VisGroup visibilityRoot)
            {
                // Returns the visibility tree to send, or null when it adds nothing. A null root
                // stays null, and a root without children is returned whole. A root is also
                // returned whole when any direct child's flags differ from its own. Only direct
                // children are compared, so a deeper child with different flags is still dropped
                // when all direct children match.
                if (visibilityRoot == null)
                    return null;
                if (visibilityRoot.childs == null || visibilityRoot.childs.Count == 0)
                    return visibilityRoot;
                foreach (VisGroup gr in visibilityRoot.childs)
                {
                    if (visibilityRoot.flags != gr.flags)
                        return visibilityRoot;
                }
                // visibilityRoot.childs.Count > 0 && all flags in visibilityRoot.childs equal to visibilityRoot.flags
                // then we just need the flags as visibility parameter
                return null;
            }
            /// <summary>
            /// Packs the optional viewpoint settings into a JSON string for the "description"
            /// field, or returns null when none are set. owningSourceId is written only when one of
            /// the other settings already opened the description. On its own it yields null.
            /// sheetPosition is stored as a JSON string nested inside this JSON, which
            /// parseViewpoint expects.
            /// </summary>
            static string formVPExtParams(SViewPoint vp)
            {
                if (vp.walkMode || vp.itemPosition > 0 || vp.cameraHeight != 0 || !string.IsNullOrEmpty(vp.sheetGuid) || !string.IsNullOrEmpty(vp.sheetViewPortId))
                {
                    var desc = new JsonData();
                    if (vp.itemPosition > 0)
                        desc["itemPosition"] = vp.itemPosition;
                    if (vp.walkMode)
                        desc["walkMode"] = vp.walkMode;
                    if (vp.cameraHeight != 0)
                        desc["cameraHeight"] = vp.cameraHeight;
                    if (!string.IsNullOrEmpty(vp.sheetGuid))
                    {
                        desc["sheetGuid"] = vp.sheetGuid;
                        desc["sheetPosition"] = JsonMapper.ToJson(vp.SheetPosition);
                    }
                    if (!string.IsNullOrEmpty(vp.sheetViewPortId))
                    {
                        desc["sheetViewPortId"] = vp.sheetViewPortId;
                    }
                    if (!string.IsNullOrEmpty(vp.owningSourceId))
                    {
                        desc["owningSourceId"] = vp.owningSourceId;
                    }
                    return JsonMapper.ToJson(desc);
                }
                else
                    return null;
            }
            /// <summary>
            /// Builds the parameters for a single-viewpoint request. The id is attached only when
            /// it is 0 or more, which addOrChangeViewpoint relies on to tell an edit from an add.
            /// synchronizable is sent as the lowercase inverse of changedByUser, e.g. changedByUser
            /// false becomes "true".
            /// </summary>
            RequestParams formVPParams(SViewPoint vp, int id)
            {
                RequestParams prms = new RequestParams();
            if (id >= 0)
                prms.Add(VIEWPOINT_ID_TAG, id.ToString());
            prms.Add("name", vp.name,
                "type", ((int)vp.viewType).ToString(),
                "camera", JsonMapper.ToJson(vp.camera),
                "uuid", vp.guid,
                "synchronizable", (!vp.changedByUser).ToString().ToLower());
                string description = formVPExtParams(vp);
                if (!string.IsNullOrEmpty(description))
                    prms.Add("description", description);
                if (vp.sections != null)
                    prms.Add("sections", JsonMapper.ToJson(vp.sections));
                VisGroup visibilityRootPacked = packVisGroup(vp.visibilityRoot);
                if (visibilityRootPacked != null)
                    prms.Add("visibility", JsonMapper.ToJson(visibilityRootPacked));
                return prms;
            }

            /// <summary>
            /// Pairs one request's parameters with the operation code that decides which web method
            /// sends them.
            /// </summary>
            class VPParams
            {
                public RequestParams prms;
                public SMiscFileOperation.Code code;
            }
            /// <summary>
            /// Emits the accumulated batch and starts a fresh one once it holds more than maxElems
            /// entries. A batch of 300 stays while a 301st triggers a flush, so with maxElems 300
            /// each full batch carries 301 entries. A fresh JsonData is not an array until
            /// something is added, so an empty batch is never emitted, even with maxElems 0.
            /// </summary>
            void flushVPParams(ref JsonData data, SMiscFileOperation.Code code, List<VPParams> res, int maxElems)
            {
                if (data.IsArray && data.Count > maxElems)
                {
                    RequestParams prms = new RequestParams();
                    prms.Add("viewpoints", JsonMapper.ToJson(data));
                    res.Add(new VPParams() { prms = prms, code = code });
                    data = new JsonData();
                }
            }
            /// <summary>
            /// Splits the viewpoints into batches of request parameters. Items without a viewpoint
            /// are skipped. addBatchData is sent with `code`, and editBatchData is always sent as
            /// kAddJsonOnly. For kUpdateJsonOnly, an item with a cloud id contributes only id,
            /// camera and sections to the `code` batch. An item with a negative id gets the full
            /// description in the add batch. Example: 650 new viewpoints with kAddJsonOnly give
            /// batches of 301, 301 and 48.
            /// </summary>
            List<VPParams> formVPParams(List<SMiscFileItem> viewpoints, SMiscFileOperation.Code code)
            {
                var list = new List<VPParams>();
                JsonData addBatchData = new JsonData();
                JsonData editBatchData = new JsonData();
                int maxVpsInBatch = 300;
                foreach (var item in viewpoints)
                {
                    var vp = item.viewpoint;
                    if (vp != null)
                    {
                        JsonData useData = addBatchData;
                        JsonData data = new JsonData();
                        // A cloud id of 0 or more marks an existing viewpoint, so only the fields
                        // an edit changes are sent.
                        if (code == SMiscFileOperation.Code.kUpdateJsonOnly && item.belbevik_id >= 0)
                        {
                            data["id"] = item.belbevik_id;
                        }
                        else
                        {
                            if (code == SMiscFileOperation.Code.kUpdateJsonOnly && item.belbevik_id < 0)
                            {
                                useData = editBatchData;
                            }
                            data["name"] = vp.name;
                            data["type"] = ((int)vp.viewType).ToString();
                            data["uuid"] = vp.guid;
                            data["synchronizable"] = (!vp.changedByUser).ToString().ToLower();
                            string description = formVPExtParams(vp);
                            if (!string.IsNullOrEmpty(description))
                                data["description"] = description;
                            VisGroup visibilityRootPacked = packVisGroup(vp.visibilityRoot);
                            if (visibilityRootPacked != null)
                                data["visibility"] = JsonMapper.ToJson(visibilityRootPacked);
                        }
                        data["camera"] = JsonMapper.ToJson(vp.camera);
                        if (vp.sections != null)
                            data["sections"] = JsonMapper.ToJson(vp.sections);
                        useData.Add(data);
                        // Both accumulators are checked after every entry, so each is cut as soon
                        // as it passes the limit, independently of the other.
                        flushVPParams(ref addBatchData, code, list, maxVpsInBatch);
                        flushVPParams(ref editBatchData, SMiscFileOperation.Code.kAddJsonOnly, list, maxVpsInBatch);
                    }
                }
                // The final flushes with a limit of 0 send whatever remains, and the `code` batch
                // comes before the add batch in the result list.
                flushVPParams(ref addBatchData, code, list, 0);
                flushVPParams(ref editBatchData, SMiscFileOperation.Code.kAddJsonOnly, list, 0);
                return list;
            }

            /// <summary>
            /// Rebuilds an SViewPoint from one server entity. name, type and camera are required,
            /// since indexing them fails when absent. A missing "synchronizable" counts as false,
            /// so the viewpoint is marked changedByUser. A missing uuid gets a new random guid, and
            /// a missing id yields cloudId -1. A description that fails to parse is logged, and the
            /// viewpoint is returned with whatever fields were set before the failure.
            /// </summary>
            SViewPoint parseViewpoint(JsonData jvp, out int cloudId)
            {
                bool synchronizable = false;
                jvp.TryGetValue("synchronizable", out synchronizable);
                bool changedByUser = !synchronizable;
                string guid;
                bool hasUuid = jvp.TryGetValue("uuid", out guid);
                if (!hasUuid)
                {
                    guid = Guid.NewGuid().ToString();
                }
                if (!jvp.TryGetValue("id", out cloudId))
                    cloudId = -1;
                var vp = new SViewPoint
                {
                    name = (string)jvp["name"],
                    viewType = (SViewPoint.ViewType)(int)jvp["type"],
                    changedByUser = changedByUser,
                    camera = JsonMapper.ToObject<CameraTransform>((string)jvp["camera"]),
                    guid = guid

                };
                string sections;
                if (jvp.TryGetValue("sections", out sections))
                    vp.sections = JsonMapper.ToObject<SSections>(sections);
                JsonData vis;
                // Visibility is taken only when it arrives as a JSON string, matching how the
                // request builders send it. Other shapes are ignored.
                if (jvp.TryGetValue("visibility", out vis) && (vis.IsString && !vis.IsArray))
                    vp.visibilityRoot = JsonMapper.ToObject< VisGroup>(vis.ToString());
                JsonData jDesc;
                if (jvp.TryGetValue("description", out jDesc))
                {
                    try
                    {
                        // The description may arrive either as a string holding JSON or as an
                        // already-parsed object. Both end up as an object here.
                        if (jDesc.IsString)
                            jDesc = JsonMapper.ToObject(jDesc.GetString());
                        if (jDesc.IsObject)
                        {
                            int ipos;
                            jDesc.TryGetValue("itemPosition", out ipos);
                            vp.itemPosition = ipos;
                            bool walkMode;
                            jDesc.TryGetValue("walkMode", out walkMode);
                            vp.walkMode = walkMode;
                            float cameraHeight;
                            string ch;
                            // cameraHeight is read as text and parsed. If it is absent or
                            // unparsable, the height becomes 0.
                            jDesc.TryGetValue("cameraHeight", out ch);
                            float.TryParse(ch, out cameraHeight);
                            vp.cameraHeight = cameraHeight;
                            string sheet;
                            jDesc.TryGetValue("sheetGuid", out sheet);
                            vp.sheetGuid = sheet;
                            string sheetPos;
                            if (jDesc.TryGetValue("sheetPosition", out sheetPos))
                                vp.SheetPosition = JsonMapper.ToObject<Vector3>(sheetPos);
                            string viewPortId;
                            if (jDesc.TryGetValue("sheetViewPortId", out viewPortId))
                                vp.sheetViewPortId = viewPortId;
                            string owningSourceId;
                            if (jDesc.TryGetValue("owningSourceId", out owningSourceId))
                                vp.owningSourceId = owningSourceId;
                        }
                    }
                    catch
                    {
                        string desc;
                        jvp.TryGetValue("description", out desc);
                        Log.Write("ERROR parsing vp desc : '{0}'", desc);
                    }
                }

                return vp;
            }

            /// <summary>
            /// Replaces op.out_items with one item per entity in jData["entities"], each built
            /// through Project.MiscFileItem.create with the current local time and carrying the
            /// parsed viewpoint.
            /// </summary>
            void getViews(SMiscFileOperation op, JsonData jData)
            {
                JsonData data_tmp = jData["entities"];
                op.out_items = new List<SMiscFileItem>();

                foreach (JsonData jvp in data_tmp)
                {
                    int cloudId;
                    var vp = parseViewpoint(jvp, out cloudId);
                    var fp = new Project.MiscFileItem()
                    {
                        guid = vp.guid,
                        id = cloudId,
                        title = vp.name,
                        type = Project.FileType.kViewpoint
                    };
                    var item = fp.create(DateTime.Now);
                    item.viewpoint = vp;
                    op.out_items.Add(item);
                }
            }

            /// <summary>
            /// Appends one entry to op.out_items for each result in a batch reply. Failed entries
            /// add null so positions still line up with the request order. The flag starts true and
            /// is cleared by the first successful entry. The call therefore reports a failure only
            /// when no entry succeeded, which includes an empty reply. The failure code comes from
            /// the last failing entry, and all failure messages are joined with "; ".
            /// </summary>
            ResultInfo parseViewpointBatchResult(JsonData view_data, SMiscFileOperation op)
            {
                if (op.out_items == null)
                    op.out_items = new List<SMiscFileItem>();
                bool anySuccess = true;
                Result dirtyResult = Result.NothingLetsTry;
                string dirtyInfo = "";
                foreach (JsonData data in view_data)
                {
                    int zip_res = (int)data["result"];
                    Result res;
                    if ((res = Web.convertResult(zip_res)) != Result.Success)
                    {                        
                        // A "viewpoints exist" code is reported as ChangedOnStorage, and every
                        // other failure keeps its converted result.
                        dirtyResult = zip_res == (int)ResultCode.kVpsExist ? Result.ChangedOnStorage : res;
                        string dirtyInfoPart;
                        data.TryGetValue("message", out dirtyInfoPart);
                        dirtyInfo += dirtyInfoPart;
                        dirtyInfo += "; ";
                        Log.Write("{2} : {1}:{0}", dirtyInfoPart, res, op.code);
                        op.out_items.Add(null);
                        continue;
                    }
                    anySuccess = false; 
                    var item = new SMiscFileItem()
                    {
                        type = SMiscFileItem.TypeEnum.kViewPoint
                    };
                    // Successful entries without a "data" object still yield an item, but its
                    // cloud id and uuid are left unset.
                    var jData = data["data"];
                    if (jData != null)
                    {
                        item.belbevik_id = (int)jData["id"];
                        string guid;
                        if (jData.TryGetValue("uuid", out guid))
                            item.Id = guid;
                        }
                    op.out_items.Add(item);
                }
                return new ResultInfo(anySuccess? dirtyResult : Result.Success, dirtyInfo);
            }

            /// <summary>
            /// Sends viewpoint additions or edits. A single op.in_marker takes precedence over
            /// op.in_items. Each batch is sent in turn with project_id added, and the method is
            /// chosen from the batch's code. The first failing request stops the loop, and batches
            /// already sent stay applied. If op.in_items yields no batches, the initial
            /// NothingLetsTry result is returned.
            /// </summary>
            ResultInfo addOrChangeViewpoint(SMiscFileOperation op)
            {
                var res = new ResultInfo(Result.NothingLetsTry);
                List<VPParams> prmsList;
                if (op.in_marker != null)
                {
                    var prms = formVPParams(op.in_marker.viewpoint, op.in_marker.belbevik_id);
                    prmsList = new List<VPParams>() { new VPParams() { code = op.code, prms = prms } };
                }
                else
                if (op.in_items != null)
                {
                    prmsList = formVPParams(op.in_items, op.code);
                }
                else
                {
                    return new ResultInfo(Result.NothingLetsTry, "addOrChangeViewpoint : no data");
                }
                // Clearing out_items lets parseViewpointBatchResult create a fresh list, which
                // then accumulates results across all batches in order.
                op.out_items = null;
                foreach(var vp in prmsList)
                {
                    var prms = vp.prms;
                    prms.Add("project_id", op.projectReference.BucketName);
                    Methods method = Methods.viewpointAdd;
                    // Single-item codes (kAdd, kUpdate) need in_marker and batch codes need
                    // in_items. Any other combination returns Incorrect before a request is sent.
                    switch (vp.code)
                    {
                        case SMiscFileOperation.Code.kAdd:
                            if (op.in_marker != null)
                            {
                                method = Methods.viewpointAdd;
                            }
                            else
                            {
                                return new ResultInfo(Result.Incorrect);
                            }
                            break;

                        case SMiscFileOperation.Code.kAddJsonOnly:
                            if (op.in_items != null)
                            {
                                method = Methods.viewpointAddBatch;
                            }
                            else
                            {
                                return new ResultInfo(Result.Incorrect);
                            }
                            break;

                        case SMiscFileOperation.Code.kUpdate:
                            if (op.in_marker != null)
                            {
                                // A marker with a cloud id of 0 or more is edited in full.
                                // Otherwise only its meta info is edited.
                                if (op.in_marker.belbevik_id >= 0)
                                    method = Methods.viewpointEdit;
                                else
                                    method = Methods.viewpointEditMetaInfo;
                            }
                            else
                            {
                                return new ResultInfo(Result.Incorrect);
                            }
                            break;

                        case SMiscFileOperation.Code.kUpdateJsonOnly:
                            if (op.in_items != null)
                            {
                                method = Methods.viewpointEditBatch;
                            }
                            else
                            {
                                return new ResultInfo(Result.Incorrect);
                            }
                            break;
                        default:
                            return new ResultInfo(Result.Incorrect);
                    }
                    JsonData data = Request(method, out res, prms.Get());
                    if (res.res != Result.Success)
                        return res;

                    if (method == Methods.viewpointAdd)
                    {
                        // Only the new cloud id comes back from a single add. Callers read it from
                        // out_marker.
                        op.out_marker = new SMiscFileItem { belbevik_id = (int)data["id"] };
                    }
                    else if (method == Methods.viewpointAddBatch || method == Methods.viewpointEditBatch)
                    {
                        res = parseViewpointBatchResult(data, op);
                        if (res.res != Result.Success)
                            return res;
                    }
                }

                return res;
            }
        }
    }
}
