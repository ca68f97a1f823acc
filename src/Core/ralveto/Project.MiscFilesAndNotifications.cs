/*
 * Keeps the project's miscellaneous files (screenshots, tracks, sheets and views) in step between
 * the project ZIP, the index lists kept in Params.miscFiles and the vim.MiscFilesAPI cache, and
 * keeps a Notification table in the project's SQLite database. UpdateMiscItem is the main path:
 * for each synced type it copies missing or changed files from the cache into the ZIP, updates
 * that type's index group, and applies deletions through DeleteItemAndPreview and
 * RemoveFromMiscFiles. Every index edit goes through getLocalCopyMiscFiles, which hands back the
 * live list stored in Params, so changes land in the params directly. Changes are recorded by
 * OR-ing bits into updateFlags rather than saving at once; writeRevisionParamsLocal and
 * WriteProjectParams decide when params are marked or written.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

using LitJson;

using SQLite;

using amazon.lib;

namespace ralveto
{
public partial class Project : IEnumerable<ProjectEntry>, IDisposable
{
    /// <summary>
    /// Prefix test only: any path that starts with the Marker directory matches, including entries
    /// in its subfolders.
    /// </summary>
    protected internal static bool isMarkerType (string item)
    {
        return item.StartsWith (ItemsInfo [(int)FileType.Marker].Dir);
    }

    /// <summary>
    /// Walks every project entry and returns the first whose name contains both the short name and
    /// the type's ".thumbnails" folder, or null if none does. Both tests are substring checks, so a
    /// short name that is part of another item's name can match that item first.
    /// </summary>
    protected string FindPreviewItemName (string itemShortName, FileType fileType)
    {
        var path = ItemsInfo [(int)fileType].Dir + "/.thumbnails";

        foreach (ProjectEntry entry in this) {
            if (entry.Name.Contains (itemShortName) && entry.Name.Contains (path)) {
                return entry.Name;
            }
        }
        return null;
    }

    /// <summary>
    /// Negates x and keeps y and z, so (1, 2, 3) becomes (-1, 2, 3).
    /// </summary>
    static vim.Vector3 fromViewerVimVector3(vim.Vector3 v)
    {
        return new vim.Vector3(-v.x, v.y, v.z);
    }

    /// <summary>
    /// Converts the camera's position, forward and up vectors through the x flip and stores the
    /// JSON of the resulting CamLoc in Params.campos. Returns false and leaves params untouched
    /// when the viewpoint or its camera is null. No change flag is set here; callers such as
    /// UpdateMiscItem track the params change themselves.
    /// </summary>
    public bool refreshParamsCamposByViewpoint(vim.SViewPoint vp)
    {
        if (vp != null && vp.camera != null)
        {
            // Declared without new, so CamLoc must be a value type; all three fields are assigned
            // before JsonMapper reads it.
            ProjectParams.CamLoc loc;
            loc.pos = fromViewerVimVector3(vp.camera.position);
            loc.dir = fromViewerVimVector3(vp.camera.forward);
            loc.up = fromViewerVimVector3(vp.camera.up);

            Params.campos = JsonMapper.ToJson(loc);
            return true;
        } else return false;
    }

    /// <summary>
    /// Merges the cache into the ZIP and the index in four steps: a pass per synced type that
    /// copies files and updates or removes index entries, then the sheets description, then the
    /// home viewpoint, then a params change mark. Returns Result.Ok when any of these changed
    /// something, otherwise Result.NoChanges.
    /// </summary>
    internal amazon.lib.Result UpdateMiscItem(List<vim.SMiscFileItem> itemsList, List<vim.SMiscFileItem> itemsDeleted, vim.MiscFilesAPI.Cache cache)
    {
        // Starts at NoChanges and is only ever raised to Ok; nothing later sets it back.
        amazon.lib.Result retRes = amazon.lib.Result.NoChanges;
        bool isParamsChanged = false;
        // Stays empty unless the Sheets pass finds or creates an index group; it then decides what
        // happens to the sheets description file.
        List<string> listSheets = new List<string>();
        
        foreach (FileType srcType in new FileType[] { FileType.Screenshot, FileType.Track, FileType.Sheets, FileType.Views } )
        {
            // True when this type has no changed item and no deleted item. It is passed as
            // noObjects, so a missing group is not created just to stay empty; a null result skips
            // the type.
            bool allRemoved = true;
            foreach (var it in itemsList) {
                if (it.changed && getFileType(it.type) == srcType) {
                    allRemoved = false;
                    break;
                }
            }
            foreach (var it in itemsDeleted) {
                if (getFileType(it.type) == srcType) {
                    allRemoved = false;
                    break;
                }
            }
            var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)srcType].Dir, allRemoved);

            if (miscFiles == null) {
                continue;
            }

            // This is the same list object stored in Params, so later edits through listSheets
            // change the Sheets group itself.
            if (srcType == FileType.Sheets)
                listSheets = miscFiles;
            
            bool isPreview = ItemsInfo[(int)srcType].NeedThumbnail;
            // Types with thumbnails get two passes, preview first (true) then the main file
            // (false); other types get a single pass with false, the default bool value.
            var loops = isPreview ? new bool[2]{true, false} : new bool[1];
            foreach (var it in itemsList) {
                if (getFileType(it.type) != srcType) {
                    continue;
                }
                // For thumbnail types this is already true; for the rest it becomes true only when
                // the main file is copied in this call.
                bool needNewItem = isPreview;
                
                // CRC of the preview for thumbnail types, or of the main file otherwise, taken
                // from the copied stream; it stays null when nothing was copied and is the
                // fallback CRC for the Sheets index below.
                ICSharpCode.SharpZipLib.Checksum.Crc32 zipCrypto = null;
                foreach (bool loopPreview in loops) {
                    // check exists
                    var entryPath = MakeItemPath(srcType, it.Id, loopPreview);
                    // && binds tighter than ||: an entry is copied when it is missing from the
                    // ZIP, and a changed Views item is recopied even when present.
                    if (!IsEntryExist(entryPath) || srcType == FileType.Views && it.changed)
                    {
                        // The preview pass keeps Preview; the main pass maps the type to its cache
                        // subtype.
                        vim.MiscFilesAPI.ItemSubtype itemSubtype = vim.MiscFilesAPI.ItemSubtype.Preview;

                        if (!loopPreview) {
                            switch (srcType)
                            {
                                case FileType.Screenshot: itemSubtype = vim.MiscFilesAPI.ItemSubtype.Image; break;
                                case FileType.Track:      itemSubtype = vim.MiscFilesAPI.ItemSubtype.Track; break;
                                case FileType.Sheets:      itemSubtype = vim.MiscFilesAPI.ItemSubtype.Sheet; break;
                                case FileType.Views:      itemSubtype = vim.MiscFilesAPI.ItemSubtype.View; break;
                            }                            
                        }
                        var src = cache.getItemFullPath(it, itemSubtype);
                        var srcFullPath = src;

                        Stream fileStream = null;
                        // The source comes from the cache's folder storage when it has one,
                        // otherwise from disk only if the file exists; with neither, the stream
                        // stays null and this pass copies nothing.
                        if (cache.folderStorage != null)
                            fileStream = cache.folderStorage.OpenEntry(
                                srcFullPath, 
                                false
                            );
                        else if (File.Exists(srcFullPath))
                            fileStream = File.OpenRead(srcFullPath);
                        
                        // A using block accepts a null resource, so the null check inside is what
                        // skips the copy.
                        using (var fileStreamWrap = fileStream) {
                            if (fileStreamWrap != null) { 
                                // The cache's creation time becomes the ZIP entry date; Sheets
                                // entries get one extra second.
                                var t = it.created;
                                if (srcType == FileType.Sheets)
                                    t = t.AddSeconds(1); // compatibility with previous version

                                // The type's change bit is set only when ReplaceFileInZIP reports
                                // it wrote the entry.
                                if(ReplaceFileInZIP(entryPath, fileStreamWrap, t, // copy miscFile to .jalrinex/screenshots, .jalrinex/tracks, .jalrinex/sheets or .jalrinex/views
                                    false, null, null))
                                    updateFlags |= ItemsInfo[(int)srcType].changesFlag;

                                if (loopPreview || !isPreview) {
                                    needNewItem = true;

                                    UpdateCRC(ref zipCrypto, fileStreamWrap, true);
                                }
                                // Any source stream found counts as a change, even if
                                // ReplaceFileInZIP returned false.
                                retRes = amazon.lib.Result.Ok;
                            }
                        }
                        // Runs only for a changed Views item that is the cache's home viewpoint,
                        // and only in a pass that took the copy branch above; a missing camera
                        // leaves params as they were.
                        if (srcType == FileType.Views && it.changed && cache.HomeViewPointId == it.Id) { // HomeViewPointId must be updated already!
                            if(refreshParamsCamposByViewpoint(it.viewpoint)) {
                                isParamsChanged = true;
                                if (retRes == amazon.lib.Result.NoChanges)
                                    retRes = amazon.lib.Result.Ok;
                            }
                        }
                    } else if (loopPreview)
                        needNewItem = true;
                }

                if (it.changed && needNewItem) {
                    // Screenshot and Views index entries are brief JSON records matched by guid;
                    // other types use name-plus-CRC strings.
                    if (srcType == FileType.Screenshot || srcType == FileType.Views) {
                        var m = new MiscFileItem(it);
                        if (ReplaceMiscFileItem(miscFiles, m)) {
                            isParamsChanged = true;
                            if (retRes == amazon.lib.Result.NoChanges)
                                retRes = amazon.lib.Result.Ok;
                        }
                    } else {
                        // Only Sheets items on the cloud reach the index update here; changed
                        // Track items update only the ZIP.
                        if (srcType == FileType.Sheets)
                        if (it.IsCloudItem(this)) { // Only for items on the cloud server! Skip local changes
                            // The indexed name is the item's preview path, paired with a CRC.
                            var entryName = MakeItemPath(srcType, it.Id, true);
                            var entry = GetEntry(entryName);
                            if (entry != null || zipCrypto != null) {
                                // The CRC of the entry now in the ZIP is preferred; the CRC
                                // computed during the copy is used only when GetEntry finds
                                // nothing.
                                var crc = (entry == null) ? zipCrypto.Value : entry.Crc;
                                if (ReplaceMiscFileItem(miscFiles, entryName, crc)) {
                                    isParamsChanged = true;
                                    if (retRes == amazon.lib.Result.NoChanges)
                                        retRes = amazon.lib.Result.Ok;
                                }
                            }
                        }
                    }
                }
            }

            // Each deleted item is removed from this type's index group, then its files are
            // deleted from the ZIP. removeFromApi is false because these items come from the cache
            // already, and removeLocalCopy is false because the index entry was handled just
            // before.
            foreach (vim.SMiscFileItem it in itemsDeleted) {
                MiscFileItem m = new MiscFileItem(it);

                if (RemoveFromMiscFiles(miscFiles, m)) {
                    isParamsChanged = true;
                    // Removing an index entry sets Ok outright; a ZIP deletion alone only raises
                    // NoChanges to Ok.
                    retRes = amazon.lib.Result.Ok;
                }
                if (DeleteItemAndPreview(m, null, false, false))
                    if (retRes == amazon.lib.Result.NoChanges)
                        retRes = amazon.lib.Result.Ok;
            }
        }

        // True when the Sheets index has no entries and the cache holds no sheets either; for
        // example an empty index and cache.sheets null gives true.
        bool checkSheetDesc = (listSheets.Count == 0 && !(cache.sheets != null && cache.sheets.sheets != null && cache.sheets.sheets.Count != 0));
        var sheetFilePath = MakePath(FileType.Sheets, vim.SSheet.SHEETS_DESC_FILE);
        // Also true when the description file is the only indexed Sheets entry, so a lone
        // description is removed too.
        if (!checkSheetDesc && listSheets.Count == 1) {
            if (ProjectFile.ExtractName(listSheets[0]) == sheetFilePath)
                checkSheetDesc = true; // remove SheetDescItem
        }

        ProjectEntry sheetDesc = GetEntry(sheetFilePath);
        // The description is removed only if it exists in the ZIP; otherwise the cache's sheets,
        // when present, are written.
        if (checkSheetDesc && sheetDesc != null) {
            if (removeSheetDescItem(listSheets)) {
                isParamsChanged = true;
                retRes = amazon.lib.Result.Ok;
            }
        } else {
            if (cache.sheets != null) {        
                ICSharpCode.SharpZipLib.Checksum.Crc32 Crc = null;                                           
                // The sheets are serialized into memory once; the same bytes feed both the CRC and
                // the ZIP write.
                using (MemoryStream ms = new MemoryStream()) {
                    vim.SSheets.Serialize(ms, cache.sheets); // copy sheets & SheetDesc to .jalrinex/sheets
                    UpdateCRC(ref Crc, ms, true);
                    // The index entry is updated only when the cache marks the sheets as synced;
                    // the ZIP is still written below either way.
                    if (cache.sheets.synced && ReplaceMiscFileItem(listSheets, sheetFilePath, Crc.Value)) 
                    {
                        isParamsChanged = true;
                        if (retRes == amazon.lib.Result.NoChanges)
                            retRes = amazon.lib.Result.Ok;
                    }
                    
                    // Rewrites the entry only when it is missing or its stored CRC differs from
                    // the new bytes, so identical sheets are not written twice.
                    if (sheetDesc == null || sheetDesc.Crc != Crc.Value) {
                        vim.MiscFilesAPI.Cache.printSheet(cache.sheets, "save to zip");
                        if (ReplaceFileInZIP(sheetFilePath, ms, null, false, null, null)) {
                            updateFlags |= ChangesFlags.SHEETS;
                            retRes = amazon.lib.Result.Ok;
                        }
                    } }
            }
        }

        // When the cache holds the item with this id, params take the id; otherwise a stored id is
        // cleared. For example, if the cache's home id names no cached item and params hold an id,
        // params end with null.
        if (cache.HomeViewPointId != Params.homeViewpointId) { // update HomeViewPointId
            vim.SMiscFileItem item = cache.Get(cache.HomeViewPointId);
            if (item != null) {
                Params.homeViewpointId = cache.HomeViewPointId;
                isParamsChanged = true;
                retRes = amazon.lib.Result.Ok;
            } else {
                if (Params.homeViewpointId != null) {
                    Params.homeViewpointId = null;
                    isParamsChanged = true;
                    retRes = amazon.lib.Result.Ok;
                }
            }
        }

        /* don't save params to revision, params will be saved to zip when save all project or thumbnail */
        if (isParamsChanged)
            writeRevisionParamsLocal(DateTime.Now, false, false);

        return retRes;
    }

    /// <summary>
    /// For Sheets and Track, deletes each thumbnail entry in the index whose main entry is no
    /// longer in the ZIP, then empties that type's index list. Main entries stay in the ZIP.
    /// Returns true if any of the two groups had entries to process.
    /// </summary>
    public bool DetachMiscFiles()
    {
        bool retRes = false;
        
        foreach (FileType srcType in new FileType[] { FileType.Sheets, FileType.Track } )
        {
            // noObjects is true, so a type without a group is skipped rather than given a new
            // empty one.
            var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)srcType].Dir, true);
            if (miscFiles == null || miscFiles.Count == 0) {
                continue;
            }

            foreach (var zipItem in miscFiles) {
                var zipItemName = ProjectFile.ExtractName(zipItem);
                // Only thumbnail names still present in the ZIP are checked; getEntryNameFromThumb
                // gives the main entry they belong to.
                if (IsThumbnailName(zipItemName) && IsEntryExist(zipItemName)) {
                    var srcName = getEntryNameFromThumb(zipItemName, FileType.Unknown);
                    if (!IsEntryExist(srcName)) {
                        DeleteFileFromZIP(zipItemName);
                    }
                }
            }
            // Clears the list in place; the group stays in Params.miscFiles with no items.
            miscFiles.Clear();
            retRes = true;
        }
        return retRes;
    }

    /// <summary>
    /// True only when the sheets description exists in the ZIP and the Sheets index group holds the
    /// exact name-plus-CRC string for its current CRC. If the description was rewritten after
    /// indexing, the CRCs differ and the result is false. Only the first group whose type equals
    /// the Sheets path is searched.
    /// </summary>
    public bool IsSheetsSynced()
    {
        var sheetFilePath = MakePath(FileType.Sheets, vim.SSheet.SHEETS_DESC_FILE);
        if (!GetEntryCrc(sheetFilePath, out long crc))
            return false;

        if (Params.miscFiles == null)
            return false;

        var miscItem = ProjectFile.MakeNameCrc(sheetFilePath, crc);
        var searchPath = MakePath(FileType.Sheets, "");
        foreach (var grp in Params.miscFiles) {
            if (grp.type == searchPath && grp.items != null) {
                foreach (var i in grp.items)
                    if (i == miscItem)
                        return true;
                break;    
            }
        }
        return false;
    }
    
    /// <summary>
    /// Logs the index group for the type and its items; when Params.miscFiles is null,
    /// getLocalCopyMiscFiles creates it with a group for this path even though noObjects is true.
    /// </summary>
    public void PrintParams(FileType tp) {
        var miscFiles = getLocalCopyMiscFiles(MakePath(tp, ""), true);
        Log.Write("{0} : found {1} items", tp, miscFiles != null ? miscFiles.Count.ToString() : "null");
        if (miscFiles != null) {
            foreach (var item in miscFiles)
                Log.Write("  {0}", item);
        }
    }
    
    public void LogSheets() {
        // The stopwatch scope wraps the index listing and the listing of every ZIP entry under the
        // Sheets path with its CRC.
        using (var logContext = new Utils.LogStopwatch(String.Format("========{0} : LogSheets========", this.Name), null)) {
            PrintParams(FileType.Sheets);
            Log.Write("entries:");
            foreach (var it in this) {
                if (it.Name.StartsWith(MakePath(FileType.Sheets, ""))) 
                    Log.Write("  {0}:{1}", it.Name, it.Crc);
            }
        }
    }

    /// <summary>
    /// Returns the live list inside Params.miscFiles for a category, so callers edit the params
    /// directly. With no groups at all, a new group for cat is created whatever noObjects says.
    /// Otherwise a missing group is created and appended only when noObjects is false; with true,
    /// null is returned.
    /// </summary>
    protected List<string> getLocalCopyMiscFiles(string cat, bool noObjects)
    {
        List<string> ret = null;

        if (Params.miscFiles == null) {
            Params.miscFiles = new List<MiscFilesGroup>() { new MiscFilesGroup(cat) { items = new List<string>() } };
            ret = Params.miscFiles[0].items;
        } else {
            foreach (var grp in Params.miscFiles) {
                // A group matches when its type equals cat, or when its first item starts with
                // cat; for example an untyped group whose first item is cat followed by "/x"
                // matches and is then given cat as its type.
                if (grp.type != cat && (grp.items.Count == 0 || !grp.items[0].StartsWith(cat))) {
                    continue;
                }
                if (String.IsNullOrEmpty (grp.type))
                    grp.type = cat;
                ret = grp.items;
                break;
            }

            if (ret == null) {
                if (noObjects)
                    return null;
                ret = new List<string>();
                Params.miscFiles.Add (new MiscFilesGroup (cat) { items = ret });
            }
        }
        return ret;
    }

    /// <summary>
    /// When the project is not opened, a new ZIP is created at ProjectPath holding just this entry;
    /// otherwise the entry is replaced in the open ZIP. The change bit for fileType is set only if
    /// the write succeeded.
    /// </summary>
    protected void saveItem(string entryName, Stream stream, DateTime? date, bool disposeStream, FileType fileType = FileType.Unknown)
    {
        bool saved;
        if (!IsOpened)
            saved = CreateNewZIPWithFile (entryName, ProjectPath, stream, disposeStream, date, true);
        else
            saved = ReplaceFileInZIP (entryName, stream, date, disposeStream, null, null);

        if (saved)
            updateFlags |= ItemsInfo [(int)fileType].changesFlag;
    }

    private void CheckParams(
        string nameOrPath,
        MemoryStream stream,
        FileType fileType = FileType.Unknown,
        DateTime? date = null,
        MemoryStream thumbnail = null,
        string thumbnailExt = null) {
        // Only this rule is enforced: a screenshot must come with a thumbnail. Other arguments
        // pass unchecked.
        if (fileType == FileType.Screenshot && thumbnail == null)
            throw new ArgumentNullException("thumbnail", "Missing thumbnail for screenshot");
    }

    /// <summary>
    /// Builds a record with a new guid, returns its main entry path through entryName, and appends
    /// the record's brief JSON to the type's index group, creating the group if needed. No file is
    /// written here. The PARAMS bit is set only when saveEntries is true.
    /// </summary>
    private MiscFileItem addScreenInfo(string nameOrPath, FileType fileType, ref string entryName, DateTime? date = null, bool saveEntries = true)
    {
        var guid = "";
        if (ItemNewGuidFunc != null)
            guid = ItemNewGuidFunc();
        // The random guid is the fallback when the hook is missing or returns an empty string.
        if (String.IsNullOrEmpty (guid))
            guid = System.Guid.NewGuid().ToString();
        
        var m = new MiscFileItem () {
            title = nameOrPath,
            guid = guid.ToString(),
            type = fileType,
        };
        entryName = MakeItemPath(fileType, m.guid, false);

        var l = getLocalCopyMiscFiles (ItemsInfo[(int)fileType].Dir, false);
        var s = m.ToBriefJson ();
        l.Add (s);

        if (saveEntries) {
            updateFlags |= ChangesFlags.PARAMS;
        }
        return m;
    }
    
    /// <returns>Track duration in milliseconds or 0</returns>
    public static int tryGetTrackDuration(Stream stream, out string firstFrame)
    {
        int track_duration = 0;
        firstFrame = null;

        try {
            if (stream.CanSeek)
                stream.Seek(0, SeekOrigin.Begin);
	    
            // The reader is never disposed, so the caller's stream stays open for the rewind
            // below.
            StreamReader sr = new StreamReader(stream);
            var jd = JsonMapper.ToObject(sr);
            var cameraStream = jd["cameraStream"];
            if (cameraStream.IsArray && cameraStream.Count > 0 ) {
                var last = cameraStream[cameraStream.Count - 1];

                firstFrame = JsonMapper.ToJson(cameraStream[0]);

                var timer = last["timer"];
                // A timer of any other JSON kind fails the int cast; the exception is caught below
                // and the duration stays 0.
                double k = timer.IsDouble ? (double)timer : timer.IsLong ? (double)(long)timer : (double)(int)timer;
                track_duration = (int)(1000 * k + 0.5);
            }
            if (stream.CanSeek)
                stream.Seek(0, SeekOrigin.Begin);
        } catch (Exception e) {
            Log.Write(e.ToString());
        }
        return track_duration;
    }

    public bool SetTrackDuration(string name, int durationSec) {
        var item = vim.MiscFilesAPI.Instance.GetLoaded(name);
        if (item == null || item.type != FileType.Track)
            return false;

        return true;
    }

    /// <summary>
    /// Extracts the item's preview entry into memory and rewinds it to 0. An IOException is logged
    /// and gives null; other exceptions reach the caller.
    /// </summary>
    public MemoryStream GetPreviewStream(string name, FileType fileType = FileType.Unknown)
    {
        try {
            string path = MakeItemPath (fileType, name, true);
            
            var ret = ExtractFileToStream (path, out _);
            if (ret != null)
                ret.Position = 0;
            return ret;
        } catch (IOException ex) {
            Log.Write ("GetPreviewStream : {0}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Builds the path with MakePath, not MakeItemPath. With bOnlyDate only the date is filled and
    /// null is returned. The stream is rewound only when it can seek; date stays default(DateTime)
    /// when the lookup does not set it or throws.
    /// </summary>
    public Stream GetItemStream2(string name,
            out DateTime date,
            FileType fileType = FileType.Unknown,
            bool bOnlyDate = false)
    {
        date = new DateTime ();
        try
        {
            var path = MakePath (fileType, name);

            var ret = GetFileStream (path, out date, bOnlyDate);
            if (bOnlyDate) return null;
            if (ret == null) return null;

            if (ret.CanSeek)
                ret.Position = 0;

            return ret;
        }
        catch (IOException ex) {
            Log.Write ("GetItemStream2 : {0}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Same lookup as GetItemStream2, but the entry is extracted into a MemoryStream, which can
    /// always be rewound to 0.
    /// </summary>
    public MemoryStream GetItemStreamCopy(string name,
            out DateTime date,
            FileType fileType = FileType.Unknown,
            bool bOnlyDate = false)
    {
        date = new DateTime ();
        try
        {
            var path = MakePath (fileType, name);

            var ret = ExtractFileToStream (path, out date, bOnlyDate);
            if (bOnlyDate) return null;
            if (ret == null) return null;

            ret.Position = 0;

            return ret;
        }
        catch (IOException ex) {
            Log.Write ("GetItemStreamCopy : {0}", ex.Message);
        }

        return null;
    }

    /// <summary>
    /// For types with thumbnails, lists the .thumbnails subfolder rather than the main folder. Only
    /// direct children match, after backslashes in the directory are turned into slashes, and only
    /// file names are returned; for example an entry in that folder named "a.png" adds "a.png".
    /// </summary>
    public List<string> GetFilesList(FileType fileType)
    {
        var fakeList = new List<string> ();

        var info = ItemsInfo [(int)fileType];
        var pathDir = info.Dir;
        if (info.NeedThumbnail)
            pathDir += "/.thumbnails";

        foreach (ProjectEntry licalEntry in this) {
            if (licalEntry.IsFile && Path.GetDirectoryName(licalEntry.Name).Replace('\\', '/') == pathDir) {
                fakeList.Add(Path.GetFileName(licalEntry.Name));
            }
        }

        return fakeList;
    }

    /// <summary>
    /// Deletes the preview, the main entry and, for tracks, the sound entry from the ZIP, and sets
    /// the type's change bit if anything went. For a project that is the API's current project, it
    /// also asks MiscFilesAPI to delete the item. With removeLocalCopy it removes the index entry
    /// and, for sheets, the description when no sheets remain. Returns whether the ZIP or index
    /// changed.
    /// </summary>
    public bool DeleteItemAndPreview(
            string nameOrPath,
            FileType fileType = FileType.Unknown,
            bool removeLocalCopy = false)
    {
        // Screenshot names are forced to ScreenshotExtension before any path is built.
        if (fileType == FileType.Screenshot && Path.GetExtension (nameOrPath) != ScreenshotExtension) {
            nameOrPath = Utils.ChangeExtension(nameOrPath, ScreenshotExtension);
        }

        // The path is built from fileType as passed, before an Unknown type is resolved below.
        var miscFilePath = MakePath (fileType, nameOrPath);

        if (fileType == FileType.Unknown)
            FindMiscFileType(nameOrPath, ref fileType);

        var changed = false;

        if (ItemsInfo[(int)fileType].NeedThumbnail) {
            var shortName = GetShortName(miscFilePath, fileType);
            var previewName = FindPreviewItemName(shortName, fileType);
            // The preview is deleted first, so this plain assignment cannot overwrite an earlier
            // change.
            if (previewName != null)
                changed = DeleteFileFromZIP(previewName);
        }

        bool isDeleted = DeleteFileFromZIP(miscFilePath); // main item
        if (isDeleted) changed = true;

        if (fileType == FileType.Track) {
            var soundPath = MakePath(FileType.Sound, nameOrPath);
            bool isSoundDeleted = DeleteFileFromZIP(soundPath);
            if (isSoundDeleted) changed = true;
        }

        if (changed)
            updateFlags |= ItemsInfo [(int)fileType].changesFlag;

        var itemTitle = nameOrPath;

        MiscFileItem itemToDelete = null; 
        // For Screenshot and Views the API knows items by title, so the guid from the name is
        // first mapped to the loaded item's title.
        var isCloudProject = vim.MiscFilesAPI.Instance.CurrentProjectReference() == GetProjectReference();
        if (isCloudProject) {    
            if (fileType == FileType.Screenshot || fileType == FileType.Views) {
                var guid = GetShortName(nameOrPath, fileType);
                foreach (MiscFileItem loadedItem in vim.MiscFilesAPI.Instance.GetAllLoaded(fileType)) {
                    if (loadedItem.guid == guid) {
                        itemTitle = loadedItem.title;
                        break;
                    }
                }
            }
            itemToDelete = vim.MiscFilesAPI.Instance.GetLoaded(itemTitle);

            if (itemToDelete != null) {
                // The callback only logs; its result does not affect the value returned.
                vim.MiscFilesAPI.Instance.Delete(itemToDelete, (amazon.lib.Result res, MiscFileItem it) => {
                    var cur = vim.MiscFilesAPI.Instance.GetAllLoaded(fileType);
                    Log.Write("cache : Delete {0} res = {1} remains {2} item(s)", it != null ? it.title : nameOrPath, res, cur.Count);
                });
            }
            else Log.Write ("DeleteItemAndPreview : '{0}' not found in MiscFilesAPI", nameOrPath);
        }
        
        if (removeLocalCopy) {
            var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)fileType].Dir, true);
            if (miscFiles != null) { 
                if (itemToDelete == null) {
                    // Falls back to the guid lookup when the item was not found through the API or
                    // API deletion was skipped.
                    getItemInfoByGuid(nameOrPath, fileType, out itemToDelete);
                    if (itemToDelete == null)
                        Log.Write("DeleteItemAndPreview.getItemInfoByGuid returns 'null' for '{0}'", nameOrPath);
                    else itemTitle = itemToDelete.title;
                }
                if (itemToDelete != null) {
                    if (RemoveFromMiscFiles(miscFiles, itemToDelete))
                        changed = true;
                    if (itemToDelete.type == FileType.Sheets) {
                        bool sheets = false;
                        // Any thumbnail name left in the index means other sheets remain, so the
                        // description is kept.
                        foreach (var it in miscFiles) if (IsThumbnailName(it)) {
                            sheets = true;
                            break;
                        }
                        if (!sheets) {
                            if (removeSheetDescItem(miscFiles))
                                changed = true;
                        }
                    }
                }
            }
        }

        return changed; 
    }

    /// <summary>
    /// Removes the index string built from the description's current CRC, so an index string with
    /// an older CRC stays. Deletes the ZIP entry and sets SHEETS; returns true only when the ZIP
    /// deletion succeeded, and false with the list untouched when the entry is absent.
    /// </summary>
    bool removeSheetDescItem(List<String> miscFiles) {
        var filePath   = MakePath(FileType.Sheets, vim.SSheet.SHEETS_DESC_FILE);
        var sheetEntry = GetEntry(filePath);
        if (sheetEntry != null) {
            miscFiles.Remove(ProjectFile.MakeNameCrc(filePath, sheetEntry.Crc));
            if (DeleteFileFromZIP(filePath)) {
                updateFlags |= ChangesFlags.SHEETS;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Works from the record's guid and type instead of a name. answer is called only from the API
    /// delete callback, so it never runs when removeFromApi is false or the title is not loaded.
    /// </summary>
    public bool DeleteItemAndPreview(
        MiscFileItem item,
        Action<amazon.lib.Result> answer = null,
        bool removeLocalCopy = false,
        bool removeFromApi = true) 
    {
        if (item == null) {
            Log.Write("DeleteItemAndPreview: items is null");
            return false;
        }
        
        var nameOrPath = item.guid;

        // MakeItemPath gives the main entry path for the guid, unlike the MakePath used for the
        // sound entry below.
        var miscFilePath = MakeItemPath (item.type, nameOrPath, false);

        var changed = false;
        string previewName = null;
        if (ItemsInfo[(int)item.type].NeedThumbnail) {
            var shortName = GetShortName(miscFilePath, item.type);
            previewName = FindPreviewItemName(shortName, item.type);
            if (previewName != null)
                changed = DeleteFileFromZIP(previewName);
        }

        bool isDeleted = DeleteFileFromZIP(miscFilePath); // main item
        if (isDeleted) changed = true;

        if (item.type == FileType.Track) {
            var soundPath = MakePath(FileType.Sound, nameOrPath);
            Log.Write("DeleteItemAndPreview: soundEntryName = {0}", soundPath);
            bool isSoundDeleted = DeleteFileFromZIP(soundPath);
            if (isSoundDeleted) changed = true;
        }

        if (changed)
            updateFlags |= ItemsInfo [(int)item.type].changesFlag;

        if (removeFromApi) {
            var itemToDelete = vim.MiscFilesAPI.Instance.GetLoaded(item.title);
            if (itemToDelete != null) {
                vim.MiscFilesAPI.Instance.Delete(itemToDelete, (amazon.lib.Result res, MiscFileItem it) => {
                    var cur = vim.MiscFilesAPI.Instance.GetAllLoaded(item.type);
                    Log.Write("cache : Delete {0} res = {1} remains {2} item(s)", it != null ? it.title : nameOrPath, res, cur.Count);
                    // The lambda captures changed; this assignment reaches the return value only
                    // if Delete runs the callback before this method returns.
                    if (res == amazon.lib.Result.Ok)
                        changed = true;
                    if (answer != null)
                        answer(res);
                });
            }
            else Log.Write ("DeleteItemAndPreview : '{0}' not found in MiscFilesAPI", nameOrPath);
        }
        
        if (removeLocalCopy) {
            var miscFiles = getLocalCopyMiscFiles(ItemsInfo[(int)item.type].Dir, true);
            if (miscFiles != null) { 
                if (RemoveFromMiscFiles(miscFiles, item))
                    changed = true;
                if (item.type == FileType.Sheets) {
                    bool sheets = false;
                    foreach (var it in miscFiles) if (IsThumbnailName(it)) {
                        sheets = true;
                        break;
                    }
                    if (!sheets) {
                        if (removeSheetDescItem(miscFiles))
                            changed = true;
                    }
                }
            }
        }

        return changed; 
    }

    /// <summary>
    /// True when the first group whose type equals the type's path holds an entry whose name part
    /// equals the item's preview path; the CRC part is ignored.
    /// </summary>
    public bool ContainsInMiscFiles(FileType type, string id) {
        if (Params.miscFiles == null)
            return false;

        var path = MakeItemPath(type, id, true);
        var searchPath = MakePath(type, "");
        foreach (var grp in Params.miscFiles) {
            if (grp.type == searchPath) {
                foreach (var i in grp.items)
                    if (ProjectFile.ExtractName(i) == path) {
                        return true;
                    }
                break;    
            }
        }
        return false;
    }

    /// <summary>
    /// Deserializes each JSON entry and returns the stored string whose guid matches, so
    /// List.Remove can find the exact same text; other types always give null.
    /// </summary>
    private String FindMiscFiles(List<String> miscFiles, MiscFileItem m) {
        if (m.type == FileType.Screenshot || m.type == FileType.Views) {
            foreach (String s in miscFiles) {
                if (IsJsonString(s)) {
                    MiscFileItem e = JsonMapper.ToObject<MiscFileItem>(s);
                    if (m.guid == e.guid) {
                        return s;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// For Screenshot and Views, replaces the record with the same guid when its brief JSON
    /// differs, or appends it when none matches; both return true. An identical record or any other
    /// type returns false.
    /// </summary>
    private bool ReplaceMiscFileItem(List<String> miscFiles, MiscFileItem m) {
        if (m.type == FileType.Screenshot || m.type == FileType.Views) {
            for(int i = 0; i < miscFiles.Count; ++i) {
                var s = miscFiles[i];
                if (IsJsonString(s)) {
                    MiscFileItem e = JsonMapper.ToObject<MiscFileItem>(s);
                    if (m.guid == e.guid) {
                        var js = m.ToBriefJson();
                        if (miscFiles[i] != js) {
                            miscFiles[i] = js;
                            return true;
                        }
                        else return false;
                    }
                }
            }
            miscFiles.Add(m.ToBriefJson());
            return true;
        } else return false;
    }

    /// <summary>
    /// Compares names only, then replaces the whole name-plus-CRC string. For example, an entry
    /// stored with CRC A and a new CRC B is replaced and returns true; the same CRC returns false;
    /// a missing name is appended and returns true.
    /// </summary>
    private bool ReplaceMiscFileItem(List<String> miscFiles, String entryName, long crc) {
        var fullPath = ProjectFile.MakeNameCrc(entryName, crc);
        for(int i = 0; i < miscFiles.Count; ++i) {
            var s = miscFiles[i];
            if (ProjectFile.ExtractName(s) == entryName) {
                if (miscFiles[i] != fullPath) {
                    Log.Write("ReplaceMiscFileItem : '{0}' (replace)", fullPath);
                    miscFiles[i] = fullPath;
                    return true;
                } else return false;
            }
        }
        Log.Write("ReplaceMiscFileItem : '{0}' (add)", fullPath);
        miscFiles.Add(fullPath);
        return true;
    }

    /// <summary>
    /// For JSON types the entry is found by guid. For others, if the ZIP entry exists the string is
    /// rebuilt with its current CRC, so an index string with a different CRC is not removed; if it
    /// does not exist, the first entry with a matching name is removed. A null search value finds
    /// nothing and returns false.
    /// </summary>
    private bool RemoveFromMiscFiles(List<String> miscFiles, MiscFileItem m) {
        if (m == null) return false;
        string itemToRemove = null;
        if (m.type == FileType.Screenshot || m.type == FileType.Views) {
            itemToRemove = FindMiscFiles(miscFiles, m);
            if (itemToRemove == null)
                return false;
        } else {
            var entryName = MakeItemPath(m.type, m.guid, true);
            ProjectEntry entry = GetEntry(entryName);
            if (entry == null) { // remove by name only
                foreach(var i in miscFiles) {
                    if (ProjectFile.ExtractName(i) == entryName) {
                        itemToRemove = i;
                        break;
                    }
                }
            } else
                itemToRemove = ProjectFile.MakeNameCrc(entryName, entry.Crc);
        }
        return miscFiles.Remove(itemToRemove);
    }

    bool isExistTableNotification(SQLiteConnection dbc) {
        // Any row from sqlite_master with this table name means the table exists; the name column
        // is aliased so it maps onto the Responce row type.
        var check = dbc.Query<ralveto.db.Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name='Notification'");
        return (check != null && check.Count > 0);
    }

    /// <summary>
    /// Builds a record with a UTC timestamp and a 32-digit hex uuid ("N" format), creates the table
    /// on first use in the same transaction, and inserts it. The outcome of try_transaction_commit
    /// is not checked, so the note is returned either way.
    /// </summary>
    public ralveto.db.Notification NotificationAdd(ralveto.db.Notification.TypeEnum typeEnum, Byte[] body)
    {
        var note = new ralveto.db.Notification()
        {
            created = DateTime.UtcNow,
            uuid = Guid.NewGuid().ToString("N"),
            type = (int)typeEnum,
            body = body,
        };

        try_transaction_commit((dbc) =>
        {
            if (!isExistTableNotification(dbc))
                dbc.CreateTable<ralveto.db.Notification>();
            dbc.Insert(note);
            return amazon.lib.ResultInfo.Ok;
        });
        return note;
    }


    public void NotificationForeach(ralveto.db.Notification.TypeEnum typeEnum, Action<ralveto.db.Notification> item)
    {
        // A rollback transaction is used for this read. Deferred rows are read lazily, and each
        // one is handed to the callback while the transaction is still open. With no table, the
        // callback is never called.
        try_transaction_rollback((dbc) =>
        {
            if (isExistTableNotification(dbc))
            {
                foreach (var r in dbc.Table<ralveto.db.Notification>().Where( row => row.type == (int)typeEnum
                    ).Deferred())
                {
                    item.Invoke(r);
                }
            }
            return amazon.lib.ResultInfo.Ok;
        });
    }

    public void NotificationSetReaded(long id, bool readed)
    {
        try_transaction_commit((dbc) =>
        {
            if (isExistTableNotification(dbc))
            {
                // Stores the flag as 1 or 0; an id with no row updates nothing, and a missing
                // table makes the call a no-op.
                dbc.Execute ("update \"Notification\" set \"readed\" = ? where \"id\" = ? ", readed ? 1 : 0, id);
            }
            return amazon.lib.ResultInfo.Ok;
        });
    }

    public void NotificationDelete(long id)
    {
        try_transaction_commit((dbc) =>
        {
            if (isExistTableNotification(dbc))
            {
                // Deletes by primary key; a missing table or unknown id changes nothing.
                dbc.Delete<ralveto.db.Notification>(id);
            }
            return amazon.lib.ResultInfo.Ok;
        });
    }

    public void NotificationDeleteAll(ralveto.db.Notification.TypeEnum typeEnum)
    {
        try_transaction_commit((dbc) =>
        {
            if (isExistTableNotification(dbc))
            {
                // Deletes every notification of the given type in one statement.
                dbc.Execute("delete from \"Notification\" where \"type\" = ?", (int)typeEnum);
            }
            return amazon.lib.ResultInfo.Ok;
        });
    }

    public Storage storage {
        get {
            return _storage;
        }
        set {
            _storage = value;
        }
    }

    /// <summary>
    /// The author is set even when the project is not opened; only an opened project marks params
    /// changed and calls FlushAndSave.
    /// </summary>
    public void WriteProjectParams(string lastAuthor, DateTime date, bool setSyncDate = false) {
        Params.author = lastAuthor;
        if (IsOpened) {
            writeRevisionParamsLocal(date, setSyncDate, false);
            FlushAndSave();
        }
    }

    /// <summary>
    /// syncDate is stored in the sortable "s" format (yyyy-MM-ddTHH:mm:ss, no offset). With
    /// saveToZip the serialized params are written straight into the ZIP and the stream is disposed
    /// by the write, with no PARAMS bit set; otherwise only the PARAMS bit is set for a later save.
    /// </summary>
    public void writeRevisionParamsLocal(DateTime date, bool setSyncDate = false, bool saveToZip = false) {
        if (setSyncDate)
            Params.syncDate = date.ToString("s");

        if (saveToZip) {
            var stream = Params.SaveToStream();
            ReplaceFileInZIP(".jalrinex/entries", stream, date, true, null, null);
        } else
            updateFlags |= ChangesFlags.PARAMS;
    }

	/// <summary>
	/// The first read while localParamsCopy is null clones localParams into it; if cloning throws,
	/// an empty ProjectParams is used instead. The getter always returns localParams itself, and
	/// the setter does not touch localParamsCopy.
	/// </summary>
	public ProjectParams Params {
		get {
			if (localParamsCopy == null && localParams != null) {
				try {
					localParamsCopy = localParams.Clone ();
				} catch (Exception e) {
					localParamsCopy = new ProjectParams ();
					Log.Write ("Clone params : {0}", e);
				}
			}
            return localParams;
		}
		set {
			localParams = value;
		}
	}

    public bool IsViewerBranchChanged() {
        return viewer_branch_changed;
    }

}

}
