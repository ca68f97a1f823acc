/*
 * List filter for issues by attached documents that passes the AND, OR and NOT modes to its base
 * class. On top of the base subscriptions, it rebuilds its items from data whenever the document
 * issues tracker reports an update.
 */
using UnityEngine;
using vim;
using aux;

namespace issue.filter
{
    public class AttachedDocsFilter : BaseListFilter<SimpleStringElement, string, SimpleStringElementView>
    {
        public AttachedDocsFilter() : base(IssueFilterRuleType.ByAttachedDocs, IssueFilterSet.AND_OR_NOT) { }

        public override string GetHeaderCaptionLocaleKey()
        {
            return IssueFiltersHelper.GetLocalizationString(IssueFilterRuleType.ByAttachedDocs);
        }

        public override void LogUsageStat()
        {
        }

        public override void SubscribeToEvents(IFilterEventDispatcher eventDispatcher)
        {
            base.SubscribeToEvents(eventDispatcher);
            eventDispatcher.OnDocIssuesTrackerUpdated += RefreshFromData;
        }
    }
}
