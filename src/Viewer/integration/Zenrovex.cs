/*
 * Adapts Box, Forge and Procore to IZenrovex on top of their request layers. Each subclass
 * supplies its provider id, its shortcuts and its download requests, and the base turns those
 * shortcuts into gallery open data and home-folder items. All three services reshape their
 * download answers into one callback of result, local path, version id, version number and file
 * extension. ZenrovexFile wraps one link, and each of its Load objects runs one download through
 * the owning service, then pushes the version, number, path and offline flag it got into the
 * file's evented properties.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using embedded_viewer;
using loader;
using ralveto;
using UnityEngine;
using zenrovex.homefolder;
using zenrovex.maingallery;
using static vim.Marker;

/// <summary>
/// A connected document service (IZenrovex) as the viewer uses it: its name, the loaded project's
/// shortcuts there (the gallery's default view and home), its downloads and the model of a linked file
/// (ZenrovexFile). Nothing calls the login, the icons or the revision holders of a service, so none is offered.
/// </summary>
public abstract class Zenrovex : IZenrovex
{
    /// <summary>
    /// Provider is the id that BoxHelper and ProcoreHelper match in ZenrovexHelper.CDEs, and
    /// ProviderReadable is the visible name prefixed to home-folder titles.
    /// </summary>
    public abstract string Provider();
    public abstract string ProviderReadable();

    /// <summary>The loaded project's shortcuts: each one's name and the folder the main gallery opens.</summary>
    protected abstract IEnumerable<KeyValuePair<string, BaseOpenData>> Shortcuts();

    /// <summary>
    /// The callback receives the result, local path, version id, version number (null where the
    /// service gives none) and file extension.
    /// </summary>
    public abstract void RequestLinkDownload(Project proj, ZENROVEXLink vimZenrovexLink, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback);
    /// <summary>
    /// Returns whether a download was started: Box and Forge return true, Procore returns false
    /// without calling back.
    /// </summary>
    public abstract bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback);

    /// <summary>
    /// The target is appended to, not cleared, and Shortcuts is enumerated again on every call, so
    /// it reflects the project's current links.
    /// </summary>
    public void GetGalleryShortcutOpenDatas(ICollection<BaseOpenData> target)
    {
        foreach (var shortcut in Shortcuts())
            target.Add(shortcut.Value);
    }

    public void GetGalleryHomeFolderShortcuts(ICollection<IHomeFolderItemModel> target)
    {
        foreach (var shortcut in Shortcuts())
            target.Add(new HomeItem(ProviderReadable() + ": " + shortcut.Key, shortcut.Value));
    }

    /// <summary>
    /// Procore overrides this to return null, so callers must handle a missing file model.
    /// </summary>
    public virtual IZenrovexFile TryCreateFile(ZENROVEXLink vimZenrovexLink) { return new ZenrovexFile(this, vimZenrovexLink); }

    /// <summary>Opens the folder holding the file in the main gallery.</summary>
    public abstract void ShowFileFolder(string fileId);

    public void Login(Action<bool> onLoginDone, bool forceReLogin) { throw new NotSupportedException(); }
    public IZenrovexFile TryCreateFile(string name, string fileId) { throw new NotSupportedException(); }
    public void RequestLoadModifiedDateForFilesInFolder(string getFolderByFileIdInside, Action<ResultInfo, Dictionary<string, DateTime?>> callback) { throw new NotSupportedException(); }
    public Texture2D GetTexture16() { throw new NotSupportedException(); }
    public Sprite GetSprite24() { throw new NotSupportedException(); }
    public Texture2D GetSheetTexture60() { throw new NotSupportedException(); }
    public RevisionStory.IRevisionsHolder TryCreateRevisionsHolder(string fileId) { throw new NotSupportedException(); }

    sealed class HomeItem : IHomeFolderItemModel
    {
        readonly BaseOpenData data;
        public HomeItem(string title, BaseOpenData data) { Title = title; this.data = data; }
        public string Title { get; }
        public BaseOpenData GetOpenData() { return data; }
    }
}

/// <summary>Box: the project's Box shortcuts (connected folders).</summary>
public sealed class BoxZenrovex : Zenrovex
{
    public override string Provider() { return Box.ExternalServiceName; }
    public override string ProviderReadable() { return "Box"; }

    protected override IEnumerable<KeyValuePair<string, BaseOpenData>> Shortcuts()
    {
        // GetShortcuts already drops null entries and is empty when the project has no Box link,
        // so this then yields nothing.
        foreach (var shortcut in BoxHelper.GetShortcuts())
            yield return new KeyValuePair<string, BaseOpenData>(shortcut.name, BoxOpenData.GetForShortcut(shortcut, null, null, null));
    }

    public override void RequestLinkDownload(Project proj, ZENROVEXLink link, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        // Box answers carry no version number, so it is passed as null, and the version id is null
        // when no version came back.
        Box.RequestLinkDownload(proj, link, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, null, ext));
    }

    public override bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        Box.RequestFileDownload(proj, fileId, null, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, null, ext));
        return true;
    }

    public override void ShowFileFolder(string fileId)
    {
        // Opens the file's parent folder; a failed request or a file without a parent leaves the
        // gallery unchanged.
        Box.RequestFileInfo(LoadedProject.Instance, fileId, (p, res, file) => { if (file != null && file.parent != null) aux.LSingleton<zenrovex.Gallery>.Instance.ShowMainGallery(BoxOpenData.GetForFolder(file.parent.id)); });
    }
}

/// <summary>Forge: the top folders of the project's Forge project, loaded again as the account logs in, another project is loaded or its links change.</summary>
public sealed class ForgeZenrovex : Zenrovex
{
    /// <summary>
    /// Replaced as a whole, never mutated, so Shortcuts iterates whichever list was current when
    /// enumeration began.
    /// </summary>
    List<Forge.FolderInfo> topFolders = new List<Forge.FolderInfo>();

    public ForgeZenrovex()
    {
        Forge.OnLoggedIn += LoadTopFolders;
        LoadedProject.OnProjectWasChanged += (from, to) => LoadTopFolders();
        Project.OnExternalLinksChanged += links => LoadTopFolders();
        // Loads once at construction, so a project already loaded and linked gets its folders
        // without waiting for an event.
        LoadTopFolders();
    }

    void LoadTopFolders()
    {
        // Clearing first means a project switch or a removed Forge link drops the previous folders
        // even when the condition below stops any new load.
        topFolders = new List<Forge.FolderInfo>();
        var project = LoadedProject.Instance;
        if (Forge.IsLoggedIn && project != null && project.Params.ExternalLinks != null && project.Params.ExternalLinks.forge != null)
            new zenrovex.util.ForgeTopFoldersLoader().Load(folders => topFolders = folders ?? topFolders);
    }

    public override string Provider() { return Project.ZENROVEXLink.ProviderForge; }
    public override string ProviderReadable() { return "Autodesk Forge"; }

    protected override IEnumerable<KeyValuePair<string, BaseOpenData>> Shortcuts()
    {
        foreach (var folder in topFolders)
            yield return new KeyValuePair<string, BaseOpenData>(ForgeItemModel.TitleOf(folder), ForgeOpenData.GetForFolder(folder.id));
    }

    public override void RequestLinkDownload(Project proj, ZENROVEXLink link, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        // Unlike Box, Forge passes the version number along with the version id.
        Forge.RequestLinkDownload(proj, link, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, version != null ? version.versionNumber : (long?)null, ext));
    }

    public override bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        Forge.RequestFileDownload(proj, fileId, null, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, version != null ? version.versionNumber : (long?)null, ext));
        return true;
    }

    public override void ShowFileFolder(string fileId)
    {
        // Opens the item's parent folder; nothing happens when the request yields no item.
        Forge.RequestItemInfo(LoadedProject.Instance, fileId, (p, res, info) => { if (info != null && info.item != null) aux.LSingleton<zenrovex.Gallery>.Instance.ShowMainGallery(ForgeOpenData.GetForFolder(info.item.parent_folder_id)); });
    }
}

/// <summary>Procore: the documents of the project's Procore project, while its documents module is on.</summary>
public sealed class ProcoreZenrovex : Zenrovex
{
    public override string Provider() { return Project.ZENROVEXLink.ProviderProcore; }
    public override string ProviderReadable() { return "Procore"; }

    protected override IEnumerable<KeyValuePair<string, BaseOpenData>> Shortcuts()
    {
        // At most one shortcut, the root of the documents, titled with the connected Procore
        // project's name.
        if (ProcoreHelper.IsZENROVEXIntegrationActive)
            yield return new KeyValuePair<string, BaseOpenData>(ProcoreHelper.ProcoreProjectTitle, ProcoreOpenData.GetForRoot());
    }

    public override void RequestLinkDownload(Project proj, ZENROVEXLink link, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        // The Procore version id is turned into a string with ToString to fit the shared callback,
        // and no version number is passed.
        amazon.lib.Procore.RequestLinkDownload(proj, link, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id.ToString() : null, null, ext));
    }

    /// <summary>Procore's files are not downloaded by the viewer (ProcoreItemModel): not started, and no file model.</summary>
    public override bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        return false;
    }

    /// <summary>
    /// No file model, so Procore links get no download, sheet or gallery actions through this
    /// class.
    /// </summary>
    public override IZenrovexFile TryCreateFile(ZENROVEXLink vimZenrovexLink) { return null; }
    public override void ShowFileFolder(string fileId) { throw new NotSupportedException(); }
}

/// <summary>
/// A file of a service (Box, Forge) as a link names it: its name, and the version, number and local path
/// its last load brought (the link's version until then). Nothing calls its MAO, version choice,
/// version check, revisions or picture view, so none is offered.
/// </summary>
public sealed class ZenrovexFile : IZenrovexFile
{
    readonly Zenrovex zenrovex;
    readonly ZENROVEXLink link;
    readonly EventedProperty<bool> isOffline = new EventedProperty<bool>();
    readonly EventedProperty<DateTime?> syncDate = new EventedProperty<DateTime?>();

    public ZenrovexFile(Zenrovex zenrovex, ZENROVEXLink link)
    {
        this.zenrovex = zenrovex;
        this.link = link;
        // Seeded with the link's version id, so InitOrLoadedVersionId reports that version until a
        // download brings another.
        HistoryID = new EventedProperty<string>(link.VersionId);
    }

    public string Name { get { return link.Name; } }
    public IEventedProperty<string> HistoryID { get; }
    public IEventedProperty<string> FilePath { get; } = new EventedProperty<string>();
    public IEventedProperty<long?> versionNumber { get; } = new EventedProperty<long?>();
    public IGetEventedProperty<bool> IsOfflineProp() { return isOffline; }
    public IGetEventedProperty<DateTime?> OfflineSyncDateProp() { return syncDate; }
    public string InitOrLoadedVersionId { get { return HistoryID.Value; } }
    public ZenrovexFileLink GetZenrovexLink() { return new ZenrovexFileLink(NN<IZenrovex>.TryCreate(zenrovex).Value, link.FileId); }
    public void ShowInZenrovexGallery() { zenrovex.ShowFileFolder(link.FileId); }
    /// <summary>
    /// Each call creates a separate Load with its own result state, so concurrent loads do not
    /// overwrite each other's results.
    /// </summary>
    public ILoader<IZenrovexFileWithVersionResult> GetNewLoader() { return new Load(this); }

    public void LoadVectorSheetIn(SheetLoadInPresenterData2 data)
    {
        // Only a successful load hands the path to the presenter; on any failure the presenter is
        // left untouched.
        GetNewLoader().Load(result =>
        {
            FileLoadResult? file;
            if (result.GetResult(out file) == ZenrovexResult.SUCCESS)
                data.presenter.LoadVector(new SheetLoadInputG<NN<string>>(NN<string>.TryCreate(file.Value.path).Value, data.useMulipagedViewer, data.page, data.tryLoadFirstPage, data.handler));
        });
    }

    public IGetEventedProperty<bool> isMAO { get { throw new NotSupportedException(); } }
    public bool SelectVersion(IRevisionItem revisionItem) { throw new NotSupportedException(); }
    public void SelectLastVersion() { throw new NotSupportedException(); }
    public ICheckerIsVersionLast CreateVersionIsLastChecker() { throw new NotSupportedException(); }
    public RevisionStory.IRevisionsHolder CreateNewRevisionsHolder() { throw new NotSupportedException(); }
    public void LoadImageIn(BaseImagePresenter presenter) { throw new NotSupportedException(); }
    public void HandleMaoToggle() { throw new NotSupportedException(); }

    /// <summary>One download of the link's version through the service; the file takes the version, number and path it brought.</summary>
    sealed class Load : ILoader<IZenrovexFileWithVersionResult>, IZenrovexFileWithVersionResult
    {
        readonly ZenrovexFile file;
        /// <summary>
        /// Set only inside the download callback, so GetResult and GetExtraErrorText are meaningful
        /// only after loadHandler has been called.
        /// </summary>
        ResultInfo res;
        string path;

        public Load(ZenrovexFile file) { this.file = file; }
        public string version { get; private set; }
        public long? versionNumber { get; private set; }

        void ILoader<IZenrovexFileWithVersionResult>.Load(Action<IZenrovexFileWithVersionResult> loadHandler)
        {
            file.zenrovex.RequestLinkDownload(LoadedProject.Instance, file.link, (res, path, version, number, ext) =>
            {
                this.res = res;
                this.path = path;
                this.version = version;
                versionNumber = number;
                // A null path leaves the file's earlier version, number, path and offline flag in
                // place, so a failed reload keeps the last good state.
                if (path != null)
                {
                    file.HistoryID.Value = version;
                    file.versionNumber.Value = number;
                    file.FilePath.Value = path;
                    // A path can come back together with an offline result, and this flag records
                    // that case for FileLoadResult.
                    file.isOffline.Value = loader.Helper.IsOfflineResult(res.res);
                }
                loadHandler(this);
            });
        }

        public ZenrovexResult GetResult(out FileLoadResult? info)
        {
            // The info is null exactly when no path arrived, matching the non-success results
            // below.
            info = path != null ? new FileLoadResult(path, file.isOffline.Value) : (FileLoadResult?)null;
            if (path != null)
                return ZenrovexResult.SUCCESS;
            // Checked in order: login, then access, then offline; a failure matching none of them,
            // for example a plain server error code, becomes SERVER_ERROR.
            return loader.Helper.IsNoLoginResult(res.res) ? ZenrovexResult.NO_LOGIN : loader.Helper.IsNoAccessResult(res.res) ? ZenrovexResult.NO_ACCESS
                : loader.Helper.IsOfflineResult(res.res) ? ZenrovexResult.OFFLINE : ZenrovexResult.SERVER_ERROR;
        }

        /// <summary>
        /// The result's own info text, shown beside the error kind from GetResult.
        /// </summary>
        public string GetExtraErrorText() { return res.info; }
    }
}
