/*
 * Base for a date filter that owns a header and, while the edit screen is open, a DateFilterView,
 * and turns clicks on either into its three events. Init must run first: it stores the data
 * provider whose SelectedRule drives both the header count and the view selection, wires the
 * header, and sets its caption. SetView and ClearView bracket the time a view is attached, and
 * IsShown is simply whether one is held. Subclasses supply the caption locale key and the usage
 * logging.
 */
using System;
using aux;
using issue.filter.date.serialization;


namespace issue.filter.date {
    
    public abstract class BaseDateFilter : IDateFilter, IFilterDateViewSupport {

        public IssueFilterRuleType RuleType { get; private set; }
        public virtual bool IsAvailable => true;
        public bool IsShown => view != null;
        public IFilterHeader FilterHeader => filterHeader;

        private bool isUsingDeadlineRuleSet;
        protected DateFilterView view;
        private FilterHeader filterHeader;
        private IDateFilterDataProvider dataProvider;
        private ITumblerValueAccessor<IssueFilterMode> filterModeControl;
        public event Action<IDateFilterRule> OnUserSelectedRule;
        public event Action OnUserRequestedClear;
        public event Action OnUserClickedHeader;

        protected BaseDateFilter(IssueFilterRuleType ruleType, bool isUsingDeadlineRuleSet) {
            this.RuleType = ruleType;
            this.isUsingDeadlineRuleSet = isUsingDeadlineRuleSet;
            this.filterHeader = new FilterHeader();
        }

        public void Init(IDateFilterDataProvider dataProvider, FilterElementPrefabs prefabs) {
            this.dataProvider = dataProvider;
            this.filterHeader.SetViewPrefab(prefabs.filterHeaderPrefab);
            this.filterHeader.OnSelectClicked += HandleFilterHeaderSelectClicked;
            this.filterHeader.OnClearClicked += HandleClearClicked;
            RefreshLocale();
        }

        public virtual void SubscribeToEvents(IFilterEventDispatcher eventDispatcher) {
            // Re-reads the caption whenever the language changes.
            eventDispatcher.OnLanguageChanged += RefreshLocale;
        }

        public void Show(FilterEditViews views) {
            // Show does not attach a view itself; it hands this filter to the edit views.
            views.ShowDateView(this);
        }
        
        /// <summary>
        /// The header is refreshed first so it reflects IsShown as true; the view then gets the
        /// deadline flag and the current rule before its events are hooked.
        /// </summary>
        public void SetView(DateFilterView view) {
            this.view = view;
            RefreshHeaderState();
            view.Activate(isUsingDeadlineRuleSet);
            view.RefreshSelection(dataProvider.SelectedRule);
            view.OnUserSelectedRule += HandleUserSelectedRule;
            view.OnClearClicked += HandleClearClicked;
        }

        /// <summary>
        /// Expects a view attached by SetView; the same handlers are unhooked before release so a
        /// released view raises nothing here, then the header drops its shown state.
        /// </summary>
        public void ClearView() {
            view.OnUserSelectedRule -= HandleUserSelectedRule;
            view.OnClearClicked -= HandleClearClicked;
            view.Release();
            view = null;
            RefreshHeaderState();
        }

        /// <summary>
        /// With no view attached only the header is updated.
        /// </summary>
        public void RefreshSelection() {
            if (view != null) {
                view.RefreshSelection(dataProvider.SelectedRule);
            }
            RefreshHeaderState();
        }
        
        private void RefreshLocale() {
            var captionLocaleKey = GetHeaderCaptionLocaleKey();
            filterHeader.SetCaption(UserText.GetLocalizedString(captionLocaleKey));
        }

        private void RefreshHeaderState() {
            filterHeader.Toggle(IsShown);
            // At most one rule is selected, so the count is 0 or 1.
            filterHeader.SetSelectedCount(dataProvider.SelectedRule == null ? 0 : 1);
        }

        private void HandleUserSelectedRule(IDateFilterRule rule) {
            // The usage stat is logged only when someone listens, and only after they have handled
            // the rule.
            if (OnUserSelectedRule != null) {
                OnUserSelectedRule(rule);
                LogUsageStat();
            }
        }

        private void HandleFilterHeaderSelectClicked() {
            OnUserClickedHeader?.Invoke();
        }

        private void HandleClearClicked() {
            OnUserRequestedClear?.Invoke();
        }

        public abstract void LogUsageStat();

        public abstract string GetHeaderCaptionLocaleKey();

    }
}
