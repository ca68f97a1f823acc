/*
 * List filter for clash source files that offers the AND, OR and NOT modes and records a usage
 * statistic when toggled. Its items are reloaded whenever the dispatcher reports that the clashes
 * changed.
 */
using UnityEngine;
using vim;

namespace issue.filter.clash
{
    public class SourceFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        /// <summary>
        /// When Marker.api reports no clashes, this is false, and FilteringComponent marks the
        /// header as filtered.
        /// </summary>
        public override bool IsAvailable => Marker.api.IsExistClashes();

        public SourceFilter() : base(IssueFilterRuleType.BySourceFile, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.BySourceFile);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_SOURCE_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnClashesChanged += RefreshFromData;
        }
    }
}
