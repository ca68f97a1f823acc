using System;
using System.Collections.Generic;
using System.Linq;
using issue.filter;
using issue.sorting;

namespace issue
{
    /// <summary>
    /// A filter preset of the issue list: its filter rules and sorting under a name. The built-in ones
    /// (current issues, all issues) are HARDCODED; the project's are PERSONAL (the user's own) or SHARED
    /// (with everyone, changed by those with the right). A preset whose rules name things the project no
    /// longer has (a removed sheet, tag, user...) is broken.
    /// </summary>
    public class PresetCore : IComparable<PresetCore>, IGotName
    {
        public enum pType { HARDCODED, PERSONAL, SHARED, Personal = PERSONAL, Public = SHARED }

        public Guid GUID { get; private set; }
        public string nameStr { get; set; }
        public pType type { get; set; }
        public IFilteringPreset filteringPreset { get; private set; }
        public SortingPreset sortingPreset { get; private set; }
        public bool IsBroken { get; set; }
        /// <summary>Where the preset stands in the list (the project's order of presets).</summary>
        public int order { get; set; }

        public PresetCore(Guid guid, string name, Dictionary<IssueFilterRuleType, FilteringRule> rules, SortingPreset sorting, bool isBroken, pType type)
        {
            GUID = guid;
            nameStr = name;
            this.type = type;
            sortingPreset = sorting;
            IsBroken = isBroken;
            SetRules(rules);
        }

        public PresetCore(IssuePresetsListView.PresetCreateData data)
            : this(data.guid, data.name, data.rules, data.sorting, data.isBroken, data.type)
        {
        }

        public void SetRules(Dictionary<IssueFilterRuleType, FilteringRule> rules)
        {
            var preset = new FilteringPreset();
            if (rules != null)
                foreach (var rule in rules)
                    preset.Add(rule.Key, rule.Value);
            filteringPreset = preset;
        }

        public void UpdateSortingPreset(SortingPreset sorting)
        {
            sortingPreset = sorting;
        }

        /// <summary>Built-in presets first, then by the project's order, then by name.</summary>
        public int CompareTo(PresetCore other)
        {
            if (other == null)
                return -1;
            if ((type == pType.HARDCODED) != (other.type == pType.HARDCODED))
                return type == pType.HARDCODED ? -1 : 1;
            int byOrder = order.CompareTo(other.order);
            return byOrder != 0 ? byOrder : string.Compare(nameStr, other.nameStr, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}

/// <summary>
/// The filter presets the issue filters panel offers: the built-in ones and the loaded project's (kept
/// in step with the issue API's filter presets: added, changed, deleted, reordered), in the project's
/// order. The built-in presets keep the user's sorting under a save prefix of their own.
/// </summary>
public class IssuePresetListCore
{
    public readonly issue.PresetCore CURRENT_ISSUES;
    public readonly issue.PresetCore ALL_ISSUES;

    /// <summary>The presets whose sorting is kept in the settings, with the key prefix it is kept under.</summary>
    public readonly Dictionary<issue.PresetCore, string> preset2savePrefix = new Dictionary<issue.PresetCore, string>();

    readonly IssuesFilteringCore filteringCore;
    readonly List<issue.PresetCore> presets = new List<issue.PresetCore>();

    /// <summary>Raised when the list changes (presets added, removed, renamed or moved).</summary>
    public event Action OnListChanged;

    public bool hasRights { get; private set; }

    public IssuePresetListCore(IssuesFilteringCore filteringCore)
    {
        this.filteringCore = filteringCore;
        CURRENT_ISSUES = CreateHardcoded(new Guid("6a1c9a3e-2f0b-4d4f-9d1e-3c7b8f0a0001"), aux.UserText.GetLocalizedString("Current issues"), IssueFiltersHelper.GetCurrentIssuesPresetRules(), "PresetSorting_CurrentIssues");
        ALL_ISSUES = CreateHardcoded(new Guid("6a1c9a3e-2f0b-4d4f-9d1e-3c7b8f0a0002"), aux.UserText.GetLocalizedString("All issues"), new Dictionary<IssueFilterRuleType, FilteringRule>(), "PresetSorting_AllIssues");
        RefreshRights();
    }

    issue.PresetCore CreateHardcoded(Guid guid, string name, Dictionary<IssueFilterRuleType, FilteringRule> rules, string savePrefix)
    {
        var d = SortingPreset.DEFAULT;
        var sorting = SortingPreset.LoadSorting(savePrefix, d.primary.type, d.primary.isAscending, d.secondary.type, d.secondary.isAscending, d.unreadFirst);
        var preset = new issue.PresetCore(guid, name, rules, sorting, false, issue.PresetCore.pType.HARDCODED);
        preset.order = presets.Count;
        presets.Add(preset);
        preset2savePrefix[preset] = savePrefix;
        return preset;
    }

    /// <summary>The list itself (not a copy).</summary>
    public List<issue.PresetCore> GetPresetsListLink()
    {
        return presets;
    }

    public void RefreshRights()
    {
        hasRights = LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.ManageIssueFilterSet);
        OnListChanged?.Invoke();
    }

    /// <summary>Open issues with the given document attached (not put in the list).</summary>
    public issue.PresetCore CreateByAttachedDocsPreset(zenrovex.ZENROVEXId id)
    {
        return new issue.PresetCore(Guid.NewGuid(), id.strId, IssueFiltersHelper.GetIssuesWithAttachedDocPresetRules(id), null, false, issue.PresetCore.pType.HARDCODED);
    }

    issue.PresetCore FromApi(vim.MarkerFilterPreset apiPreset)
    {
        return new issue.PresetCore(IssueFiltersHelper.CreatePresetDataFromApi(apiPreset));
    }

    /// <summary>The presets of the project just opened replace those of the one before.</summary>
    public void HandleLoadFiltersWhenProjectOpen(List<vim.MarkerFilterPreset> apiPresets)
    {
        presets.RemoveAll(p => p.type != issue.PresetCore.pType.HARDCODED);
        if (apiPresets != null)
            foreach (var apiPreset in apiPresets)
                presets.Add(FromApi(apiPreset));
        API_HandleReorder();
    }

    public void HandlePresetsAdded(List<vim.MarkerFilterPreset> apiPresets)
    {
        foreach (var apiPreset in apiPresets)
        {
            int index = presets.FindIndex(p => p.GUID == apiPreset.GUID);
            var preset = FromApi(apiPreset);
            preset.order = presets.Count;
            if (index >= 0)
                presets[index] = preset;
            else
                presets.Add(preset);
        }
        API_HandleReorder();
    }

    public void HandlePresetsDeleted(List<vim.MarkerFilterPreset> apiPresets)
    {
        var guids = new HashSet<Guid>(apiPresets.Select(p => p.GUID));
        presets.RemoveAll(p => p.type != issue.PresetCore.pType.HARDCODED && guids.Contains(p.GUID));
        OnListChanged?.Invoke();
    }

    /// <summary>Takes the changed presets' new name, sharing, rules and sorting; true when one of the list's presets changed.</summary>
    public bool HandlePresetsChanged(List<vim.MarkerFilterPresetChanges> changes)
    {
        bool changed = false;
        foreach (var change in changes)
        {
            var preset = presets.Find(p => p.GUID == change.Preset.GUID);
            if (preset == null)
                continue;
            var data = IssueFiltersHelper.CreatePresetDataFromApi(change.Preset);
            preset.nameStr = data.name;
            preset.type = data.type;
            preset.SetRules(data.rules);
            preset.UpdateSortingPreset(data.sorting);
            changed = true;
        }
        if (changed)
            OnListChanged?.Invoke();
        return changed;
    }

    /// <summary>Puts the presets in the project's order (presets it does not order keep theirs, after the ordered ones).</summary>
    public void API_HandleReorder()
    {
        var orderMap = vim.Marker.api.FilterPresets.GetOrderMap();
        int unordered = orderMap.Count;
        for (int i = 0; i < presets.Count; i++)
        {
            var preset = presets[i];
            if (preset.type == issue.PresetCore.pType.HARDCODED)
                continue;
            preset.order = orderMap.TryGetValue(preset.GUID, out var order) ? order : unordered + i;
        }
        presets.Sort();
        OnListChanged?.Invoke();
    }

    /// <summary>Moves a project preset to the index of the list and keeps the new order in the project.</summary>
    public void MoveElementToIndex(issue.PresetCore preset, int index)
    {
        int from = presets.IndexOf(preset);
        if (from < 0 || preset.type == issue.PresetCore.pType.HARDCODED)
            return;
        presets.RemoveAt(from);
        int firstProjectPreset = presets.FindIndex(p => p.type != issue.PresetCore.pType.HARDCODED);
        if (firstProjectPreset < 0)
            firstProjectPreset = presets.Count;
        presets.Insert(Math.Min(Math.Max(index, firstProjectPreset), presets.Count), preset);
        SaveCurrentOrder();
        OnListChanged?.Invoke();
    }

    /// <summary>Stores the list's order of the project's presets in the project.</summary>
    public void SaveCurrentOrder()
    {
        var orderMap = vim.Marker.api.FilterPresets.GetOrderMap();
        int order = 0;
        foreach (var preset in presets)
        {
            if (preset.type == issue.PresetCore.pType.HARDCODED)
                continue;
            preset.order = order;
            orderMap[preset.GUID] = order++;
        }
        vim.Marker.api.FilterPresets.Reorder();
    }

    public void HandleRenamePreset(issue.PresetCore preset, string newName)
    {
        var apiPreset = vim.Marker.api.FilterPresets.GetLoaded(preset.GUID);
        if (apiPreset == null || string.IsNullOrEmpty(newName) || newName == preset.nameStr)
            return;
        apiPreset.Name = IssueFiltersHelper.GetUniqueName(newName, presets);
        vim.Marker.api.FilterPresets.Change(new List<vim.MarkerFilterPreset> { apiPreset });
    }

    /// <summary>
    /// A project preset is broken when one of its rules of the changed kinds names ids the filters no
    /// longer know; a preset whose rules are all known again is no longer broken.
    /// </summary>
    public void CheckPresetsForBeingBroken(HashSet<IssueFilterRuleType> changedRules)
    {
        bool changed = false;
        foreach (var preset in presets)
        {
            if (preset.type == issue.PresetCore.pType.HARDCODED)
                continue;
            bool broken = false;
            foreach (var rule in preset.filteringPreset.GetRules())
            {
                if (!changedRules.Contains(rule.Key) || !rule.Key.IsReadableIds())
                    continue;
                var ids = rule.Value.ids;
                if (ids == null || ids.Count == 0)
                    continue;
                filteringCore.CheckIfFilterIdsHasMissings(rule.Key, new HashSet<string>(ids), out var missings);
                if (missings != null && missings.Count > 0)
                {
                    broken = true;
                    break;
                }
            }
            if (broken != preset.IsBroken)
            {
                preset.IsBroken = broken;
                changed = true;
            }
        }
        if (changed)
            OnListChanged?.Invoke();
    }
}
