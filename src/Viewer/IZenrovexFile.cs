/*
 * A file from a source, with an observable history id, path and version number, a mode flag and
 * offline state. A version is chosen by revision item or as the latest. The file can check whether
 * a version is the last one, build revision holders, load an image or a vector sheet into
 * presenters, and create loaders; IZenrovexFileLoaderCreator also builds such loaders.
 */
using System;
using embedded_viewer;
using loader;

public interface IZenrovexFile
{
    string Name { get; }

    IEventedProperty<string> HistoryID { get; }
    IEventedProperty<string> FilePath { get; }
    IGetEventedProperty<bool> isMAO { get; }
    IEventedProperty<long?> versionNumber { get; }

    IGetEventedProperty<bool> IsOfflineProp();
    IGetEventedProperty<DateTime?> OfflineSyncDateProp();
    string InitOrLoadedVersionId { get; }

    bool SelectVersion(IRevisionItem revisionItem);
    void SelectLastVersion();
    ZenrovexFileLink GetZenrovexLink();

    ICheckerIsVersionLast CreateVersionIsLastChecker();
    RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();

    void LoadImageIn(BaseImagePresenter presenter);
    void LoadVectorSheetIn(SheetLoadInPresenterData2 data);

    void ShowInZenrovexGallery();

    void HandleMaoToggle();
    ILoader<IZenrovexFileWithVersionResult> GetNewLoader();
}

public interface IZenrovexFileLoaderCreator
{
    ILoader<IZenrovexFileWithVersionResult> Create();
}
