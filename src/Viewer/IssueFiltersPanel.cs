/*
 * Runs the issue filter and sorting panel and acts as a FilterRequest for MarkerElement2 items,
 * passing each match test to a FilteringComponent. Awake builds that component and an
 * IssuePresetListCore around one shared IssuesFilteringCore, then subscribes to preset API events,
 * project, permission, clash and stamp changes, and to the panel's buttons. Start applies the
 * CURRENT_ISSUES preset and pushes the sorting to the marker list. Most changes only set a
 * needRefresh flag. Each Update then runs ApplyChanges at most once: it finds the preset that
 * matches the current sorting and filters, highlights it, raises OnFilterValueChanged and updates
 * the button states. Created, updated and imported presets are sent through
 * vim.Marker.api.FilterPresets, and the Add/Change/Delete handlers subscribed in Awake pass the
 * results on to the list core.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;

/// <summary>
/// The panel that appears after clicking the "change filters" button.
/// </summary>
[RequireComponent(typeof(iGUIElement))]
public class IssueFiltersPanel : MonoBehaviour, FilterRequest<MarkerElement2> {
    public static IssueFiltersPanel Instance { get { return aux.Singleton<IssueFiltersPanel>.Instance; } }

    #region Public but intended for internal use

    /// <summary>
    /// Assigned in Awake from the iGUIElement that RequireComponent keeps on this object, and
    /// refreshed by ToggleBlock after the block areas change.
    /// </summary>
    [System.NonSerialized]
    public iGUIElement container;

    #endregion

    #region Serialized Fields

    [SerializeField]
    private ComplexToggle togglePresetsFilters;

    [SerializeField]
    private iGUIElement containerCustomFilters;

    [SerializeField]
    private iGUIElement containerPresets;

    [SerializeField]
    private FiltersButton filtersButton;

    [SerializeField]
    private ui.common.Element SaveAsPresetBtn;

    [SerializeField]
    private ui.common.Element ResetFiltersBtn;

    [SerializeField]
    private IssueSortingHeader sortingHeader;

    [SerializeField]
    private MarkerSortingFilter sortingElement;

    [SerializeField]
    private IssuePresetsListView presetsListView;

    [SerializeField]
    private ui.common.Element blockArea;

    [SerializeField]
    private ui.common.Element blockAreaRightPanel;

    [SerializeField]
    private FilterElementPrefabs filterElementPrefabs;

    [SerializeField]
    private FilterEditViews filterEditViews;

    [SerializeField]
    private ui6.CustomHeightListBuilderIGUI headersListBuilder;

    #endregion

    #region General Fields 

    /// <summary>
    /// Built in Awake on the same IssuesFilteringCore as filteringComponent. It owns the preset
    /// list, the CURRENT_ISSUES and ALL_ISSUES presets, the rights flag and the save-name map used
    /// for sorting.
    /// </summary>
    private IssuePresetListCore presetsListCore;

    private CreateIssueFilterPresetMessageBox createPresetMessageBox;

    /// <summary>
    /// Every rule application, MatchFilter call, sheet selection and custom id or search filter on
    /// this panel goes through this object.
    /// </summary>
    private issue.filter.FilteringComponent filteringComponent;

    #endregion

    #region Props

    // to mark that the filter panel (2nd part of the panel) open right now.
    // if this property is changed then it will trigger callback
    // in order to hide other activities like Issues DropDown
    private bool _needSecondPanelOpened = false;

    /// <summary>
    /// The setter raises OnSecondPanelNeedChanged only when the value really changes, so assigning
    /// true twice in a row fires the event once.
    /// </summary>
    public bool NeedSecondPanelOpened {
        get {
            return _needSecondPanelOpened;
        }
        private set {
            if(_needSecondPanelOpened != value) {
                _needSecondPanelOpened = value;
                if(OnSecondPanelNeedChanged != null) {
                    OnSecondPanelNeedChanged();
                }
            }
        }
    }

    /// <summary>
    /// is triggered when filter panel opening/closing - it needs for avoiding 
    /// overlapping of some UI parts (like Issue dropdown and filter panel)
    /// </summary>
    public event System.Action OnSecondPanelNeedChanged;

    #endregion    

    #region Private fields
    
    /// <summary>
    /// The list entry whose sorting and filters equal the live state, recomputed by
    /// RefreshCurrentPreset. It is null when no preset matches, and HasChanges counts that as a
    /// change.
    /// </summary>
    private MarkerFilterPresetModel currentPresetModel;

    #endregion

    /// <summary>
    /// markers2 must be assigned before its events are subscribed further down. filteringComponent
    /// must exist before its headers holder is linked to headersListBuilder and before the presets
    /// are created.
    /// </summary>
    void Awake()
    {
        markers2 = Singleton<Markers2>.Instance;
        var issuesFilteringCore = new issue.filter.IssuesFilteringCore();
        filteringComponent = new issue.filter.FilteringComponent(issuesFilteringCore, filterElementPrefabs);
        filteringComponent.FilterHeaderClicked += HandleFilterHeaderClicked;
        filteringComponent.FiltersChanged += SetNeedRefresh;
        // Marks the headers list dirty so the list builder rebuilds it whenever the filtering
        // component reports its filter list changed.
        filteringComponent.FiltersListDirty += () => { headersListBuilder.SetDirty(); };
        filteringComponent.SelectedSheetsChanged += FilteringComponent_OnSelectedSheetsChanged;
        container = GetComponent<iGUIElement>();
        blockArea.clickCallback += () => { }; // to catch clicking above the panel
        blockAreaRightPanel.clickCallback += () => { }; // to catch clicking above the panel
        // Links the headers list to the filtering component's holder and activates it; filter
        // header clicks then reach HandleFilterHeaderClicked.
        headersListBuilder.LinkList(filteringComponent.GetFilterHeadersHolder());
        headersListBuilder.IsActive = true;
        this.presetsListCore = new IssuePresetListCore(issuesFilteringCore);
        CreatePresets(this.presetsListCore);

        vim.Marker.api.OnClashPropChanged += Vim_Marker_api_OnClashPropChanged;
        vim.Marker.api.OnClashesExistChanged += Vim_Marker_api_OnClashesExistChanged;
        vim.Marker.api.FilterPresets.OnAdded += API_HandleFilterPresetsAdded;
        vim.Marker.api.FilterPresets.OnChanged += API_HandleFilterPresetsChanged;
        vim.Marker.api.FilterPresets.OnDeleted += API_HandleFilterPresetsDeleted;
        vim.Marker.api.FilterPresets.OnReordered += API_HandleFilterPresetsReordered;

        LSingleton<services.MissingStampTracker>.Instance.OnUpdated += HandleStampTrackerUpdated;

        // ---

        markers2.OnPermissionsChanged += Markers2_OnPermissionsChanged;
        markers2.OnLoadedProjectChanged += HandleLoadedProjectChanged;

        markers2.OnLoadFiltersWhenProjectOpen += HandleLoadFiltersWhenProjectOpen;

        GlobalObservers.isProcoreRFIIntegrationActive.OnChanged += IsProcoreIssueIntegrationActive_OnChanged;

        this.togglePresetsFilters.clickCallback += TogglePresetsFilters_clickCallback;
        this.SaveAsPresetBtn.clickCallback += SaveAsPresetBtn_clickCallback;
        this.ResetFiltersBtn.clickCallback += ResetFiltersBtn_clickCallback;

        this.createPresetMessageBox = Singleton<CreateIssueFilterPresetMessageBox>.Instance;

        // Ensures the first Update runs a full ApplyChanges pass, so the preset highlight and
        // button states are set up even before any filter changes.
        SetNeedRefresh();

        IGUIMsgWithScroll_VisibilityObserver.OnChangedS += HandleMessageBoxWithScroll;
    }
    
    /// <summary>
    /// Runs after every Awake subscription exists. It applies CURRENT_ISSUES, hooks up the sorting
    /// header and sorting element, shows the presets container and pushes the sorting into
    /// GUIMarkersList.
    /// </summary>
    void Start()
    {
        ResetToCurrentIssues();
        this.sortingHeader.SetCaption(sortingElementString);
        this.sortingHeader.OnClick += SortingHeader_OnClick;
        this.sortingElement.OnSelectedOptionsChanged += HandleSelectedSortingOptionsChanged;
        TogglePresetMode();
        RefreshSorting();

        zenrovex.DocIssuesTracker.Instance.OnWasChanged += HandleAttachedDocsChanged;
    }

    /// <summary>
    /// Gives the list view the core it displays and routes its click, drag, import and rename
    /// events back into this panel.
    /// </summary>
    private void CreatePresets(IssuePresetListCore core) {
        presetsListView.Init(core);
        presetsListView.OnPresetClicked += HandlePresetClicked;
        presetsListView.OnPresetDragged += HandlePresetDragged;
        this.presetsListView.OnImportReady += HandleImportReady;
        this.presetsListView.OnFinishedRename += HandlePresetFinishedRename;
    }

    /// <summary>
    /// On a project switch the panel falls back to CURRENT_ISSUES, recomputes clash-based rules,
    /// filter availability and preset rights, and leaves any create or rename mode in the list.
    /// </summary>
    private void HandleLoadedProjectChanged(ralveto.Project obj) {
        ResetToCurrentIssues();
        RefreshClashRules();
        filteringComponent.UpdateFiltersAvailability();
        presetsListCore.RefreshRights();
        presetsListView.CancelAnyMode();
    }
    
    private void IsProcoreIssueIntegrationActive_OnChanged(bool value) {
        
        filteringComponent.UpdateFiltersAvailability();
    }

    /// <summary>
    /// Notifies the filtering component first, then has the list core check presets against the
    /// stamp rule types.
    /// </summary>
    private void HandleStampTrackerUpdated() {
        filteringComponent.EventApi.DispatchStampTrackerUpdated();
        HandleFilterIdsSetChanged(issue.filter.IssueFiltersHelper.GetStampsRuleTypes());
    }

    private void Markers2_OnPermissionsChanged() {
        presetsListCore.RefreshRights();
    }

    public void SetFilterByCurrentSheet() {
        filteringComponent.SetFilterByCurrentSheet();
    }

    public void ResetSheetFilter() {
        filteringComponent.ResetSheetFilter();
    }

    /// <summary>
    /// True only when exactly one sheet is selected and its UUID equals the given sheet's. For
    /// example, a selection of [A, B] with sh = A gives false, and a null sheet also gives false.
    /// </summary>
    public bool SelectedOnlyThisSheetFilter(ralveto.Project.Sheet sh) {
        if(sh == null) return false;
        return this.SelectedSheets.Count == 1 && this.SelectedSheets[0].UUID == sh.UUID;
    }

    /// <summary>
    /// The preset comes from the list core and goes through ApplyPreset, so both the sorting and
    /// the filtering rules are replaced.
    /// </summary>
    public void SetFilterByAttachedDocs(zenrovex.ZENROVEXId id) {
        var preset = presetsListCore.CreateByAttachedDocsPreset(id);
        ApplyPreset(preset);
    }

    /// <summary>
    /// Clears the last clicked preset first, so that TryFindCurrentPreset cannot prefer a stale
    /// click over CURRENT_ISSUES. The custom cluster and search filters are cleared after the rules
    /// are applied.
    /// </summary>
    public void ResetToCurrentIssues() {
        presetsListView.ResetLastClickedPreset();
        ApplyPreset(presetsListCore.CURRENT_ISSUES);
        ClearCustomClusterFilter();
        ClearCustomSearchFilter();
    }

    public void ResetToALLIssues() {
        presetsListView.ResetLastClickedPreset();
        ApplyPreset(presetsListCore.ALL_ISSUES);
        ClearCustomClusterFilter();
        ClearCustomSearchFilter();
    }

    /// <summary>
    /// The two block areas carry empty click callbacks, so enabling them swallows clicks over the
    /// panel while it is blocked.
    /// </summary>
    public void ToggleBlock(bool blocked) {
        blockAreaRightPanel.setEnabled(blocked);
        blockArea.setEnabled(blocked);
        presetsListView.ToggleBlock(blocked);
        container.refreshRect();
    }

    public void HandleCurrentSheetChanged(ralveto.Project.Sheet sheet) {
        filteringComponent.HandleCurrentSheetChanged(sheet);
    }

    /// <summary>
    /// Returns the filtering component's own list, not a copy.
    /// </summary>
    public List<ralveto.Project.Sheet> SelectedSheets { get { return filteringComponent.currentSelectedSheets; } }
    
    public event System.Action<List<ralveto.Project.Sheet>> OnSelectedSheetsChanged;
    
    /// <summary>
    /// Set by SetNeedRefresh and consumed by ApplyChanges. This lets many changes in one frame lead
    /// to a single evaluation.
    /// </summary>
    private bool needRefresh;

    private void HandleLoadFiltersWhenProjectOpen(List<vim.MarkerFilterPreset> apiPresets) {
        presetsListCore.HandleLoadFiltersWhenProjectOpen(apiPresets);
        SetNeedRefresh();
    }

    private void FilteringComponent_OnSelectedSheetsChanged(List<ralveto.Project.Sheet> sheets) {        
        if(this.OnSelectedSheetsChanged != null) {
            this.OnSelectedSheetsChanged(sheets);
        }
    }

    /// <summary>
    /// While a scrolling message box is visible, every scroll container in this panel is made
    /// passive, and it is made active again when the box hides.
    /// </summary>
    private void HandleMessageBoxWithScroll(bool visible) {
        this.headersListBuilder.SetScrollContainerPassive(visible);
        this.presetsListView.listBuilder.SetScrollsContainerPassive(visible);
        this.filterEditViews.SetContainersPassive(visible);
        this.sortingElement.SetContainersPassive(visible);
    }

    void OnDestroy() {
        IGUIMsgWithScroll_VisibilityObserver.OnChangedS -= HandleMessageBoxWithScroll;
    }


    private void HandlePresetClicked(MarkerFilterPresetModel presetModel) {
        ApplyPreset(presetModel.core);
        Statistics.AddStat(vim.StatActionType.SWITCHED_FILTER_PRESET);
    }

    /// <summary>
    /// The dragged preset is applied before it is moved to toIndx in the list core, so dragging
    /// also selects it.
    /// </summary>
    private void HandlePresetDragged(MarkerFilterPresetModel presetModel, System.Int32 toIndx)
    {
        ApplyPreset(presetModel.core);

        presetsListCore.MoveElementToIndex(presetModel.core, toIndx);

        Statistics.AddStat(vim.StatActionType.SWITCHED_FILTER_PRESET);
    }

    private void HandlePresetFinishedRename(MarkerFilterPresetModel model, string newName) {
        presetsListCore.HandleRenamePreset(model.core, newName);
    }

    /// <summary>
    /// Non-conflicting presets go straight to import. For each resolved conflict, SKIP drops it,
    /// KEEP_BOTH imports the incoming copy, and UPDATE overwrites the name and rules of the loaded
    /// preset in place. Unresolved conflicts are ignored. The import list is then ordered,
    /// personalised, renamed where needed and added in one call.
    /// </summary>
    private void HandleImportReady(List<vim.MarkerFilterPreset> notConflicted,
        List<IssuePresetsListView.PresetConflict> conflicts, Dictionary<Guid,int> orderMap) {

        var importPresets = new List<vim.MarkerFilterPreset>();
        var changePresets = new List<vim.MarkerFilterPreset>();

        importPresets.AddRange(notConflicted); // initially add non conflicted

        foreach(var conflict in conflicts) {
            if(conflict.resolved) {
                switch(conflict.resolution) {
                case PresetsImportConflictsMessageBox.State.SKIP:
                    break;
                case PresetsImportConflictsMessageBox.State.KEEP_BOTH:
                    importPresets.Add(conflict.importData);
                    break;
                case PresetsImportConflictsMessageBox.State.UPDATE:
                    // but update only if it is personal
                    var found = vim.Marker.api.FilterPresets.GetLoaded(conflict.current.GUID);
                    // Only a loaded PERSONAL preset is overwritten. Anything else logs an error
                    // and the conflict is dropped.
                    if(found != null && found.Share == vim.MarkerFilterPreset.ShareEnum.PERSONAL) {
                        found.Name = conflict.importData.Name;
                        found.Rules = conflict.importData.Rules;
                        changePresets.Add(found);
                    } else {
                        Debug.LogError("HandleImportReady something wrong with import presets alg");
                    }
                    break;
                }
            }
        }

        vim.Marker.api.FilterPresets.Change(changePresets);

        // Sorting by orderMap fixes the order in which presets are renamed and added below.
        issue.filter.IssueFiltersHelper.SortListByOrderMap(ref importPresets, orderMap);

        // important to regenerate all _guids and other stuff 
        // because in current preset list there are already presets from server
        var currentPresetsList = presetsListCore.GetPresetsListLink();

        foreach(var apiPreset in importPresets) {
            apiPreset.AssignNewGuid();
            // Every imported preset becomes PERSONAL, whatever share value it carried in the
            // import data.
            apiPreset.Share = vim.MarkerFilterPreset.ShareEnum.PERSONAL;
            issue.filter.IssueFiltersHelper.AssignUniqueName(apiPreset, importPresets, currentPresetsList);
        }

        // Tags are created only when the isCreateTagOperationEnabled observer is on. Otherwise the
        // imported rules keep whatever tag ids they hold.
        if(GlobalObservers.isCreateTagOperationEnabled.Value) {
            var missingTags = GetMissingTagsInPresets(importPresets);
            Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(missingTags);
        }

        vim.Marker.api.FilterPresets.Add(importPresets);

        presetsListCore.SaveCurrentOrder();

        Statistics.AddStat(vim.StatActionType.IMPORT_FILTER_PRESET);
    }

    /// <summary>
    /// Walks every non-null rule whose RuleType equals 6 and checks its Items against the ByTag
    /// filter. The missing ids are appended per rule, so the same id can appear more than once when
    /// several rules list it.
    /// </summary>
    private List<string> GetMissingTagsInPresets(IEnumerable<vim.MarkerFilterPreset> presets) {
        
        var result = new List<string>();
        
        foreach(var preset in presets) {

            foreach(var rule in preset.Rules) {
                if(rule == null) continue;
                if(rule.RuleType != 6) continue;
                
                var linkHashSet = new HashSet<string>(rule.Items);
                HashSet<string> missings;
                this.filteringComponent.CheckIfFilterIdsHasMissings(issue.filter.IssueFilterRuleType.ByTag, linkHashSet, out missings);
                result.AddRange(missings);
            }            
        }

        return result;
    }

    public issue.filter.IFilteringPreset GetCurrentRules() {
        return filteringComponent.GetCurrentRules();
    }

    /// <summary>
    /// A preset without sorting is applied as SortingPreset.DEFAULT, matching how IsCurrentPreset
    /// compares it. Sorting is applied before the filtering rules.
    /// </summary>
    public void ApplyPreset(issue.PresetCore presetCore) {

        ApplySortingPreset(presetCore.sortingPreset == null 
			? issue.sorting.SortingPreset.DEFAULT 
			: presetCore.sortingPreset);
        
        ApplyFilteringRules(presetCore.filteringPreset);        
    }

    /// <summary>
    /// With applyImmediately the evaluation runs now instead of on the next Update. Because
    /// SetNeedRefresh was just called, ApplyChanges will always do its work here.
    /// </summary>
    public void ApplyFilteringRules(issue.filter.IFilteringPreset preset, bool applyImmediately = false) {
		filteringComponent.ApplyPreset(preset);
		SetNeedRefresh();

        if(applyImmediately) {
            ForceApplyCurrentFilters();
        }
    }
    
    private void ApplySortingPreset(issue.sorting.SortingPreset preset) {
        sortingElement.ApplySortingPreset(preset);        
    }

    /// <summary>
    /// Returns a new list holding the same PresetCore references. The index is found by reference
    /// and stays -1 when no preset is current or the current one is not in the list.
    /// </summary>
    public List<issue.PresetCore> GetCopyOfCurrentPresets(out int currentSelectedPresetIndex) {

        currentSelectedPresetIndex = -1;
        var copy = new List<issue.PresetCore>(presetsListCore.GetPresetsListLink());

        if(currentPresetModel != null) {
            currentSelectedPresetIndex = copy.FindIndex(core => core == currentPresetModel.core);
        }

        return copy;
    }
       
    /// <summary>
    /// The filters and sorting are captured when the button is clicked, so changes made while the
    /// message box is open are not saved. Overwrite candidates are every PERSONAL preset, plus
    /// SHARED ones only when the user has rights, since &amp;&amp; binds tighter than ||. The
    /// preselected index is the last clicked preset; if that is not a candidate (for example a
    /// shared preset without rights), FindIndex gives -1 and the index becomes 0.
    /// </summary>
    private void SaveAsPresetBtn_clickCallback() {
        var currFiltering = filteringComponent.GetCurrentRules();
        var currSorting = sortingElement.GetSelectedOptionsAsPreset();

        var link = presetsListCore.GetPresetsListLink();
        var canChangeSharedPresets = presetsListCore.hasRights;
        var presetsAvailableToOverwrite = link.FindAll(core =>
            core.type == issue.PresetCore.pType.PERSONAL ||
            core.type == issue.PresetCore.pType.SHARED && canChangeSharedPresets);

        var i = 0;
        if(this.presetsListView.lastClickedPreset != null) {
            i = presetsAvailableToOverwrite.FindIndex(p => p == this.presetsListView.lastClickedPreset.core);
            if(i < 0) {
                i = 0;
            }
        }

        this.createPresetMessageBox.Open(presetsAvailableToOverwrite, i,
            () => HandleCancelCreatePreset(),
            (pr) => HandleUpdatePreset(pr, currSorting, currFiltering),
            (txt) => HandleCreatePreset(txt, currSorting, currFiltering));
    }

    /// <summary>
    /// Besides restoring CURRENT_ISSUES, this also clears the text in the GUIMarkers filter input.
    /// </summary>
    private void ResetFiltersBtn_clickCallback() {
        ResetToCurrentIssues();
        Singleton<GUIMarkers>.Instance.ClearFilterInput();
    }

    /// <summary>
    /// The caption is made unique against the current list, the local rules and sorting are
    /// converted to API form and added as a PERSONAL preset, and the order is saved.
    /// </summary>
    private void HandleCreatePreset(string caption, issue.sorting.SortingPreset sorting, 
        issue.filter.IFilteringPreset filtering) {

        var presetsList = presetsListCore.GetPresetsListLink();

        // generating unique name. Is important because B4 name is compared for save/load
        caption = issue.filter.IssueFiltersHelper.GetUniqueName(caption, presetsList);

        var apiRules = issue.filter.IssueFiltersHelper.CreateApiRulesFromLocal(filtering);
        var apiSorting = issue.filter.IssueFiltersHelper.CreateApiSortingFromLocal(sorting);

        var newApiPreset = new vim.MarkerFilterPreset(caption, vim.MarkerFilterPreset.ShareEnum.PERSONAL, apiRules, apiSorting);
        vim.Marker.api.FilterPresets.Add(new List<vim.MarkerFilterPreset> { newApiPreset });
        presetsListCore.SaveCurrentOrder();

        // after adding preset EventApi.onChanged will be triggered, so we need to select last preset after index update
        TogglePresetMode();
    }

    /// <summary>
    /// The target is looked up again by GUID. If it has left the list meanwhile, nothing is updated
    /// and the mode is not switched.
    /// </summary>
    private void HandleUpdatePreset(issue.PresetCore presetCore, issue.sorting.SortingPreset sorting, 
        issue.filter.IFilteringPreset filtering) {
        var presetsList = presetsListCore.GetPresetsListLink();

        var index = presetsList.FindIndex(p => p.GUID == presetCore.GUID);
        if(index >= 0) {
            var core = presetsList[index];
            UpdatePresetData(core, sorting, filtering);
            TogglePresetMode();
        }
    }

    /// <summary>
    /// Only the rules and sorting of the loaded API preset are replaced; its name stays. The list
    /// core sees the result through the OnChanged handler. If no loaded preset has that GUID, an
    /// error is logged and nothing is sent.
    /// </summary>
    private void UpdatePresetData(issue.PresetCore presetToUpdate,
        issue.sorting.SortingPreset sorting, issue.filter.IFilteringPreset filtering)
    {
        var foundApiPreset = vim.Marker.api.FilterPresets.GetLoaded(presetToUpdate.GUID);
        if(foundApiPreset != null) {
            foundApiPreset.Rules = issue.filter.IssueFiltersHelper.CreateApiRulesFromLocal(filtering);
            foundApiPreset.Sorting = issue.filter.IssueFiltersHelper.CreateApiSortingFromLocal(sorting);
            vim.Marker.api.FilterPresets.Change(new List<vim.MarkerFilterPreset> { foundApiPreset });
            return;
        }        

        Debug.LogError("UpdatePresetRules: could not find api preset to update: "+ presetToUpdate.nameStr);
    }

    private void HandleCancelCreatePreset() {
        return;
    }
   
    /// <summary>
    /// Each API handler forwards to the list core. Add and Delete always mark a refresh, Change
    /// marks one only when the core reports a change, and Reorder marks none.
    /// </summary>
    private void API_HandleFilterPresetsAdded(List<vim.MarkerFilterPreset> apiPresets) {
        presetsListCore.HandlePresetsAdded(apiPresets);
        SetNeedRefresh();
    }

    private void API_HandleFilterPresetsDeleted(List<vim.MarkerFilterPreset> apiPresets) {
        presetsListCore.HandlePresetsDeleted(apiPresets);
        SetNeedRefresh();
    }

    private void API_HandleFilterPresetsReordered() {
        ApplyAPIOrderToPresets();
    }

    private void API_HandleFilterPresetsChanged(List<vim.MarkerFilterPresetChanges> apiPresetsChanges) {
        if(presetsListCore.HandlePresetsChanged(apiPresetsChanges)) {
            SetNeedRefresh();
        }        
    }

    private void ApplyAPIOrderToPresets() {          
        presetsListCore.API_HandleReorder();
    }

    // what to do when click on filters button (could hide the panel or switch closed filters to opened
    private void TogglePresetsFilters_clickCallback(ComplexToggle obj) {
        TogglePresetsOrFiltersMode(!this.togglePresetsFilters.On);
    }

    private void TogglePresetMode() {
        TogglePresetsOrFiltersMode(true);
    }

    private void ToggleFiltersMode() {
        TogglePresetsOrFiltersMode(false);
    }

    /// <summary>
    /// Exactly one of the two containers is enabled. Entering presets mode closes the second panel.
    /// Entering filters mode cancels any create or rename mode in the presets list.
    /// </summary>
    private void TogglePresetsOrFiltersMode(bool presetsMode) {        
        this.togglePresetsFilters.SetState(presetsMode);
        this.containerPresets.setEnabled(presetsMode);
        this.containerCustomFilters.setEnabled(!presetsMode);

        if(presetsMode) {
            CollapseCustomFilterSecondPanel();
        } else {
            presetsListView.CancelAnyMode();
        }
    }

    /// <summary>
    /// Works as a toggle: if sorting is already open it closes the second panel. Otherwise it opens
    /// sorting and clears the filter edit view, so only one thing fills the second panel.
    /// </summary>
    private void SortingHeader_OnClick() {
        if(this.sortingHeader.IsOn()) {
            CollapseCustomFilterSecondPanel();
        } else {
            this.sortingHeader.SetState(true);
            this.sortingElement.SetActive(true);
            this.filterEditViews.ClearCurrentView();
            this.NeedSecondPanelOpened = true;
        }
    }

    /// <summary>
    /// The same toggle for a filter header: clicking a shown filter closes the panel, and clicking
    /// another one closes sorting and shows that filter's edit view.
    /// </summary>
    private void HandleFilterHeaderClicked(issue.filter.IFilter filter) {

        if(filter.IsShown) {
            CollapseCustomFilterSecondPanel();
        } else {
            this.sortingHeader.SetState(false);
            this.sortingElement.SetActive(false);
            filter.Show(this.filterEditViews);
            NeedSecondPanelOpened = true;
        }
    }
    
    /// <summary>
    /// Used for the back button and also the situation when user clicks anywhere else
    /// </summary>
    public void CollapseCustomFilterSecondPanel() {
        // Guarded by the flag, so calling this while the second panel is closed changes nothing
        // and raises no event.
        if(NeedSecondPanelOpened) {
            this.sortingHeader.SetState(false);
            this.sortingElement.SetActive(false);
            this.filterEditViews.ClearCurrentView();
            NeedSecondPanelOpened = false;
        }
    }


    public void HandleThisPanelClosed() {
        // after closing filters view you can cancel any entering creating/renaming of preset mode
        presetsListView.CancelAnyMode();
    }

    /// <summary>
    /// Has an effect only when a refresh has been marked; otherwise ApplyChanges returns without
    /// doing anything.
    /// </summary>
    public void ForceApplyCurrentFilters() {
        ApplyChanges();
    }


    #region Refreshing Logic

    /// <summary>
    /// Needed because of On updates we don't want update filter values on each state change
    /// but apply filters changes only once in the next update
    /// </summary>
    private void ApplyChanges() {
        if(needRefresh) {
            // The flag is cleared before the work. A SetNeedRefresh raised from the handlers below
            // therefore schedules one more pass on the next frame instead of being lost.
            needRefresh = false;

            RefreshCurrentPreset();

            if(OnFilterValueChanged != null) {
                OnFilterValueChanged();
            }

            filtersButton.ShowFullBackground(HasChanges());
            ResetFiltersBtn.setEnabled(HasChanges());
        }
    }

    /// <summary>
    /// True when no preset matches, when the matching preset is not CURRENT_ISSUES, or when
    /// resettable custom filters are set. For example, a state that matches ALL_ISSUES gives true
    /// and enables the reset button.
    /// </summary>
    public bool HasChanges() {
        return currentPresetModel == null || 
            currentPresetModel.core != this.presetsListCore.CURRENT_ISSUES ||
            this.filteringComponent.HasResetableCustomFilters();
    }

    private void SetNeedRefresh() {
        needRefresh = true;
    }

    #endregion

    /// <summary>
    /// ApplyChanges runs every frame, so marked changes take effect at most one frame later.
    /// </summary>
    void Update() {
        ApplyChanges();
    }
    
    /// <summary>
    /// Highlighting is swapped only when the matched model changes. If a core matches but the list
    /// view has no model for its GUID, an error is logged and no preset stays highlighted.
    /// </summary>
    private void RefreshCurrentPreset() {
        var prevSelectedPreset = currentPresetModel;

        var presetCore = TryFindCurrentPreset();

        if(presetCore != null) {
            currentPresetModel = presetsListView.Find(presetCore.GUID);
            if(currentPresetModel == null) {
                Debug.LogError("cound not find preset: " + presetCore.nameStr);
            }
        } else {
            currentPresetModel = null;
        }

        if(prevSelectedPreset != currentPresetModel) {
            if(prevSelectedPreset != null)
                prevSelectedPreset.SetAreaState(false);

            if(currentPresetModel != null)
                currentPresetModel.SetAreaState(true);
        }
    }

    /// <summary>
    /// The search order is the last clicked preset, then CURRENT_ISSUES, then the first match in
    /// list order. This decides the winner when several presets hold identical rules; for example,
    /// a clicked copy of CURRENT_ISSUES stays highlighted.
    /// </summary>
    private issue.PresetCore TryFindCurrentPreset() {
        var presetsList = this.presetsListCore.GetPresetsListLink();

        var lastClickedCore = presetsListView.lastClickedPreset == null ? null : this.presetsListView.lastClickedPreset.core;
        var CURRENT_ISSUES_CORE = presetsListCore.CURRENT_ISSUES;

        if(lastClickedCore != null && IsCurrentPreset(lastClickedCore)) {
            return lastClickedCore;
        }

        if(CURRENT_ISSUES_CORE != null && IsCurrentPreset(CURRENT_ISSUES_CORE)) {
            return CURRENT_ISSUES_CORE;
        }

        foreach(var preset in presetsList) {
            if(IsCurrentPreset(preset)) {
                return preset;
            }
        }

        return null;
    }

    /// <summary>
    /// A preset counts as current only when both its sorting (null treated as DEFAULT) and its
    /// filtering match the live state.
    /// </summary>
    private bool IsCurrentPreset(issue.PresetCore presetCore) {
        var sorting = presetCore.sortingPreset == null ? issue.sorting.SortingPreset.DEFAULT : presetCore.sortingPreset;
        return this.sortingElement.IsCurrentPreset(sorting) && this.filteringComponent.IsCurrentPreset(presetCore.filteringPreset);
    }

    // -------------------------

    private void Vim_Marker_api_OnClashesExistChanged() {        
        // Recomputes the clash rule types first, then refreshes the filter list and filter
        // availability.
        RefreshClashRules();

        // ClustersChanged from vim leads to changing of filters
        filteringComponent.EventApi.DispatchClashesChanged(); // <- this triggers updating of filter list
        filteringComponent.UpdateFiltersAvailability();
    }

    private void Vim_Marker_api_OnClashPropChanged(vim.Marker.ClashProp prop) {
        filteringComponent.EventApi.DispatchClashesChanged(); // <- this triggers updating of filter list

        // A single clash property change affects only the rule type that the helper maps it to.
        var changedRules = new HashSet<issue.filter.IssueFilterRuleType> {
            issue.filter.IssueFiltersHelper.GetRuleType(prop)
        };

        HandleFilterIdsSetChanged(changedRules);
    }

    private void RefreshClashRules() {

        filteringComponent.EventApi.DispatchClashesChanged(); // <- this triggers updating of filter list

        var changedRules = issue.filter.IssueFiltersHelper.GetClashRuleTypes();

        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleSheetsChanged() {

        filteringComponent.EventApi.DispatchSheetsChanged(); // <- this triggers updating of filter list

        var changedRules = new HashSet<issue.filter.IssueFilterRuleType> {
            issue.filter.IssueFilterRuleType.BySheets
        };

        HandleFilterIdsSetChanged(changedRules);
    }

    private void HandleAttachedDocsChanged() {

        filteringComponent.EventApi.DispatchDocIssuesTrackerUpdated(); // <- this triggers updating of filter list

        var changedRules = new HashSet<issue.filter.IssueFilterRuleType> {
            issue.filter.IssueFilterRuleType.ByAttachedDocs
        };

        HandleFilterIdsSetChanged(changedRules);
    }

    /// <summary>
    /// Assignee tracking affects three rule types at once: assignee, reporter and watchers.
    /// </summary>
    public void HandleAssigneeTrackerUpdated() {

        filteringComponent.EventApi.DispatchAssigneeTrackerUpdated(); // <- this triggers updating of filter list

        var changedRules = new HashSet<issue.filter.IssueFilterRuleType> {
            issue.filter.IssueFilterRuleType.ByAssigne,
            issue.filter.IssueFilterRuleType.ByReporter,
            issue.filter.IssueFilterRuleType.ByWatchers
        };

        HandleFilterIdsSetChanged(changedRules);
    }

    public void HandleTagsChanged() {

        filteringComponent.EventApi.DispatchTagsChanged(); // <- this triggers updating of filter list

        var changedRules = new HashSet<issue.filter.IssueFilterRuleType> {
            issue.filter.IssueFilterRuleType.ByTag
        };

        HandleFilterIdsSetChanged(changedRules);
    }

    // -------------------------

    /// <summary>
    /// Needed to check currently selected enabled filter and reset it to default if needed 
    /// </summary>
    /// <param name="changedRules"></param>
    private void HandleFilterIdsSetChanged(HashSet<issue.filter.IssueFilterRuleType> changedRules) {
        // Passes the affected rule types to the list core, which checks the presets that use them.
        this.presetsListCore.CheckPresetsForBeingBroken(changedRules);
    }

    /// <summary>
    /// Should be called after modification of local sorting having in panel, 
    /// or on local sorting change from other part of application, or on their refresh. 
    /// </summary>
    /// <param name="byDirectUserAction"></param>
    private void HandleSelectedSortingOptionsChanged(bool byDirectUserAction) {

        // Sorting is saved into the current preset only for a direct user action, and only when
        // that preset has an entry in preset2savePrefix; the entry's name is used as the storage
        // key. Every other case just re-sorts and marks a refresh.
        if(byDirectUserAction && this.currentPresetModel != null) {
            var presetsSaveName = this.presetsListCore.preset2savePrefix;

            var presetCore = currentPresetModel.core;

            string currPresetName;

            if(presetsSaveName.TryGetValue(presetCore, out currPresetName)) {
                var localSorting = sortingElement.GetSelectedOptionsAsPreset();
                presetCore.UpdateSortingPreset(localSorting);
                issue.sorting.SortingPreset.SaveSorting(currPresetName, localSorting);
            }
        }
        
        RefreshSorting();
        SetNeedRefresh();

        if(byDirectUserAction)
            Statistics.AddStat(vim.StatActionType.CHANGED_ISSUE_SORT);        
    }

    /// <summary>
    /// Pushes the unread-first flag and the primary and secondary option providers into the
    /// GUIMarkersList comparer before asking the list to re-sort.
    /// </summary>
    private void RefreshSorting() {
        var markers = Singleton<GUIMarkersList>.Instance;

        var primaryOptionsSource = this.sortingElement.PrimaryOptionsProvider;
        var secondaryOptionsSource = this.sortingElement.SecondaryOptionsProvider;

        markers.MarkerComparer.SetUnreadOption(this.sortingElement.UnreadFirst);
        markers.MarkerComparer.SetPrimarySortingOptions(primaryOptionsSource);
        markers.MarkerComparer.SetSecondarySortingOptions(secondaryOptionsSource);

        markers.SortMarkers(true);
    }

    public string GetFiltersString() {
        var loc = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;

        return loc.Localize("There are no issues that match current filters.\n\n Try to change filter settings.");
    }


    #region Filter Implementation
    
    public string NoMatchesFoundMessage { get { return GetFiltersString(); } }

    /// <summary>
    /// Always true, so the marker list applies this filter request in every state.
    /// </summary>
    public bool IsActive { get { return true; } }

    public event Action OnFilterValueChanged; // <- impl of FilterRequest

    /// <summary>
    /// Stores whatever OrderID the FilterRequest consumer assigns; this class never reads it
    /// itself.
    /// </summary>
    private int order;
    public int OrderID { // <- impl of FilterRequest
        get {
            return order;
        }
        set {
            order = value;
        }
    }
    

    public ralveto.Project.Sheet currentSheet { get { return filteringComponent.currentSheet; } }


    /// <summary>
    /// Delegates only to the filtering component; customClashFilter is not consulted here.
    /// </summary>
    public bool MatchFilter(MarkerElement2 item) { // <- impl of FilterRequest
        return filteringComponent.MatchFilter(item);
    }
        
    /// <summary>
    /// A refresh is marked only when the filtering component reports that the stamp filter state
    /// changed.
    /// </summary>
    public void Toggle3dStampsOnlyFilter(bool state) {
        if(filteringComponent.Toggle3dStampsOnlyFilter(state)) {
            SetNeedRefresh();
        }
    }

    #endregion

    public event Action OnCustomIdsFilterChanged;

    /// <summary>
    /// Returns whether the selected-issue set changed. Only a change marks a refresh and raises
    /// OnCustomIdsFilterChanged.
    /// </summary>
    public bool SetCustomIssuesFilter(HashSet<Guid> refreshGuids) {

        var changed = filteringComponent.SetCustomSelectedIssues(refreshGuids);

        if(changed) {
            SetNeedRefresh();
            OnCustomIdsFilterChanged?.Invoke();
        }

        return changed;
    }

    /// <summary>
    /// Updates the separate clash request object and raises OnCustomIdsFilterChanged on a change.
    /// The panel's needRefresh flag is not set here.
    /// </summary>
    public bool SetCustomClashesFilter(HashSet<string> clashIds) {
        var change = customClashFilter.Refresh(clashIds);

        if(change) {
            OnCustomIdsFilterChanged?.Invoke();
        }

        return change;
    }

    public bool SetCustomSearchFilter(string searchString) {
        var changed = filteringComponent.SetCustomSearchFilter(searchString);

        if(changed) {
            SetNeedRefresh();
        }

        return changed;
    }

    /// <summary>
    /// Returns the changed flag from SetCustomSearchFilter, so it is false when the search was
    /// already empty.
    /// </summary>
    public bool ClearCustomSearchFilter() {
        return this.SetCustomSearchFilter(string.Empty);
    }
     
    public CustomClashFilterRequest customClashFilter = new CustomClashFilterRequest();
          
    /// <summary>
    /// Clears only the filter for the current GUIMarkersList mode. In clash group mode the custom
    /// issue id filter stays set, and the other way round.
    /// </summary>
    public bool ClearCustomClusterFilter() {
		var gml = Singleton<GUIMarkersList>.Instance;

		return gml.isClashGroupMode
			? SetCustomClashesFilter(new HashSet<string>())
			: SetCustomIssuesFilter(new HashSet<Guid>());
    }

    /// <summary>
    /// Uses the same mode switch as ClearCustomClusterFilter to pick which custom filter to check.
    /// </summary>
    public bool HasCustomClusterFilterActive() {
        if(!Singleton<GUIMarkersList>.Instance.isClashGroupMode) {
            return this.filteringComponent.HasSpecificIssueFilterActive();
        } else {
            return this.customClashFilter.IsActive;
        }
    }

	public issue.filter.IssuesFilteringCore GetFilteringCoreClone() {
		return filteringComponent.GetCoreClone();
	}

	// Const ------------------------
	private const string sortingElementString = "Sorting Order";
	/// <summary>
	/// Assigned at the start of Awake from the Markers2 singleton, before its events are
	/// subscribed.
	/// </summary>
	private Markers2 markers2;

}
