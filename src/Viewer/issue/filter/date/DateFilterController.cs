/*
 * Connects a date filter model to its data accessor. User selections, clears and header clicks
 * from the model are applied to the accessor and reported as OnFilterChanged or
 * OnFilterHeaderClicked, with the model as the argument.
 */
using System;


namespace issue.filter.date {
    public class DateFilterController : IFilterController {

        private IDateFilter filterModel;
        private IDateFilterDataAccessor dataAccessor;

        public event Action<IFilter> OnFilterChanged;
        public event Action<IFilter> OnFilterHeaderClicked;

        public IFilterHeader FilterHeader => filterModel.FilterHeader;
        public bool IsAvailable => filterModel.IsAvailable;

        public DateFilterController(IDateFilter model, IDateFilterDataAccessor accessor) {
            this.filterModel = model;
            this.dataAccessor = accessor;

            filterModel.OnUserSelectedRule += HandleUserSelectedRule;
            filterModel.OnUserRequestedClear += HandleUserRequestedClear;
            filterModel.OnUserClickedHeader += HandleUserClickedHeader;
        }

        /// <summary>
        /// The accessor is reset first, so a preset without a rule for this RuleType leaves the
        /// filter empty; no change event is raised here.
        /// </summary>
        public void ApplyPreset(IFilteringPreset preset) {
            var presetRules = preset.GetRules();
            dataAccessor.Reset();
            IFilteringRule presetRule;
            if (presetRules.TryGetValue(filterModel.RuleType, out presetRule)) {
                dataAccessor.ApplyRule(presetRule);
            }
            filterModel.RefreshSelection();
        }

        private void HandleUserRequestedClear() {
            dataAccessor.Clear();
            filterModel.RefreshSelection();
            DispatchFilterChanged();
        }

        private void HandleUserSelectedRule(IDateFilterRule rule) {
            dataAccessor.ApplyRule(rule);
            // A null rule is still passed to the accessor, but the model's selection is then not
            // refreshed.
            if (rule != null) {
                filterModel.RefreshSelection();
            }
            DispatchFilterChanged();
        }

        private void HandleUserClickedHeader() {
            OnFilterHeaderClicked?.Invoke(filterModel);
        }

        protected void DispatchFilterChanged() {
            OnFilterChanged?.Invoke(filterModel);
        }

    }
}
