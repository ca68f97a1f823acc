/*
 * An item shown in the embedded viewer: it exposes evented name, history id and offline
 * properties, button connections for export, gallery and offline use, a factory for new revisions
 * holders, and Close.
 */
using System;
using UnityEngine;

namespace embedded_viewer
{
    public enum Operation
    {
        Activate, RevisionDoubleClick, RevisionMakeCurrent, Refresh
    }

    public interface IViewerItem
    {
        IGetEventedProperty<string> GetNameProp();
        bool SupportsRevisions { get; }

        IGetEventedProperty<string> HistoryID { get; }

        IGetEventedProperty<string> HistoryIDAux { get; }

        /// <summary>
        /// Nullable, so besides true and false this property can hold null.
        /// </summary>
        IGetEventedProperty<bool?> IsLatestVersionProp();

        IGetEventedProperty<bool> IsOfflineProp();

        IGetEventedProperty<DateTime?> OfflineSyncDateProp();

        IIconButtonConnection GetExportConnection();

        RevisionStory.IRevisionsHolder CreateNewRevisionsHolder();

        IconButtonConnection GetShowInZenrovexGalleryConnection();

        void Close();

        IconToggleButtonConnection makeAvaliableOfflineConnection();
    }
}
