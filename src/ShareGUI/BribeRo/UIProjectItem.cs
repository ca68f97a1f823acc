/*
 * Adds display properties to a project item: a localized status label picked from its cloud flags
 * and a last-modified time. The time falls back from recorded last access to cache time to cloud
 * time. Projects is an observable collection of these items.
 */
using static amazon.lib.RevisionControl;
using LocResources;
using System;
using System.Collections.ObjectModel;

namespace BribeRo
{
    public class UIProjectItem : ProjectItem
    {
        public UIProjectItem THIS { get { return this; } }

        public string SType
        {
            get
            {
                if (IsCloud)
                {
                    // Flags are checked in priority order, so an archived item reads Archived even
                    // if also suspended. A cloud item that fails IsValidCloud reads Offline
                    // whatever its other flags.
                    if (IsValidCloud)
                    {
                        if (CloudArchived) return LocResources.Resources.ProjectFilter_Archived;
                        if (CloudSuspended) return LocResources.Resources.ProjectFilter_Suspended;
                        if (Reference.IsLocalStorage) return LocResources.Resources.ProjectFilter_SharedLocation;
                        return LocResources.Resources.ProjectFilter_Cloud;
                    }
                    return LocResources.Resources.ProjectFilter_Offline;
                }
                else
                {
                    return LocResources.Resources.ProjectFilter_Local;
                }
            }
        }

        public DateTime Modified
        {
            get 
            {
                DateTime dt = vim.Marker.api.ProjectLastAccess(Reference);
                // DateTime.MinValue marks no recorded access, so the time falls back to the cache
                // time when the cache is valid, otherwise to the cloud time.
                if (dt != DateTime.MinValue) return dt;

                if (IsValidCache) return CacheModified;
                return CloudModified;
            }
        }

        public UIProjectItem(ProjectItem other) : base(other) {}
    }

    public class Projects : ObservableCollection<UIProjectItem> 
    { 

    }
}
