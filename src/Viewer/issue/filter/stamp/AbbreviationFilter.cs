/*
 * List filter for stamp abbreviations that uses dedicated abbreviation elements and views and
 * offers the OR and NOT modes. It records a usage statistic when toggled and reloads its items
 * whenever the stamp tracker reports an update.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter.stamp
{
    public class AbbreviationFilter : BaseListFilter<AbbreviationElement, AbbreviationData, AbbreviationElementView>
    {
        public AbbreviationFilter() : base(IssueFilterRuleType.ByStampAbbrr, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByStampAbbrr);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_ABBREVIATION_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnStampTrackerUpdated += RefreshFromData;
        }
    }
}
