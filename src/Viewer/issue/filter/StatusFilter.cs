/*
 * List filter for issues by status, built on status elements and views and offering the OR and NOT
 * modes. In addition to the base subscriptions, it refreshes the captions of its items when the
 * language changes.
 */
using UnityEngine;
using vim;

namespace issue.filter
{
    public class StatusFilter : BaseListFilter<StatusElement, MarkersHelper.Status, StatusElementView>
    {
        public StatusFilter() : base(IssueFilterRuleType.ByStatus, IssueFilterSet.OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByStatus);
        }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_STATUS_TOGGLE);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
        }

        /// <summary>
        /// Called on OnLanguageChanged, which FilteringComponent forwards from the localization
        /// singleton. Every element updates its own text.
        /// </summary>
        private void RefreshElementsLocale()
        {
            foreach (var elem in elements)
            {
                elem.RefreshLocale();
            }
        }
    }
}
