/*
 * A file source: it gives a provider id and a readable name, logs in with a result callback and a
 * force re-login flag, and creates files from a link or from a name and id. Download requests
 * report through callbacks with a result, two strings, an optional long and a cached file
 * extension; RequestFileDownload also returns a bool. It also supplies icons, revision holders and
 * gallery shortcuts.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using zenrovex.homefolder;
using zenrovex.maingallery;
using UnityEngine;
using ralveto;
using static vim.Marker;

public interface IZenrovex {
    string Provider();
    string ProviderReadable();
    void Login(Action<bool> onLoginDone, bool forceReLogin);
    IZenrovexFile TryCreateFile(ZENROVEXLink vimZenrovexLink);
    IZenrovexFile TryCreateFile(string name, string fileId);

    void RequestLinkDownload(Project proj, ZENROVEXLink vimZenrovexLink, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback);

    bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback);

    void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback);

    Texture2D GetTexture16();
    Sprite GetSprite24();

    Texture2D GetSheetTexture60();

    RevisionStory.IRevisionsHolder TryCreateRevisionsHolder(string fileId);
    /// <summary>
    /// Both gallery methods write into a collection the caller supplies instead of returning a new
    /// one.
    /// </summary>
    void GetGalleryShortcutOpenDatas(ICollection<BaseOpenData> target);
    void GetGalleryHomeFolderShortcuts(ICollection<IHomeFolderItemModel> target);
}
