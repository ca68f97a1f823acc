using System;
using System.Collections.Generic;
using amazon.lib;
using ralveto;
using UnityEngine;
using zenrovex.homefolder;
using zenrovex.maingallery;
using static vim.Marker;

/// <summary>
/// A connected document service (IZenrovex) as the viewer uses it: its name, the loaded project's
/// shortcuts there (the gallery's default view and home) and its downloads. Nothing calls the login,
/// the icons, the file models or the revision holders of a service, so none is offered.
/// </summary>
public abstract class Zenrovex : IZenrovex
{
    public abstract string Provider();
    public abstract string ProviderReadable();

    /// <summary>The loaded project's shortcuts: each one's name and the folder the main gallery opens.</summary>
    protected abstract IEnumerable<KeyValuePair<string, BaseOpenData>> Shortcuts();

    public abstract void RequestLinkDownload(Project proj, ZENROVEXLink vimZenrovexLink, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback);
    public abstract bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback);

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

    /// <summary>No service file model is written: a sheet linked to a service's file opens at its project revision.</summary>
    public IZenrovexFile TryCreateFile(ZENROVEXLink vimZenrovexLink) { return null; }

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
        foreach (var shortcut in BoxHelper.GetShortcuts())
            yield return new KeyValuePair<string, BaseOpenData>(shortcut.name, BoxOpenData.GetForShortcut(shortcut, null, null, null));
    }

    public override void RequestLinkDownload(Project proj, ZENROVEXLink link, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        Box.RequestLinkDownload(proj, link, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, null, ext));
    }

    public override bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        Box.RequestFileDownload(proj, fileId, null, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, null, ext));
        return true;
    }
}

/// <summary>Forge: the top folders of the project's Forge project, loaded again as the account logs in, another project is loaded or its links change.</summary>
public sealed class ForgeZenrovex : Zenrovex
{
    List<Forge.FolderInfo> topFolders = new List<Forge.FolderInfo>();

    public ForgeZenrovex()
    {
        Forge.OnLoggedIn += LoadTopFolders;
        LoadedProject.OnProjectWasChanged += (from, to) => LoadTopFolders();
        Project.OnExternalLinksChanged += links => LoadTopFolders();
        LoadTopFolders();
    }

    void LoadTopFolders()
    {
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
        Forge.RequestLinkDownload(proj, link, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, version != null ? version.versionNumber : (long?)null, ext));
    }

    public override bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        Forge.RequestFileDownload(proj, fileId, null, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id : null, version != null ? version.versionNumber : (long?)null, ext));
        return true;
    }
}

/// <summary>Procore: the documents of the project's Procore project, while its documents module is on.</summary>
public sealed class ProcoreZenrovex : Zenrovex
{
    public override string Provider() { return Project.ZENROVEXLink.ProviderProcore; }
    public override string ProviderReadable() { return "Procore"; }

    protected override IEnumerable<KeyValuePair<string, BaseOpenData>> Shortcuts()
    {
        if (ProcoreHelper.IsZENROVEXIntegrationActive)
            yield return new KeyValuePair<string, BaseOpenData>(ProcoreHelper.ProcoreProjectTitle, ProcoreOpenData.GetForRoot());
    }

    public override void RequestLinkDownload(Project proj, ZENROVEXLink link, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        amazon.lib.Procore.RequestLinkDownload(proj, link, (p, res, path, file, version, ext) => callback(res, path, version != null ? version.id.ToString() : null, null, ext));
    }

    /// <summary>Procore's files are not downloaded by the viewer (ProcoreItemModel): not started.</summary>
    public override bool RequestFileDownload(Project proj, string fileId, Action<ResultInfo, string, string, long?, Project.CDEsCache.FileExt> callback)
    {
        return false;
    }
}
