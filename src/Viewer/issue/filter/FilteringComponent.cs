/*
 * Facade that the viewer uses for issue filtering. Rule state and matching are delegated to an
 * IssuesFilteringCore, and the individual filter controllers come from a factory. Filter and core
 * events are funnelled into a few coarse events: FiltersChanged, FiltersListDirty,
 * SelectedSheetsChanged and FilterHeaderClicked. The dispatcher is created before the filters,
 * because the factory needs it to connect filters to data, sheet and language notifications.
 */
using System;
using System.Collections.Generic;
using ui6;

namespace issue.filter
{
    public class FilteringComponent
    {
        /// <summary>
        /// Holds the rule state; most public methods here only forward to it.
        /// </summary>
        private IssuesFilteringCore core;

        /// <summary> библиотека доступа к управлению и событиям </summary>
        private FilterEventDispatcher eventDispatcher;

        /// <summary>
        /// Filled once in CreateFilters and used in factory order for presets, headers and
        /// availability checks.
        /// </summary>
        private List<IFilterController> filters;

        public event Action FiltersChanged;

        public event Action FiltersListDirty;

        /// <summary> Вызывается при изменении выбранных страниц для фильтрации </summary>
        public event Action<List<ralveto.Project.Sheet>> SelectedSheetsChanged;

        public event Action<IFilter> FilterHeaderClicked;

        public List<ralveto.Project.Sheet> currentSelectedSheets => core.currentSelectedSheets;

        public ralveto.Project.Sheet currentSheet => core.currentSheet;

        public IFilterEventAccessor EventApi => eventDispatcher;

        /// <summary>
        /// The order matters: the dispatcher must exist before CreateFilters hands it to the
        /// factory. Language changes from the localization singleton are routed through the
        /// dispatcher so that filters subscribed to OnLanguageChanged can refresh their captions.
        /// </summary>
        public FilteringComponent(IssuesFilteringCore core, FilterElementPrefabs prefabs)
        {
            this.core = core;

            eventDispatcher = new FilterEventDispatcher();

            CreateFilters(prefabs);

            this.core.OnSelectedSheetsChanged += Core_OnSelectedSheetsChanged;

            aux.Singleton<Daltalia.Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += eventDispatcher.DispatchLanguageChanged;
        }

        public bool HasResetableCustomFilters()
        {
            return core.HasResetableCustomFilters();
        }

        public bool HasSpecificIssueFilterActive()
        {
            return core.HasSpecificIssueFilterActive();
        }

        public bool SetCustomSearchFilter(string filterString)
        {
            return core.SetCustomSearchString(filterString);
        }

        public bool SetCustomSelectedIssues(HashSet<Guid> issueGuids)
        {
            return core.SetCustomSelectedIssues(issueGuids);
        }

        public bool Toggle3dStampsOnlyFilter(bool state)
        {
            return core.Toggle3dStampsOnlyFilter(state);
        }

        /// <summary>
        /// Matches the marker component of the element, not the element itself.
        /// </summary>
        public bool MatchFilter(MarkerElement2 item)
        {
            return core.MatchFilter(item.markerComponent);
        }

        /// <summary>
        /// Every filter applies the preset first, and then FiltersChanged is raised a single time
        /// at the end.
        /// </summary>
        public void ApplyPreset(IFilteringPreset preset)
        {
            foreach (var filter in filters)
            {
                filter.ApplyPreset(preset);
            }
            HandleFiltersChanged();
        }

        public IFilteringPreset GetCurrentRules()
        {
            return core.GetCurrentRules();
        }

        public bool IsCurrentPreset(IFilteringPreset preset)
        {
            return core.IsCurrentPreset(preset);
        }

        /// <summary>
        /// The core is updated before the dispatch, so listeners already see the new sheet. If a
        /// current-sheet rule is active, SetFilterByCurrentSheet re-applies it, which also raises
        /// FiltersChanged.
        /// </summary>
        public void HandleCurrentSheetChanged(ralveto.Project.Sheet sheet)
        {
            core.SetCurrentSheet(sheet);

            eventDispatcher.DispatchCurrentSheetChanged();

            if (core.HasCurrentSheetFilter)
                SetFilterByCurrentSheet();
        }

        public void SetFilterByCurrentSheet()
        {
            core.SetFilterByCurrentSheet();

            eventDispatcher.DispatchCurrentSheetFilterChanged();

            HandleFiltersChanged();
        }

        public void ResetSheetFilter()
        {
            core.ResetSheetFilter();

            eventDispatcher.DispatchCurrentSheetFilterChanged();

            HandleFiltersChanged();
        }

        public void CheckIfFilterIdsHasMissings(IssueFilterRuleType type, HashSet<string> ids, out HashSet<string> missings)
        {
            core.CheckIfFilterIdsHasMissings(type, ids, out missings);
        }

        private void Core_OnSelectedSheetsChanged()
        {
            SelectedSheetsChanged?.Invoke(currentSelectedSheets);
        }

        /// <summary>
        /// The factory lives only for the creation call and is disposed right after it. The created
        /// filters stay in the list, and their change and header events are wired here.
        /// </summary>
        private void CreateFilters(FilterElementPrefabs prefabs)
        {
            using (var filterFactory = new FilterFactory(core, prefabs, eventDispatcher))
            {
                filters = filterFactory.CreateFilters();
            }

            foreach (var filter in filters)
            {
                filter.OnFilterChanged += HandleFilterChanged;
                filter.OnFilterHeaderClicked += HandleFilterHeaderClicked;
            }
        }

        /// <summary>
        /// Builds a fresh list on every call, with the headers in the same order as the filters.
        /// </summary>
        public IElementsHolderCustom GetFilterHeadersHolder()
        {
            List<IFilterHeader> headers = new List<IFilterHeader>();

            foreach (var filter in filters)
            {
                var header = filter.FilterHeader;
                headers.Add(header);
            }

            return new ElementsHolderCustom<IFilterHeader>(headers);
        }

        /// <summary>
        /// A header is marked filtered when its filter reports that it is not available.
        /// FiltersListDirty fires at most once, and only if at least one header flipped. For
        /// example, if one clash filter becomes unavailable while the others stay the same, isDirty
        /// becomes true and the event is raised once. If nothing changed, the event is not raised.
        /// </summary>
        public void UpdateFiltersAvailability()
        {
            var isDirty = false;
            foreach (var filter in filters)
            {
                var filterHeader = filter.FilterHeader;
                var isOldFiltered = filterHeader.isFiltered;
                filterHeader.isFiltered = !filter.IsAvailable;
                isDirty |= filterHeader.isFiltered != isOldFiltered;
            }
            if (isDirty)
            {
                FiltersListDirty?.Invoke();
            }
        }

        private void HandleFilterHeaderClicked(IFilter filter)
        {
            FilterHeaderClicked?.Invoke(filter);
        }

        private void HandleFilterChanged(IFilter filter)
        {
            HandleFiltersChanged();
        }

        private void HandleFiltersChanged()
        {
            FiltersChanged?.Invoke();
        }

        /// <summary>
        /// Returns a new core constructed from the current one, so callers can work with it apart
        /// from this component.
        /// </summary>
        public IssuesFilteringCore GetCoreClone()
        {
            return new IssuesFilteringCore(core);
        }
    }
}
