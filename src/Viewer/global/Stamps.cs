using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;

/// <summary>
/// The stamp catalogue of the open project: the categories (preset folders) and the stamp
/// templates in them, built from the project's issue presets, and the templates used recently.
/// </summary>
public class Stamps
{
    public static Stamps Instance { get { return aux.LSingleton<Stamps>.Instance; } }

    /// <summary>How many recently used templates are kept.</summary>
    public const int MaxRecent = 10;
    private const string RecentKey = "Stamps.Recent";

    private readonly List<StampsCategory> categories = new List<StampsCategory>();
    private readonly List<StampType> stamps = new List<StampType>();
    private readonly Dictionary<string, StampType> abr2stamp = new Dictionary<string, StampType>();
    private readonly List<string> recentAbrs = new List<string>();
    private bool subscribed;

    /// <summary>Raised when the catalogue or the recent list changed.</summary>
    public event Action OnChanged;

    /// <summary>
    /// Rebuilds the catalogue: every preset folder is a category, every template a stamp of its
    /// parent folder (templates without a known parent fall in no category).
    /// </summary>
    public void Reload(List<MarkerPreset> presets)
    {
        SubscribeForPresets();
        categories.Clear();
        stamps.Clear();
        abr2stamp.Clear();

        if (presets != null)
        {
            var folders = presets.FindAll(p => p.Role == MarkerPreset.NodeRole.Folder);
            var guid2category = new Dictionary<Guid, StampsCategory>();
            foreach (var folder in folders)
            {
                var category = new StampsCategory(folder);
                categories.Add(category);
                guid2category[folder.GUID] = category;
            }

            foreach (var template in presets.FindAll(p => p.Role == MarkerPreset.NodeRole.Node))
            {
                StampsCategory category;
                guid2category.TryGetValue(template.ParentGUID, out category);
                var stamp = new StampType(template, category);
                if (string.IsNullOrEmpty(stamp.ABR) || abr2stamp.ContainsKey(stamp.ABR))
                    continue;
                stamps.Add(stamp);
                abr2stamp[stamp.ABR] = stamp;
            }
        }
        recentAbrs.RemoveAll(abr => !abr2stamp.ContainsKey(abr));
        CallChanged();
    }

    private void SubscribeForPresets()
    {
        if (subscribed)
            return;
        subscribed = true;
        Marker.api.Presets.OnAdded += list => ReloadFromProject();
        Marker.api.Presets.OnChanged += list => ReloadFromProject();
        Marker.api.Presets.OnDeleted += list => ReloadFromProject();
    }

    private void ReloadFromProject()
    {
        List<MarkerPreset> presets;
        Marker.api.Presets.GetAllLoaded(out presets);
        Reload(presets);
    }

    public void Clear()
    {
        categories.Clear();
        stamps.Clear();
        abr2stamp.Clear();
        recentAbrs.Clear();
        CallChanged();
    }

    public List<StampType> GetStamps()
    {
        return new List<StampType>(stamps);
    }

    public List<StampsCategory> GetCategories()
    {
        return new List<StampsCategory>(categories);
    }

    /// <summary>The template with this abbreviation, or null.</summary>
    public StampType GetStampByABR(string abr)
    {
        StampType stamp;
        return abr != null && abr2stamp.TryGetValue(abr, out stamp) ? stamp : null;
    }

    /// <summary>True when another template than except uses the abbreviation.</summary>
    public bool IsAbrUsed(string abr, MarkerPreset except = null)
    {
        var stamp = GetStampByABR(abr);
        return stamp != null && (except == null || stamp.vimStampData.GUID != except.GUID);
    }

    /// <summary>The recently used templates, the latest first.</summary>
    public List<StampType> GetRecent()
    {
        return recentAbrs.Select(GetStampByABR).Where(s => s != null).ToList();
    }

    public void AddToRecent(StampType stamp)
    {
        if (stamp == null || string.IsNullOrEmpty(stamp.ABR))
            return;
        recentAbrs.Remove(stamp.ABR);
        recentAbrs.Insert(0, stamp.ABR);
        if (recentAbrs.Count > MaxRecent)
            recentAbrs.RemoveRange(MaxRecent, recentAbrs.Count - MaxRecent);
        CallChanged();
    }

    /// <summary>Reads the recent list of the user (abbreviations, one a line).</summary>
    public void LoadRecent()
    {
        recentAbrs.Clear();
        string saved = PlayerPrefs.GetString(RecentKey, string.Empty);
        foreach (var abr in saved.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            if (abr2stamp.ContainsKey(abr) && !recentAbrs.Contains(abr) && recentAbrs.Count < MaxRecent)
                recentAbrs.Add(abr);
        CallChanged();
    }

    public void SaveRecent()
    {
        PlayerPrefs.SetString(RecentKey, string.Join("\n", recentAbrs.ToArray()));
    }

    private void CallChanged()
    {
        if (OnChanged != null)
            OnChanged();
    }
}
