/*
 * List filter for issues by reporter that offers the OR and NOT modes and records a usage
 * statistic when toggled. Its items are reloaded from data whenever the assignee tracker reports
 * an update, the same event the assignee filter uses.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class ReporterFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public ReporterFilter() : base(IssueFilterRuleType.ByReporter, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByReporter);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_REPORTER_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnAssigneeTrackerUpdated += RefreshFromData;
        }
    }
}
