/*
 * List filter for issues by tag that passes the AND, OR and NOT modes to its base class. It
 * records a usage statistic when toggled and rebuilds its items from data whenever the dispatcher
 * reports that the tags changed.
 */
using UnityEngine;
using vim;

namespace issue.filter
{
    public class TagFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public TagFilter() : base(IssueFilterRuleType.ByTag, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByTag);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_TAG_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnTagsChanged += RefreshFromData;
        }
    }
}
