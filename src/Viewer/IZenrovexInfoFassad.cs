/*
 * A facade over the info panel: it is refreshed from a gallery item or hidden, and raises open and
 * offline-request events.
 */
using System;
using zenrovex.maingallery;

public interface IZenrovexInfoFassad
{
    event Action OnOpenAsDoc;
    event Action OnOpenFileFolder;
    event Action<bool> OnChangeSelectedItemAvailableOfflineRequested;
    
    void HideAndClear();
    void Refresh(IMainGalleryItemModel model);
}
