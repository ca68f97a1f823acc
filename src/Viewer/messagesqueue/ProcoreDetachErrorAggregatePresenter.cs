/*
 * Presents an aggregate of failed Procore detach operations as one queue entry whose label shows
 * the number of affected issues and their ids; the label is re-localized whenever another error
 * joins the aggregate.
 */
using aux;

namespace messagesqueue
{
	public class ProcoreDetachErrorAggregatePresenter : BaseMessagePresenter<ProcoreDetachErrorAggregate, ProcoreDetachErrorAggregateView>
	{
		public ProcoreDetachErrorAggregatePresenter(ProcoreDetachErrorAggregate data, ProcoreDetachErrorAggregateView prefab)
			: base(data, prefab)
		{
			data.OnErrorAdded += RefreshLocale;
		}

		protected override string GetLabelText()
		{
			var issueIds = data.GetAffectedIssueIds();
			return string.Format(UserText.FailedToDetachXIssuesFromProcoreWithIdsY, issueIds.Count, issueIds.FormStringGeneric());
		}

		protected override string GetSourceText()
		{
			return UserText.IssueTracker;
		}
	}
	
	public class ProcoreDetachErrorAggregateView : ProcoreAttachErrorAggregateView
	{
    }
}
