/*
 * List filter for stamp colours that uses colour elements keyed by ColorTypeEnum and offers the OR
 * and NOT modes. It records a usage statistic when toggled, and it refreshes the localized
 * captions of its items when the language changes.
 */
using UnityEngine;
using vim;
using markup;
using aux;

namespace issue.filter.stamp
{
    public class ColorFilter : BaseListFilter<ColorElement, ColorTypeEnum, ColorElementView>
    {
        public ColorFilter() : base(IssueFilterRuleType.ByStampColor, IssueFilterSet.OR_NOT) { }

        public override void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.FILTERS_BY_COLOR_TOGGLE);
        }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByStampColor);
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
        }

        /// <summary>
        /// Runs on OnLanguageChanged, which FilteringComponent forwards from the localization
        /// singleton through the dispatcher. Each colour element refreshes its own text.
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
