/*
 * List filter for stamp categories that offers the OR and NOT modes and records a usage statistic
 * when toggled. Besides the base subscriptions, it reloads its items from data whenever the stamp
 * tracker reports an update.
 */
using UnityEngine;
using vim;

namespace issue.filter.stamp
{
    public class CategoryFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public CategoryFilter() : base(IssueFilterRuleType.ByStampCategory, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByStampCategory);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_STAMP_CATEGORY_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnStampTrackerUpdated += RefreshFromData;
        }
    }
}
