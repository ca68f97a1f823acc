/*
 * List filter for issues by priority that uses dedicated priority elements and views and offers
 * the OR and NOT modes. Besides the base subscriptions, it listens for language changes so that
 * the item captions can be localized again.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class PriorityFilter : BaseListFilter<PriorityElement, IssuePriorityData, PriorityElementView>
    {
        public PriorityFilter() : base(IssueFilterRuleType.ByPriority, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByPriority);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_PRIORITY_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
        }

        /// <summary>
        /// Runs when the dispatcher raises OnLanguageChanged, which FilteringComponent forwards
        /// from the localization singleton. Each element refreshes its own text.
        /// </summary>
        private void RefreshElementsLocale()
        {
            foreach (var elem in elements)
            {
                elem.RefreshLocale();
            }
        }
    }
}
