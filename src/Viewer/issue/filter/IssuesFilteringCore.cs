/*
 * Gathers all issue filters behind one object. The custom filters (search text, specific issues,
 * 3D stamps only) live only in the filters list. Every other filter is also registered in
 * ruleBasedFilters under its IssueFilterRuleType, which is what presets read and write.
 * MatchFilter ANDs every filter in the list over an issue's data, while ApplyPreset,
 * GetCurrentRules and IsCurrentPreset operate on the rule-based filters only. Each filter is
 * exposed to UI code as a provider and accessor pair, and sheet selection changes are relayed
 * through OnSelectedSheetsChanged.
 */
using System.Collections.Generic;
using ralveto;
using Action = System.Action;

namespace issue.filter {
  public class IssuesFilteringCore {
    /// <summary>
    /// These three members read straight from the sheet filter, so they reflect its state at the
    /// moment they are read.
    /// </summary>
    public List<Project.Sheet> currentSelectedSheets { get { return sheetsFilter.selectedSheets; } }
    public Project.Sheet currentSheet { get { return sheetsFilter.currentSheet; } }
    public bool HasCurrentSheetFilter { get { return sheetsFilter.HasCurrentSheetFilter; } }
    public event Action OnSelectedSheetsChanged;
    /// <summary>
    /// Each Provider and Accessor pair returns the same filter object typed as two different
    /// interfaces; there are no separate objects behind them.
    /// </summary>
    public IListFilterDataProvider<string> IssuePrivacyDataProvider { get { return privacyFilter; } }

    public IListFilterDataAccessor IssuePrivacyDataAccessor { get { return privacyFilter; } }

    public IListFilterDataProvider<string> IssueTypeDataProvider { get { return typeFilter; } }
    public IListFilterDataAccessor IssueTypeDataAccessor { get { return typeFilter; } }

    public IListFilterDataProvider<string> IssueCreatedFromDataProvider { get { return createdFromFilter; } }
    public IListFilterDataAccessor IssueCreatedFromDataAccessor { get { return createdFromFilter; } }

    public IListFilterDataProvider<string> IssueAssigneeDataProvider { get { return assigneeFilter; } }
    public IListFilterDataAccessor IssueAssigneeDataAccessor { get { return assigneeFilter; } }

    public IListFilterDataProvider<IssuePriorityData> IssuePriorityDataProvider { get { return priorityFilter; } }
    public IListFilterDataAccessor IssuePriorityDataAccessor { get { return priorityFilter; } }

    public IListFilterDataProvider<MarkersHelper.Status> IssueStatusDataProvider { get { return statusFilter; } }
    public IListFilterDataAccessor IssueStatusDataAccessor { get { return statusFilter; } }

    public IListFilterDataProvider<string> IssueReporterDataProvider { get { return reporterFilter; } }
    public IListFilterDataAccessor IssueReporterDataAccessor { get { return reporterFilter; } }

    public IListFilterDataProvider<string> IssueWatcherDataProvider { get { return watcherFilter; } }
    public IListFilterDataAccessor IssueWatcherDataAccessor { get { return watcherFilter; } }

    public IListFilterDataProvider<string> IssueTagDataProvider { get { return tagFilter; } }
    public IListFilterDataAccessor IssueTagDataAccessor { get { return tagFilter; } }

    public IListFilterDataProvider<markup.ColorTypeEnum> StampColorDataProvider { get { return stampColorFilter; } }
    public IListFilterDataAccessor StampColorDataAccessor { get { return stampColorFilter; } }

    public IListFilterDataProvider<string> StampCategoryDataProvider { get { return stampCategoryFilter; } }
    public IListFilterDataAccessor StampCategoryDataAccessor { get { return stampCategoryFilter; } }

    public IListFilterDataProvider<AbbreviationData> StampAbbreviationDataProvider { get { return stampAbbrFilter; } }

    public IListFilterDataAccessor StampAbbreviationDataAccessor { get { return stampAbbrFilter; } }

    /// <summary>
    /// The sheet and date filters use their own interface types from the sheet and date namespaces
    /// instead of the generic list interfaces.
    /// </summary>
    public sheet.ISheetFilterDataProvider IssueSheetDataProvider { get { return sheetsFilter; } }
    public sheet.ISheetFilterDataAccessor IssueSheetDataAccessor { get { return sheetsFilter; } }

    public IListFilterDataProvider<string> ClashDisciplineDataProvider { get { return clashDisciplineFilter; } }
    public IListFilterDataAccessor ClashDisciplineDataAccessor { get { return clashDisciplineFilter; } }

    public IListFilterDataProvider<string> ClashCategoryDataProvider { get { return clashCategoryFilter; } }
    public IListFilterDataAccessor ClashCategoryDataAccessor { get { return clashCategoryFilter; } }

    public IListFilterDataProvider<string> ClashLevelDataProvider { get { return clashLevelFilter; } }
    public IListFilterDataAccessor ClashLevelDataAccessor { get { return clashLevelFilter; } }

    public IListFilterDataProvider<string> ClashSourceDataProvider { get { return clashSourceFilter; } }
    public IListFilterDataAccessor ClashSourceDataAccessor { get { return clashSourceFilter; } }

    public IListFilterDataProvider<string> ClashTestDataProvider { get { return clashTestFilter; } }
    public IListFilterDataAccessor ClashTestDataAccessor { get { return clashTestFilter; } }

    public IListFilterDataProvider<string> ClashGridXDataProvider { get { return clashGridXFilter; } }
    public IListFilterDataAccessor ClashGridXDataAccessor { get { return clashGridXFilter; } }

    public IListFilterDataProvider<string> ClashGridYDataProvider { get { return clashGridYFilter; } }
    public IListFilterDataAccessor ClashGridYDataAccessor { get { return clashGridYFilter; } }

    public IListFilterDataProvider<string> AttachedDocsDataProvider { get { return attachedDocsFilter; } }
    public IListFilterDataAccessor AttachedDocsDataAccessor { get { return attachedDocsFilter; } }

    public IListFilterDataProvider<string> ProcoreRFIDataProvider { get { return procoreRFIFilter; } }
    public IListFilterDataAccessor ProcoreRFIDataAccessor { get { return procoreRFIFilter; } }

    public IListFilterDataProvider<string> ProcoreRFIStatusDataProvider { get { return procoreRFIStatusFilter; } }
    public IListFilterDataAccessor ProcoreRFIStatusDataAccessor { get { return procoreRFIStatusFilter; } }

    public date.IDateFilterDataProvider DeadlineDateDataProvider { get { return deadlineFilter; } }
    public date.IDateFilterDataAccessor DeadlineDateDataAccessor { get { return deadlineFilter; } }

    public date.IDateFilterDataProvider CreatedDateDataProvider { get { return createdDateFilter; } }
    public date.IDateFilterDataAccessor CreatedDateDataAccessor { get { return createdDateFilter; } }

    public date.IDateFilterDataProvider ClosedDateDataProvider { get { return closedDateFilter; } }
    public date.IDateFilterDataAccessor ClosedDateDataAccessor { get { return closedDateFilter; } }

    /// <summary>
    /// These three filters are never put in ruleBasedFilters, so presets neither save nor restore
    /// them; the copy constructor copies their state one by one.
    /// </summary>
    private custom.SearchCustomCoreFilter searchFilter;
    private custom.SpecificIssuesCustomCoreFilter specificIssueFilter;
    private custom.Stamps3DOnlyCustomCoreFilter stamps3DFilter;

    private CreatedFromCoreFilter createdFromFilter;
    private TypeCoreFilter typeFilter;
    private AssigneeCoreFilter assigneeFilter;
    private sheet.SheetCoreFilter sheetsFilter;
    private PriorityCoreFilter priorityFilter;
    private StatusCoreFilter statusFilter;
    private ReporterCoreFilter reporterFilter;
    private WatcherCoreFilter watcherFilter;
    private TagCoreFilter tagFilter;
    private PrivacyCoreFilter privacyFilter;
    private ColorCoreFilter stampColorFilter;
    private CategoryCoreFilter stampCategoryFilter;
    private AbbreviationCoreFilter stampAbbrFilter;
    /// <summary>
    /// The seven clash filters share one class and differ only in the ClashProp given at
    /// construction.
    /// </summary>
    private ClashPropertyCoreFilter clashDisciplineFilter;
    private ClashPropertyCoreFilter clashCategoryFilter;
    private ClashPropertyCoreFilter clashLevelFilter;
    private ClashPropertyCoreFilter clashSourceFilter;
    private ClashPropertyCoreFilter clashTestFilter;
    private ClashPropertyCoreFilter clashGridXFilter;
    private ClashPropertyCoreFilter clashGridYFilter;
    private procore.ProcoreRFICoreFilter procoreRFIFilter;
    private procore.ProcoreRFIStatusCoreFilter procoreRFIStatusFilter;
    private AttachedDocsCoreFilter attachedDocsFilter;
    private date.DeadlineCoreFilter deadlineFilter;
    private date.CreatedDateCoreFilter createdDateFilter;
    private date.ClosedDateCoreFilter closedDateFilter;

    /// <summary>
    /// Holds every filter in creation order; MatchFilter tests them in this order and stops at the
    /// first one that fails.
    /// </summary>
    private List<ICoreFilter> filters = new List<ICoreFilter>();
    /// <summary>
    /// Keyed by rule type. Dictionary.Add throws on a duplicate key, so each rule type can be
    /// registered only once.
    /// </summary>
    private Dictionary<IssueFilterRuleType, IRuleBasedCoreFilter> ruleBasedFilters = new Dictionary<IssueFilterRuleType, IRuleBasedCoreFilter>();

    public IssuesFilteringCore() {
      CreateFilters();
    }

    /// <summary>
    /// Order matters here. CreateFilters must run first so the filter fields exist. ApplyPreset
    /// then resets every rule-based filter, the sheet filter included, and applies the other
    /// instance's rules. The current sheet is set only after that step, and the custom filter
    /// states are copied last because presets do not carry them.
    /// </summary>
    public IssuesFilteringCore(IssuesFilteringCore other) {
      CreateFilters();

      var rules = other.GetCurrentRules();
      ApplyPreset(rules);
      sheetsFilter.SetCurrentSheet(other.sheetsFilter.currentSheet);
      stamps3DFilter.SetActive(other.stamps3DFilter.IsActive);
      searchFilter.SetSearchString(other.searchFilter.SearchString);
      specificIssueFilter.SetIssueGuids(other.specificIssueFilter.Guids);
    }

    /// <summary>
    /// Every filter is added to filters; all but the three custom ones are also registered in
    /// ruleBasedFilters. Both constructors call this, so the sheet event subscription below is made
    /// once per instance.
    /// </summary>
    private void CreateFilters() {
      searchFilter = new custom.SearchCustomCoreFilter();
      filters.Add(searchFilter);
      specificIssueFilter = new custom.SpecificIssuesCustomCoreFilter();
      filters.Add(specificIssueFilter);
      stamps3DFilter = new custom.Stamps3DOnlyCustomCoreFilter();
      filters.Add(stamps3DFilter);
      typeFilter = new TypeCoreFilter();
      filters.Add(typeFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByType2, typeFilter);
      createdFromFilter = new CreatedFromCoreFilter();
      filters.Add(createdFromFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByCreatedFrom, createdFromFilter);
      assigneeFilter = new AssigneeCoreFilter();
      filters.Add(assigneeFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByAssigne, assigneeFilter);
      priorityFilter = new PriorityCoreFilter();
      filters.Add(priorityFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByPriority, priorityFilter);
      statusFilter = new StatusCoreFilter();
      filters.Add(statusFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByStatus, statusFilter);
      reporterFilter = new ReporterCoreFilter();
      filters.Add(reporterFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByReporter, reporterFilter);
      watcherFilter = new WatcherCoreFilter();
      filters.Add(watcherFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByWatchers, watcherFilter);
      tagFilter = new TagCoreFilter();
      filters.Add(tagFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByTag, tagFilter);
      privacyFilter = new PrivacyCoreFilter();
      filters.Add(privacyFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByPrivacy, privacyFilter);
      sheetsFilter = new sheet.SheetCoreFilter();
      filters.Add(sheetsFilter);
      // Subscribing at creation means sheet selection changes reach OnSelectedSheetsChanged from
      // the start, including changes made while the copy constructor applies the other instance's
      // rules.
      sheetsFilter.OnSelectedSheetsChanged += SheetsFilter_OnSelectedSheetsChanged;
      ruleBasedFilters.Add(IssueFilterRuleType.BySheets, sheetsFilter);
      stampAbbrFilter = new AbbreviationCoreFilter();
      filters.Add(stampAbbrFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByStampAbbrr, stampAbbrFilter);
      stampCategoryFilter = new CategoryCoreFilter();
      filters.Add(stampCategoryFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByStampCategory, stampCategoryFilter);
      stampColorFilter = new ColorCoreFilter();
      filters.Add(stampColorFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByStampColor, stampColorFilter);

      // The clash filters use a helper that performs the same add-and-register steps as the
      // filters above.
      clashDisciplineFilter = CreateClashFilter(vim.Marker.ClashProp.Discipline, IssueFilterRuleType.ByDiscipline);
      clashCategoryFilter = CreateClashFilter(vim.Marker.ClashProp.Category, IssueFilterRuleType.ByCategory);
      clashLevelFilter = CreateClashFilter(vim.Marker.ClashProp.Level, IssueFilterRuleType.ByLevel);
      clashSourceFilter = CreateClashFilter(vim.Marker.ClashProp.Source, IssueFilterRuleType.BySourceFile);
      clashTestFilter = CreateClashFilter(vim.Marker.ClashProp.Test, IssueFilterRuleType.ByTest);
      clashGridXFilter = CreateClashFilter(vim.Marker.ClashProp.GridX, IssueFilterRuleType.ByGridX);
      clashGridYFilter = CreateClashFilter(vim.Marker.ClashProp.GridY, IssueFilterRuleType.ByGridY);

      procoreRFIFilter = new procore.ProcoreRFICoreFilter();
      filters.Add(procoreRFIFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByProcoreRFIType, procoreRFIFilter);

      procoreRFIStatusFilter = new procore.ProcoreRFIStatusCoreFilter();
      filters.Add(procoreRFIStatusFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByProcoreRFIStatus, procoreRFIStatusFilter);

      attachedDocsFilter = new AttachedDocsCoreFilter();
      filters.Add(attachedDocsFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByAttachedDocs, attachedDocsFilter);

      deadlineFilter = new date.DeadlineCoreFilter();
      filters.Add(deadlineFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByDeadline, deadlineFilter);

      createdDateFilter = new date.CreatedDateCoreFilter();
      filters.Add(createdDateFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByCreatedDate, createdDateFilter);

      closedDateFilter = new date.ClosedDateCoreFilter();
      filters.Add(closedDateFilter);
      ruleBasedFilters.Add(IssueFilterRuleType.ByClosedDate, closedDateFilter);
    }

    /// <summary>
    /// Adds the new filter to filters, registers it under the given rule type and returns it so the
    /// caller can keep it in a field.
    /// </summary>
    private ClashPropertyCoreFilter CreateClashFilter(vim.Marker.ClashProp prop, IssueFilterRuleType type) {
      var filter = new ClashPropertyCoreFilter(prop);
      filters.Add(filter);
      ruleBasedFilters.Add(type, filter);
      return filter;
    }

    /// <summary>
    /// A preset matches only if every registered filter agrees. Where the preset has a rule for a
    /// type, that filter's IsCurrentOriginalRule must accept it. Where it has none, the filter must
    /// report no original ids. For example, a preset holding only a ByStatus rule fails if the tag
    /// filter has any original ids. Rule types in the preset that are not registered are never
    /// looked at.
    /// </summary>
    public bool IsCurrentPreset(IFilteringPreset preset) {
      var rules = preset.GetRules();
      foreach (var pair in ruleBasedFilters) {
        if (rules.ContainsKey(pair.Key)) {
          if (!pair.Value.IsCurrentOriginalRule(rules[pair.Key])) {
            return false;
          }
        } else if (pair.Value.IsOriginalIdsAny()) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Resetting all rule-based filters first means any type missing from the preset ends up
    /// cleared rather than keeping its old rule. Every key in the preset must be registered,
    /// because the dictionary indexer throws KeyNotFoundException for an unknown key.
    /// </summary>
    public void ApplyPreset(IFilteringPreset preset) {
      foreach (var filter in ruleBasedFilters.Values) {
        filter.Reset();
      }

      foreach (var pair in preset.GetRules()) {
        ruleBasedFilters[pair.Key].ApplyRule(pair.Value);
      }
    }

    /// <summary>
    /// Filters whose GetCurrentRule returns null are left out, so the result holds only the types
    /// that have a current rule. When that result is passed back to ApplyPreset, the missing types
    /// are simply reset.
    /// </summary>
    public IFilteringPreset GetCurrentRules() {
      var result = new FilteringPreset();
      foreach (var pair in ruleBasedFilters) {
        var rule = pair.Value.GetCurrentRule();
        if (rule != null) {
          result.Add(pair.Key, rule);
        }
      }

      return result;
    }

    /// <summary>
    /// Only rule-based filters are refreshed; the search, specific-issue and 3D-stamp filters are
    /// not touched.
    /// </summary>
    public void RefreshAllFilters() {
      foreach (var filter in ruleBasedFilters.Values) {
        filter.Refresh();
      }
    }

    /// <summary>
    /// An issue with no component or no data never matches. Otherwise all filters must accept the
    /// data, and the first rejection returns false without running the remaining filters.
    /// </summary>
    public bool MatchFilter(MarkerComponent issue) {
      if (issue == null || issue.data == null) {
        return false;
      }

      var data = issue.data;

      foreach (var filter in filters) {
        if (!filter.MatchFilter(data)) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Only the missing ids are passed back; the other output of TestConvertIds is discarded. The
    /// type must be registered, or the indexer throws.
    /// </summary>
    public void CheckIfFilterIdsHasMissings(IssueFilterRuleType type, HashSet<string> ids, out HashSet<string> missings) {
      HashSet<string> _;
      ruleBasedFilters[type].TestConvertIds(ids, out _, out missings);
    }

    /// <summary>
    /// Resets only the sheet filter; the preset-based filters and the custom filters keep their
    /// state.
    /// </summary>
    public void ResetSheetFilter() {
      sheetsFilter.Reset();
    }

    public void SetCurrentSheet(Project.Sheet sheet) {
      sheetsFilter.SetCurrentSheet(sheet);
    }

    public void SetFilterByCurrentSheet() {
      sheetsFilter.SetFilterByCurrentSheet();
    }

    /// <summary>
    /// Only the search and specific-issue filters count here; the 3D-stamps-only toggle is not
    /// included.
    /// </summary>
    public bool HasResetableCustomFilters() {
      return searchFilter.IsActive || specificIssueFilter.IsActive;
    }

    public bool HasSpecificIssueFilterActive() {
      return specificIssueFilter.IsActive;
    }

    /// <summary>
    /// These three setters return the bool from the underlying filter call unchanged.
    /// </summary>
    public bool Toggle3dStampsOnlyFilter(bool state) {
      return stamps3DFilter.SetActive(state);
    }

    public bool SetCustomSearchString(string value) {
      return searchFilter.SetSearchString(value);
    }

    public bool SetCustomSelectedIssues(HashSet<System.Guid> issueGuids) {
      return specificIssueFilter.SetIssueGuids(issueGuids);
    }

    /// <summary>
    /// The null check lets sheet changes happen safely when nothing has subscribed.
    /// </summary>
    private void SheetsFilter_OnSelectedSheetsChanged() {
      if (OnSelectedSheetsChanged != null) {
        OnSelectedSheetsChanged();
      }
    }
  }
}
