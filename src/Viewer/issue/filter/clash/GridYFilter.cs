/*
 * List filter for the ByGridY clash rule that offers the AND, OR and NOT modes and records a usage
 * statistic when toggled. Its items are reloaded whenever the dispatcher reports that the clashes
 * changed.
 */
using UnityEngine;
using vim;

namespace issue.filter.clash
{
    public class GridYFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        /// <summary>
        /// When Marker.api reports no clashes, this is false, and FilteringComponent marks the
        /// header as filtered.
        /// </summary>
        public override bool IsAvailable => Marker.api.IsExistClashes();

        public GridYFilter() : base(IssueFilterRuleType.ByGridY, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByGridY);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_CLASH_GRIDY_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnClashesChanged += RefreshFromData;
        }
    }
}
