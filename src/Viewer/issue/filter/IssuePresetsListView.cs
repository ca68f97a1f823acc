using System;
using System.Collections.Generic;
using issue.filter;
using issue.sorting;
using UnityEngine;

/// <summary>
/// The list of filter presets in the issue filters panel: one row per preset of the preset list
/// (kept in step with it). A click reports the preset to apply, a double click on a preset the user
/// may change starts renaming it, a drop moves it. Imported presets whose names are taken are
/// resolved one by one (update, keep both, skip) before the import is reported.
/// </summary>
public class IssuePresetsListView : MonoBehaviour
{
    /// <summary>What a preset is made from (a project preset read from the issue API).</summary>
    public struct PresetCreateData
    {
        public Guid guid;
        public string name;
        public Dictionary<IssueFilterRuleType, FilteringRule> rules;
        public SortingPreset sorting;
        public bool isBroken;
        public issue.PresetCore.pType type;

        public PresetCreateData(Guid guid, string name, Dictionary<IssueFilterRuleType, FilteringRule> rules, SortingPreset sorting, bool isBroken, issue.PresetCore.pType type)
        {
            this.guid = guid;
            this.name = name;
            this.rules = rules;
            this.sorting = sorting;
            this.isBroken = isBroken;
            this.type = type;
        }
    }

    /// <summary>An imported preset named as one of the list's: how the user resolved it.</summary>
    public class PresetConflict : PresetsImportConflictsMessageBox.IConflict
    {
        public readonly vim.MarkerFilterPreset importData;
        public readonly issue.PresetCore current;
        public bool resolved { get; private set; }
        public PresetsImportConflictsMessageBox.State resolution { get; private set; }

        public PresetConflict(vim.MarkerFilterPreset importData, issue.PresetCore current)
        {
            this.importData = importData;
            this.current = current;
        }

        public string nameStr { get { return importData.Name; } }

        public void Resolve(PresetsImportConflictsMessageBox.State state)
        {
            resolution = state;
            resolved = true;
        }
    }

    [SerializeField] public PresetsListBuilder listBuilder;
    [SerializeField] iGUI.iGUIElement blockArea;
    [SerializeField] PresetsImportConflictsMessageBox conflictsMessageBox;

    public event Action<MarkerFilterPresetModel> OnPresetClicked;
    public event Action<MarkerFilterPresetModel, int> OnPresetDragged;
    public event Action<List<vim.MarkerFilterPreset>, List<PresetConflict>, Dictionary<Guid, int>> OnImportReady;
    public event Action<MarkerFilterPresetModel, string> OnFinishedRename;

    IssuePresetListCore core;
    readonly List<MarkerFilterPresetModel> models = new List<MarkerFilterPresetModel>();

    public MarkerFilterPresetModel lastClickedPreset { get; private set; }
    public bool IsBlocked { get; private set; }
    public IList<MarkerFilterPresetModel> Models { get { return models; } }

    public void Init(IssuePresetListCore core)
    {
        this.core = core;
        core.OnListChanged += Rebuild;
        Rebuild();
    }

    /// <summary>Rows for the list's presets in its order; rows of presets still listed are kept.</summary>
    public void Rebuild()
    {
        var presets = core.GetPresetsListLink();
        var old = new Dictionary<issue.PresetCore, MarkerFilterPresetModel>();
        foreach (var model in models)
            old[model.core] = model;
        models.Clear();
        foreach (var preset in presets)
        {
            MarkerFilterPresetModel model;
            if (old.TryGetValue(preset, out model))
            {
                old.Remove(preset);
                model.HandleCoreChanged();
            }
            else
            {
                model = CreateModel(preset);
            }
            model.hasRightsToDeleteShared = core.hasRights;
            models.Add(model);
        }
        foreach (var removed in old.Values)
        {
            removed.ForgetView();
            if (lastClickedPreset == removed)
                lastClickedPreset = null;
        }
        if (listBuilder != null)
            listBuilder.LinkList(models);
    }

    MarkerFilterPresetModel CreateModel(issue.PresetCore preset)
    {
        var model = new MarkerFilterPresetModel(preset);
        model.OnClick += () => HandleClick(model);
        model.OnDoubleClick += () => StartRename(model);
        model.OnInputFinish += () => FinishRename(model);
        return model;
    }

    void HandleClick(MarkerFilterPresetModel model)
    {
        if (IsBlocked || model.CurrentState != MarkerFilterPresetModel.State.NORMAL)
            return;
        lastClickedPreset = model;
        if (OnPresetClicked != null)
            OnPresetClicked(model);
    }

    /// <summary>Own presets can be renamed, shared ones with the right to manage them.</summary>
    public bool CanRename(MarkerFilterPresetModel model)
    {
        return model.type == issue.PresetCore.pType.PERSONAL || model.type == issue.PresetCore.pType.SHARED && core.hasRights;
    }

    void StartRename(MarkerFilterPresetModel model)
    {
        if (IsBlocked || !CanRename(model))
            return;
        CancelAnyMode();
        model.EnterRenameState(model.nameStr);
    }

    void FinishRename(MarkerFilterPresetModel model)
    {
        var newName = model.currentRenameString;
        model.FinishRename();
        if (OnFinishedRename != null)
            OnFinishedRename(model, newName);
    }

    /// <summary>A preset dropped at an index of the list.</summary>
    public void DropPreset(MarkerFilterPresetModel model, int toIndex)
    {
        if (IsBlocked || model == null || !model.CanBeDraggedNow())
            return;
        if (OnPresetDragged != null)
            OnPresetDragged(model, toIndex);
    }

    /// <summary>Every row back to the normal state (ends renaming, deleting, sharing, exporting).</summary>
    public void CancelAnyMode()
    {
        foreach (var model in models)
        {
            if (model.CurrentState != MarkerFilterPresetModel.State.NORMAL)
                model.ResumeNormalMode();
        }
    }

    public void ResetLastClickedPreset()
    {
        lastClickedPreset = null;
    }

    public void ToggleBlock(bool blocked)
    {
        IsBlocked = blocked;
        if (blocked)
            CancelAnyMode();
        if (blockArea != null)
            blockArea.setEnabled(blocked);
    }

    public MarkerFilterPresetModel Find(Guid guid)
    {
        return models.Find(m => m.GUID == guid);
    }

    /// <summary>
    /// Imports presets (with their order): those named as a project preset of the list are
    /// conflicts the user resolves; then OnImportReady reports both groups.
    /// </summary>
    public void ImportPresets(List<vim.MarkerFilterPreset> imported, Dictionary<Guid, int> orderMap)
    {
        var notConflicted = new List<vim.MarkerFilterPreset>();
        var conflicts = new List<PresetConflict>();
        foreach (var preset in imported)
        {
            var current = core.GetPresetsListLink().Find(p => p.type != issue.PresetCore.pType.HARDCODED && p.nameStr == preset.Name);
            if (current != null)
                conflicts.Add(new PresetConflict(preset, current));
            else
                notConflicted.Add(preset);
        }
        Action finish = () =>
        {
            if (OnImportReady != null)
                OnImportReady(notConflicted, conflicts, orderMap ?? new Dictionary<Guid, int>());
        };
        if (conflicts.Count > 0 && conflictsMessageBox != null)
            conflictsMessageBox.Open(conflicts.ConvertAll(c => (PresetsImportConflictsMessageBox.IConflict)c), finish);
        else
            finish();
    }
}

/// <summary>
/// Lays out the preset rows of IssuePresetsListView in its scroll view: a row view per preset,
/// one under the other, rebuilt when the list changes.
/// </summary>
public class PresetsListBuilder : MonoBehaviour
{
    [SerializeField] iGUI.iGUIScrollView scrollView;
    [SerializeField] MarkerFilterPresetView rowPrefab;

    readonly List<MarkerFilterPresetView> views = new List<MarkerFilterPresetView>();
    List<MarkerFilterPresetModel> models = new List<MarkerFilterPresetModel>();
    bool dirty;

    public void LinkList(List<MarkerFilterPresetModel> models)
    {
        this.models = models;
        SetDirty();
    }

    public void SetDirty()
    {
        dirty = true;
    }

    void LateUpdate()
    {
        if (dirty)
            Rebuild();
    }

    public void Rebuild()
    {
        dirty = false;
        if (rowPrefab == null || scrollView == null)
            return;
        foreach (var model in models)
            model.ForgetView();
        while (views.Count < models.Count)
            views.Add(rowPrefab.Spawn(scrollView.transform));
        float y = 0;
        for (int i = 0; i < views.Count; i++)
        {
            var view = views[i];
            bool used = i < models.Count && !models[i].isFiltered;
            view.gObject.SetActive(used);
            view.ResetEvents();
            if (!used)
                continue;
            models[i].SetView(view);
            view.SetY(y);
            y += models[i].height;
        }
    }

    public void SetScrollsContainerPassive(bool passive)
    {
        if (scrollView != null)
            iGUIHelper.SetScrollsContainerPassive(scrollView, passive);
    }
}
