/*
 * List filter entry for Procore RFI statuses, available only while the RFI integration is active.
 */
using vim;

namespace issue.filter.procore
{
  public class ProcoreRFIStatusFilter : BaseListFilter<LocalizableStringElement, string, LocalizableStringElementView>
  {
    public override bool IsAvailable => ProcoreHelper.IsRFIIntegrationActive;

    public ProcoreRFIStatusFilter()
      : base(IssueFilterRuleType.ByProcoreRFIStatus, IssueFilterSet.OR_NOT)
    { }

    public override string GetHeaderCaptionLocaleKey()
    {
      return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByProcoreRFIStatus);
    }

    public override void LogUsageStat()
    {
      Statistics.AddStat(StatActionType.IssueFilterProcoreRFIStatus);
    }

    public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
    {
      base.SubscribeToEvents(eventDispatcher);

      // Besides the base subscriptions, a language change re-localizes the existing elements in
      // place, keeping the list as it is, while a Procore change reruns RefreshFromData to rebuild
      // it from data.
      eventDispatcher.OnLanguageChanged += RefreshElementsLocale;
      eventDispatcher.OnProcoreChanged += RefreshFromData;
    }

    private void RefreshElementsLocale()
    {
      foreach (var element in elements)
      {
        element.RefreshLocale();
      }
    }
  }
}
