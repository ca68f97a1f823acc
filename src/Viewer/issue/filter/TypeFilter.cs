/*
 * List filter for the ByType2 rule that offers the OR and NOT modes and records the stamp-type
 * usage statistic when toggled. Its items are reloaded from data whenever the dispatcher reports
 * that the sheets changed.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class TypeFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public TypeFilter() : base(IssueFilterRuleType.ByType2, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByType2);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_STAMP_TYPE_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnSheetsChanged += RefreshFromData;
        }
    }
}
