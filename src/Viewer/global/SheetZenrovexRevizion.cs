using System;
using static vim.Marker;

/// <summary>A version of a sheet that is a file of a connected service: what the sheet view shows of it and how it loads.</summary>
public class SheetZenrovexRevizion : ISheetZenrovexRevision
{
    readonly IZenrovexFile file;

    public SheetZenrovexRevizion(IZenrovexFile file)
    {
        this.file = file;
    }

    public string GetName() { return file.Name; }

    public IGetEventedProperty<string> HistoryID { get { return file.HistoryID; } }
    public IGetEventedProperty<bool> isOffline { get { return file.IsOfflineProp(); } }
    public IGetEventedProperty<DateTime?> offlineSyncDate { get { return file.OfflineSyncDateProp(); } }
    public IGetEventedProperty<long?> versionNumber { get { return file.versionNumber; } }

    public NN<IZenrovex> GetZenrovexObj() { return file.GetZenrovexLink().zenrovexObj; }

    /// <summary>The link an issue keeps to this version: the file and its version, with the company and project the loaded project is connected to in the service.</summary>
    public ZENROVEXLink TryGetFullRevisionDataWithCurrentProject()
    {
        var fileLink = file.GetZenrovexLink();
        if (fileLink.zenrovexObj.nn == null)
            return null;
        var issue = new vim.Marker();
        issue.AddZENROVEXLink(LoadedProject.Instance, fileLink.zenrovexObj.nn.Provider(), fileLink.fileId, file.Name, null);
        var link = issue.zenrovex_links.items[0].create();
        link.version_id = file.InitOrLoadedVersionId;
        return new ZENROVEXLink(link);
    }

    public void Load(SheetLoadInPresenterData2 data) { file.LoadVectorSheetIn(data); }

    public void DetermineIfLastRevision(Action<bool?> handleIsLatestDetermined)
    {
        file.CreateVersionIsLastChecker().Check(handleIsLatestDetermined);
    }

    /// <summary>The file is exported by the service itself: the sheet view offers no export of it.</summary>
    public IIconButtonConnection GetExportConnection() { return null; }

    public void ShowInZenrovexGallery() { file.ShowInZenrovexGallery(); }
}
