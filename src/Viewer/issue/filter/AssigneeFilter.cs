/*
 * List filter for issues by assignee that offers the OR and NOT modes through its base class. It
 * records a usage statistic when toggled, and it reloads its items from data whenever the assignee
 * tracker reports an update.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class AssigneeFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public AssigneeFilter() : base(IssueFilterRuleType.ByAssigne, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByAssigne);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_ASSIGNEE_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnAssigneeTrackerUpdated += RefreshFromData;
        }
    }
}
