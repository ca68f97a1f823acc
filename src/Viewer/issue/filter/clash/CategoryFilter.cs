/*
 * List filter for clash categories that offers the AND, OR and NOT modes and records a usage
 * statistic when toggled. It reloads its items whenever the dispatcher reports that the clashes
 * changed.
 */
using UnityEngine;
using vim;

namespace issue.filter.clash
{
    public class CategoryFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        /// <summary>
        /// Becomes false when Marker.api reports no clashes.
        /// FilteringComponent.UpdateFiltersAvailability then marks this header as filtered.
        /// </summary>
        public override bool IsAvailable => Marker.api.IsExistClashes();

        public CategoryFilter() : base(IssueFilterRuleType.ByCategory, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByCategory);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_CLASH_CATEGORY_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnClashesChanged += RefreshFromData;
        }
    }
}
