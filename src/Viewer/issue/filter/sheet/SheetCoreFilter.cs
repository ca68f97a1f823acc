/*
 * Filters issues by sheet in two modes, CreatedOn and SeenOn, on top of a BaseSheetCoreFilter that
 * owns the selected sheets, ids and rule handling. The mode travels inside the saved rule as the
 * extra id CREATED_ON_MODE_GUID: GetCurrentRule adds it when CreatedOn is active, while ApplyRule,
 * IsCurrentOriginalRule, MultiToggle and TestConvertIds strip it before the base sees the ids. In
 * CreatedOn mode matching is left to the base; in SeenOn mode a marker matches when its GUID is
 * among the markers Markers2 holds for a selected sheet.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using static ralveto.Project;
using issue.filter.sheet.view;

namespace issue.filter.sheet
{
  public class SheetCoreFilter : IRuleBasedCoreFilter, ISheetFilterDataAccessor, ISheetFilterDataProvider
  {
    /// <summary>
    /// The order of this list is the order of the mode tumbler in SheetFilter, which selects by
    /// index.
    /// </summary>
    private static readonly List<SheetFilterMode> _modes = new List<SheetFilterMode>
    {
      SheetFilterMode.CreatedOn,
      SheetFilterMode.SeenOn
    };

    public static List<SheetFilterMode> Modes => _modes;

    /// <summary>
    /// Never a sheet id: it only flags CreatedOn in a saved rule and, when sheet ids are present,
    /// its absence means SeenOn.
    /// </summary>
    public const string CREATED_ON_MODE_GUID = "f7866d11-a54d-4d30-8ced-71d9127fc0b1";

    private Markers2 markers2 = null;
    private BaseSheetCoreFilter baseFilter = null;

    public event Action OnSelectedSheetsChanged;

    public SheetFilterMode sheetFilterMode { get; private set; }

    public List<Sheet> selectedSheets => this.baseFilter.selectedSheets;

    public Sheet currentSheet => this.baseFilter.currentSheet;

    public IssueFilterMode filterMode => this.baseFilter.filterMode;

    public bool HasCurrentSheetFilter => baseFilter.HasCurrentSheetFilter;

    public SheetCoreFilter()
    {
      this.baseFilter = new BaseSheetCoreFilter();
      // Relays the base's event so subscribers to this class hear selection changes.
      this.baseFilter.OnSelectedSheetsChanged += HandleBaseSelectedSheetsChanged;
      this.markers2 = Singleton<Markers2>.Instance;
      // CreatedOn stays the mode until a rule or the user picks another.
      this.sheetFilterMode = SheetFilterMode.CreatedOn;
    }

    void HandleBaseSelectedSheetsChanged()
    {
      if (OnSelectedSheetsChanged != null)
        OnSelectedSheetsChanged();
    }

        /// <summary>
        ///   <color=#16c3ef>Set a sheet filter mode</color>
        /// </summary>
    public void SetSheetFilterMode(SheetFilterMode mode)
    {
      // Only stores the mode: nothing is raised or refreshed here, so SheetFilterController
      // refreshes the view and dispatches the change after calling it.
      this.sheetFilterMode = mode;
    }

    public IEnumerable<ListFilterData<SheetData>> GetDatas()
    {
      List<ralveto.Project.Sheet> sheets = SheetsHelper.GetSheets ();
      HashSet<string> selectedIds = this.GetFoundIds ();
      for (int i=0; i<sheets.Count; ++i)
      {
        var sheet = sheets [i];
        string id = SheetCoreFilter.ConvertToId (sheet);
        string title = DocumentHelper.GetFullName (sheet);
        var data = new ListFilterData<SheetData> ()
        {
          id = id,
          orderString = title,
          isSelected = selectedIds.Contains (id),
          specificData = new SheetData {
            caption = title,
            tooltip = title
          }
        };
        yield return data;
      }
      // The current-sheet entry comes after all listed sheets.
      yield return GetCurrentSheetData ();
    }

    private IFilteringRule FilterRule(IFilteringRule rule, out bool hasCreatedOnModeInIds)
    {
      // Keeps the rule's filter mode and rebuilds only the id set; the rule and its ids must not
      // be null.
      return new FilteringRule(FilterIds(rule.ids, out hasCreatedOnModeInIds), rule.filterMode);
    }

    private HashSet<string> FilterIds(IEnumerable<string> ids)
    {
      bool hasCreatedOnModeInIds;
      return FilterIds(ids, out hasCreatedOnModeInIds);
    }

    private HashSet<string> FilterIds(IEnumerable<string> ids, out bool hasCreatedOnModeInIds)
    {
      // Copies the ids, so the caller's set is left as it was; Remove reports whether the mode id
      // was present.
      var result = new HashSet<string>(ids);
      hasCreatedOnModeInIds = result.Remove(CREATED_ON_MODE_GUID);
      return result;
    }

    public static string ConvertToId(Sheet sheet)
    {
      return SheetFilterWarapper.GetId (sheet);
    }

    public ListFilterData<SheetData> GetCurrentSheetData()
    {
      return baseFilter.GetCurrentSheetData();
    }

    public void SetFilterByCurrentSheet()
    {
        this.baseFilter.SetFilterByCurrentSheet();
    }

    public void SetFilterMode(IssueFilterMode mode)
    {
      this.baseFilter.SetFilterMode(mode);
    }

    public HashSet<string> GetFoundIds()
    {
      return this.baseFilter.GetFoundIds();
    }

    public int GetSelectedCount()
    {
      return this.baseFilter.GetSelectedCount();
    }

    public void SetCurrentSheet(ralveto.Project.Sheet sheet)
    {
      this.baseFilter.SetCurrentSheet(sheet);
    }

    public bool IsOriginalIdsAny()
    {
      return this.baseFilter.IsOriginalIdsAny();
    }

    public void Refresh()
    {
      this.baseFilter.Refresh();
    }

    public bool Reset()
    {
      return this.baseFilter.Reset();
    }

    public bool Clear()
    {
      return this.baseFilter.Clear();
    }

    /// <summary>
    /// A rule with no sheet ids left after filtering leaves the mode untouched and is passed to the
    /// base filter as is, so it clears the selection.
    /// </summary>
    public void ApplyRule(IFilteringRule rule)
    {
      bool hasCreatedOnModeInIds;
      // Example: ids {sheet A, CREATED_ON_MODE_GUID} set CreatedOn and pass {sheet A} to the base;
      // ids {sheet A} alone set SeenOn.
      var filtered=FilterRule(rule, out hasCreatedOnModeInIds);

      if (!filtered.ids.Any())
      {
        this.baseFilter.ApplyRule(filtered);
        return;
      }

      SetSheetFilterMode(hasCreatedOnModeInIds ? SheetFilterMode.CreatedOn : SheetFilterMode.SeenOn);
      this.baseFilter.ApplyRule(filtered);
    }

    public void Toggle(string id)
    {
      // The mode id is never yielded as a list element, so toggling it is ignored.
      if (id == CREATED_ON_MODE_GUID)
        return;

      this.baseFilter.Toggle(id);
    }

    public void MultiToggle(HashSet<string> ids, bool state)
    {
      var set = FilterIds(ids);
      this.baseFilter.MultiToggle(set, state);
    }

    public bool MatchFilter(Marker data)
    {
      // With no sheets selected every marker matches, whatever the mode.
      if (!baseFilter.selectedSheets.Any())
        return true;

      bool onSheet = false;
      if (this.sheetFilterMode == SheetFilterMode.CreatedOn)
        return this.baseFilter.MatchFilter(data);
      else if (this.sheetFilterMode == SheetFilterMode.SeenOn)
      {
        onSheet = baseFilter.selectedSheets.Exists(x => 
        {
          // Scans each selected sheet's markers until one has the same GUID, so the cost grows
          // with the markers on the selected sheets.
          return markers2.GetSheetMarkers(x).Exists(m => m.marker.data.GUID == data.GUID);
        });

        return (this.filterMode == IssueFilterMode.OR && onSheet)
          || (this.filterMode == IssueFilterMode.NOT && !onSheet);
      }
      // Reached only for a mode other than the two in Modes.
      return true;
    }    

    public IFilteringRule GetCurrentRule()
    {
      var originRule = baseFilter.GetCurrentRule();
      if (originRule != null && originRule.ids.Any() && this.sheetFilterMode == SheetFilterMode.CreatedOn)
      {
        // Adds to the id set of the rule the base returned; with no sheet ids the mode id is left
        // out, so an empty rule stays empty.
        originRule.ids.Add(CREATED_ON_MODE_GUID);
      }
      return originRule;
    }

    public bool IsCurrentOriginalRule(IFilteringRule rule)
    {
      bool hasCreatedOnModeInIds;
      var filtered=FilterRule(rule, out hasCreatedOnModeInIds);

      // The mode must agree only when sheet ids remain, in line with ApplyRule, which ignores the
      // mode id for an empty selection.
      if (filtered.ids.Any())
        return hasCreatedOnModeInIds == (sheetFilterMode == SheetFilterMode.CreatedOn) && this.baseFilter.IsCurrentOriginalRule(filtered);
      else
        return this.baseFilter.IsCurrentOriginalRule(filtered);
    }

    public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
    {
      // Stripped first so the mode id is never reported as missing.
      var set = FilterIds(ids);
      this.baseFilter.TestConvertIds(set, out existings, out missings);
    }
  }

  public static class SheetFilterModeExtensions
  {
    private const string MODE_CREATED_ON_CAPTION = "Created On";
    private const string MODE_SEEN_ON_CAPTION = "Seen On";
    private const string MODE_CREATED_ON_TOOLTIP = "Issues created on selected sheet(s)";
    private const string MODE_SEEN_ON_TOOLTIP = "Issues located within sheet boundaries in 3D space (including issues created on this sheet, issues created on other sheets, 3D issues and clashes)";
    /// <summary>
    /// Returns the fixed English caption used as the localization key; a mode without a case gives
    /// null.
    /// </summary>
    public static string GetLocalizationKey(this SheetFilterMode mode)
    {
      switch(mode)
      {
        case SheetFilterMode.CreatedOn:
          return MODE_CREATED_ON_CAPTION;
        case SheetFilterMode.SeenOn:
          return MODE_SEEN_ON_CAPTION;
      }
      return null;
    }

    public static string GetTooltipLocalizationKey(this SheetFilterMode mode)
    {
      switch(mode)
      {
        case SheetFilterMode.CreatedOn:
          return MODE_CREATED_ON_TOOLTIP;
        case SheetFilterMode.SeenOn:
          return MODE_SEEN_ON_TOOLTIP;
      }
      return null;
    }
  }
}
