/*
 * A sheet's file revision: its name; observable history id, offline state, sync date and version
 * number; access to its IZenrovex object; loading from sheet data; an asynchronous latest-revision
 * check with a nullable answer; an export button binding; and display in the gallery.
 */
using static vim.Marker;

public interface ISheetZenrovexRevision
{
    string GetName();
    
    IGetEventedProperty<string> HistoryID { get; }
    IGetEventedProperty<bool> isOffline { get; }
    IGetEventedProperty<System.DateTime?> offlineSyncDate { get; }
    IGetEventedProperty<long?> versionNumber { get; }
    NN<IZenrovex> GetZenrovexObj();
    ZENROVEXLink TryGetFullRevisionDataWithCurrentProject();

    void Load(SheetLoadInPresenterData2 data);
    void DetermineIfLastRevision(System.Action<bool?> handleIsLatestDetermined);

    IIconButtonConnection GetExportConnection();
    void ShowInZenrovexGallery();
}
