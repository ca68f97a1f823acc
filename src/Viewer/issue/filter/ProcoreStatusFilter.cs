/*
 * Issue filter panel entry for the status of Procore coordination issues; it is offered only while
 * the Procore integration is active, and choices combine in OR or NOT mode.
 */
using issue.filter.procore;
using vim;

namespace issue.filter
{
    public class ProcoreStatusFilter : BaseListFilter<LocalizableStringElement, string, LocalizableStringElementView>
    {
        public ProcoreStatusFilter()
            : base(IssueFilterRuleType.ByProcoreCoordinationIssueStatus, IssueFilterSet.OR_NOT)
        {
        }

        public override bool IsAvailable
        {
            get
            {
                return ProcoreHelper.IsIntegrationActive;
            }
        }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByProcoreCoordinationIssueStatus);
        }

        override public void LogUsageStat()
        {
            Statistics.AddStat(StatActionType.ProcoreStatusFilter);
        }

        override public void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            // Captions are re-localized when the language changes, and the element list is rebuilt
            // from data when Procore data changes.
            eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
            eventDispatcher.OnProcoreChanged += RefreshFromData;
        }

        private void RefreshElementsLocale()
        {
            foreach (LocalizableStringElement element in this.elements)
                element.RefreshLocale();
        }
    }
}
