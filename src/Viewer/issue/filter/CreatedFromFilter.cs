/*
 * List filter for the created-from rule that offers the OR and NOT modes and records a usage
 * statistic when toggled. It adds no event subscriptions beyond those of its base class.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class CreatedFromFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public CreatedFromFilter() : base(IssueFilterRuleType.ByCreatedFrom, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByCreatedFrom);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_CREATED_FROM_TOGGLE);
        }
    }
}
