/*
 * List filter for issues by privacy that offers the OR and NOT modes and records a usage statistic
 * when toggled. It uses only the event subscriptions of its base class.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class PrivacyFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public PrivacyFilter() : base(IssueFilterRuleType.ByPrivacy, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByPrivacy);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_PRIVACY_TOGGLE);
        }
    }
}
