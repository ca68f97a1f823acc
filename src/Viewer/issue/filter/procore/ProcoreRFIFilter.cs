/*
 * List filter entry for the Procore RFI type, shown only while the RFI integration is active.
 */
using vim;

namespace issue.filter.procore
{
  public class ProcoreRFIFilter : BaseListFilter<LocalizableStringElement, string, LocalizableStringElementView>
  {
    public override bool IsAvailable => ProcoreHelper.IsRFIIntegrationActive;

    public ProcoreRFIFilter()
      : base(IssueFilterRuleType.ByProcoreRFIType, IssueFilterSet.OR_NOT)
    { }

    public override string GetHeaderCaptionLocaleKey()
    {
      return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByProcoreRFIType);
    }

    public override void LogUsageStat()
    {
      Statistics.AddStat(StatActionType.IssueFilterProcoreRFIType);
    }

    public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
    {
      base.SubscribeToEvents(eventDispatcher);

      // On top of the base subscriptions, a language change re-localizes the existing elements in
      // place without rebuilding the list, while a Procore change reruns RefreshFromData.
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
