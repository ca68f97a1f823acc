/*
 * Declares the issue filter model: rule types, combining modes, list and date filter contracts,
 * the data rows and presets they exchange, and the events that signal filters. A filter is shown
 * through FilterEditViews, subscribes to an IFilterEventDispatcher, and reports user actions
 * through its events. List filters are initialised with an IListFilterDataProvider and prefabs,
 * and expose RefreshFromData. IFilteringRule pairs a mode with a set of ids; a rule-based core
 * filter applies such a rule and tests each Marker with MatchFilter.
 */
using System;
using amazon.lib;
using ImageServerProject;
using iGUI;
using iGUI.events;
using markup;
using System.Collections.Generic;
using UnityEngine;
using vim;

namespace issue.filter
{
    public enum IssueFilterMode
    {
        AND = 0,
        OR = 1,
        NOT = 2
    }

    public enum IssueFilterSet
    {
        AND_OR_NOT,
        OR_NOT
    }

	public enum IssueFilterRuleType
	{
		/// <summary>
		/// Unknown is int.MinValue, far below every real rule type, since the real types count up
		/// from 0.
		/// </summary>
		Unknown = int.MinValue,
		ByType = 0,
		ByAssigne = 1,
		ByPriority = 2,
		ByStatus = 3,
		ByReporter = 4,
		ByWatchers = 5,
		ByTag = 6,
		BySheets = 7,
		ByDiscipline = 8,
		ByCategory = 9,
		ByLevel = 10,
		BySourceFile = 11,
		ByTest = 12,
		ByGridX = 13,
		ByGridY = 14,
		ByType2 = 15,
		ByCreatedFrom = 16,
		ByStampAbbrr = 17,
		ByStampCategory = 18,
		ByStampColor = 19,
		ByPrivacy = 20,
		ByProcoreCoordinationIssueType = 21,
		ByProcoreCoordinationIssueStatus = 22,
		ByAttachedDocs = 23,
		ByProcoreRFIType = 24,
		ByProcoreRFIStatus = 25,
		ByDeadline = 26,
		ByCreatedDate = 27,
		ByClosedDate = 28,
		/// <summary>
		/// An alias of ByType: both names hold 0, so they compare equal and parse to the same
		/// value.
		/// </summary>
		ByTypeOBSOLETE = ByType,
	}

    public interface IFilterHeader : ISelectable
    {
        string Caption { get; }

    }

    public interface IFilterDateViewSupport : IFilterViewSupport
    {
        void SetView(DateFilterView view);
    }

    public interface IListFilterDataAccessor
    {
        void ApplyRule(IFilteringRule rule);

        void SetFilterMode(IssueFilterMode mode);

        void Toggle(string id);

        /// <summary>
        /// MultiToggle sets many ids to one given state, whereas Toggle takes a single id and no
        /// state.
        /// </summary>
        void MultiToggle(HashSet<string> ids, bool state);

        bool Reset();

        bool Clear();
    }

    /// <summary>
    /// One row of a list filter: orderString is kept separate from id, and specificData carries
    /// per-filter data of type T, such as SheetData in the sheet filter.
    /// </summary>
    public struct ListFilterData<T>
    {
        public string id;

        public string orderString;

        public bool isSelected;

        public T specificData;
    }

    public interface IFilterListViewSupport : IFilterViewSupport
    {
        void SetView(ListFilterView view);
    }

    public interface IFilterViewSupport
    {
        void ClearView();
    }

    public interface IFilterModeSupport
    {
        event Action<IssueFilterMode> OnUserChangedFilterMode;

        void RefreshMode();
    }

    public interface IFilter
    {
        event Action OnUserRequestedClear;
        event Action OnUserClickedHeader;

        IFilterHeader FilterHeader { get; }

        IssueFilterRuleType RuleType { get; }

        bool IsShown { get; }

        bool IsAvailable { get; }

        void SubscribeToEvents(IFilterEventDispatcher eventDispatcher);

        void Show(FilterEditViews views);

        void RefreshSelection();

        void ClearView();
    }

    public interface IListFilter<SPECIFIC_DATA> : IFilter, IFilterModeSupport, IFilterListViewSupport, IFilterViewSupport
    {
        event Action<string> OnUserToggledSingleElement;
        event Action<IEnumerable<string>, bool> OnUserToggledMultipleElements;

        void Init(IListFilterDataProvider<SPECIFIC_DATA> provider, FilterElementPrefabs prefabs);

        void RefreshFromData();
    }

    /// <summary>
    /// Declares ten parameterless events; IFilterEventAccessor below has one Dispatch method named
    /// after each of them.
    /// </summary>
    public interface IFilterEventDispatcher
    {
        event System.Action OnClashesChanged;
        event System.Action OnSheetsChanged;
        event System.Action OnTagsChanged;
        event System.Action OnLanguageChanged;
        event System.Action OnCurrentSheetChanged;
        event System.Action OnCurrentSheetFilterChanged;
        event System.Action OnProcoreChanged;
        event System.Action OnAssigneeTrackerUpdated;
        event System.Action OnStampTrackerUpdated;
        event System.Action OnDocIssuesTrackerUpdated;
    }

    public interface IFilterEventAccessor
    {
        void DispatchClashesChanged();
        void DispatchSheetsChanged();
        void DispatchTagsChanged();
        void DispatchLanguageChanged();
        void DispatchCurrentSheetChanged();
        void DispatchCurrentSheetFilterChanged();
        void DispatchProcoreChanged();
        void DispatchAssigneeTrackerUpdated();
        void DispatchStampTrackerUpdated();
        void DispatchDocIssuesTrackerUpdated();
    }

    public interface IFilteringRule
    {
        IssueFilterMode filterMode { get; }

        HashSet<string> ids { get; }
    }

    public interface IFilteringPreset
    {
        void ClearRules();

        void Add(IssueFilterRuleType filter, IFilteringRule rule);

        /// <summary>
        /// Rules come back keyed by rule type, so the returned map holds at most one rule per type.
        /// </summary>
        Dictionary<IssueFilterRuleType, IFilteringRule> GetRules();
    }

    public interface IFilterController
    {
        event Action<IFilter> OnFilterChanged;
        event Action<IFilter> OnFilterHeaderClicked;
        bool IsAvailable { get; }
        IFilterHeader FilterHeader { get; }
        void ApplyPreset(IFilteringPreset preset);
    }

    public interface IListFilterDataProvider<T>
    {
        int GetSelectedCount();
        HashSet<string> GetFoundIds();
        IEnumerable<ListFilterData<T>> GetDatas();
        IssueFilterMode filterMode { get; }
    }

    public interface ICoreFilter
    {
        bool MatchFilter(Marker marker);
    }

    public interface IRuleBasedCoreFilter : ICoreFilter
    {
        void ApplyRule(IFilteringRule rule);

        IFilteringRule GetCurrentRule();

        bool IsCurrentOriginalRule(IFilteringRule rule);

        bool IsOriginalIdsAny();

        void Refresh();

        bool Reset();

        /// <summary>
        /// Splits the given ids into two out sets, existings and missings, both of which are
        /// assigned on every return.
        /// </summary>
        void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings);
    }

    public struct SheetData
    {
        public string caption;
        public string tooltip;
    }

    public struct AbbreviationData
    {
        public string abbr;
        public string text;
        /// <summary>
        /// The color is nullable, so an abbreviation may carry no color at all.
        /// </summary>
        public ColorTypeEnum? color;
    }
}
