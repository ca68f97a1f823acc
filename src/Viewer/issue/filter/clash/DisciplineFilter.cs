/*
 * List filter for clash disciplines that offers the AND, OR and NOT modes and records a usage
 * statistic when toggled. Its items are reloaded whenever the dispatcher reports that the clashes
 * changed.
 */
using UnityEngine;
using vim;

namespace issue.filter.clash
{
    public class DisciplineFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        /// <summary>
        /// False while no clashes exist. In that case UpdateFiltersAvailability in
        /// FilteringComponent marks this header as filtered.
        /// </summary>
        public override bool IsAvailable => Marker.api.IsExistClashes();

        public DisciplineFilter() : base(IssueFilterRuleType.ByDiscipline, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByDiscipline);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_CLASH_DISCIPLINE_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnClashesChanged += RefreshFromData;
        }
    }
}
