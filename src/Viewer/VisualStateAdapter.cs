using amazon.lib;
using UnityEngine;

/// <summary>
/// What the project details popup shows for a gallery project: the project entry, its preview and
/// the actions its state allows. Two adapters of the same entry and preview are equal.
/// </summary>
public struct VisualStateAdapter
{
    public readonly amazon.lib.RevisionControl.ProjectItem item;
    public readonly Texture preview;

    public VisualStateAdapter(amazon.lib.RevisionControl.ProjectItem item, Texture preview)
    {
        this.item = item;
        this.preview = preview;
    }

    public bool IsCloudProject
    {
        get { return item != null && item.IsCloud; }
    }

    /// <summary>A full local copy ("download for field") can be made while the cloud project is reachable.</summary>
    public bool IsCacheLoadable
    {
        get { return IsCloudProject && item.IsValidCloud && Web.LastConnected && !item.CloudSuspended; }
    }

    /// <summary>There is local data to clear.</summary>
    public bool IsCacheClearable
    {
        get { return item != null && item.HasCache; }
    }

    /// <summary>The user may archive (remove) the cloud project.</summary>
    public bool IsProjectDeletable
    {
        get { return IsCloudProject && (item.CloudEnableArchive || item.CloudEnableDelete); }
    }

    /// <summary>The user may not remove the project but can leave its team.</summary>
    public bool IsProjectUnsubscribable
    {
        get { return IsCloudProject && !IsProjectDeletable && item.IsValidCloud; }
    }
}
