/*
 * List filter for issues by watchers that offers the AND, OR and NOT modes. It records a usage
 * statistic when toggled and reloads its items from data whenever the assignee tracker reports an
 * update.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class WatcherFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public WatcherFilter() : base(IssueFilterRuleType.ByWatchers, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByWatchers);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_WATCHERS_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnAssigneeTrackerUpdated += RefreshFromData;
        }
    }
}
