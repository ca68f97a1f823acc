/*
 * Central hub for filter notifications. The same object gives subscribers the events through
 * IFilterEventDispatcher and gives producers the Dispatch methods through IFilterEventAccessor.
 * Each Dispatch method raises its matching event with no arguments and does nothing when no
 * handler is attached. Filters subscribe while FilterFactory creates them; for example,
 * BaseListFilter hooks OnLanguageChanged to refresh its header caption.
 */
using System;
using aux;

namespace issue.filter
{
	public class FilterEventDispatcher : IFilterEventDispatcher, IFilterEventAccessor
	{
		#region IFilterEventDispatcher implementation
		public event Action OnClashesChanged;
		public event Action OnTagsChanged;
		public event Action OnLanguageChanged;
		public event Action OnSheetsChanged;
		public event Action OnCurrentSheetChanged;
		public event Action OnCurrentSheetFilterChanged;
		public event Action OnAssigneeTrackerUpdated;
		public event Action OnStampTrackerUpdated;
		public event Action OnProcoreChanged;
		public event Action OnDocIssuesTrackerUpdated;
		#endregion
		#region IFilterEventAccessor implementation
		public void DispatchClashesChanged()
		{
			if(OnClashesChanged != null) {
				OnClashesChanged();
			}
		}
		public void DispatchSheetsChanged()
		{
			if(OnSheetsChanged != null) {
				OnSheetsChanged();
			}
		}
		public void DispatchTagsChanged()
		{
			if(OnTagsChanged != null) {
				OnTagsChanged();
			}
		}
		public void DispatchLanguageChanged()
		{
			if(OnLanguageChanged != null) {
				OnLanguageChanged();
			}
		}
		public void DispatchCurrentSheetChanged()
		{
			if(OnCurrentSheetChanged != null) {
				OnCurrentSheetChanged();
			}
		}
		public void DispatchCurrentSheetFilterChanged()
		{
			if(OnCurrentSheetFilterChanged != null) {
				OnCurrentSheetFilterChanged();
			}
		}
		public void DispatchProcoreChanged()
		{
			if(OnProcoreChanged != null) {
				OnProcoreChanged();
			}
		}
		public void DispatchAssigneeTrackerUpdated()
		{
			if(OnAssigneeTrackerUpdated != null) {
				OnAssigneeTrackerUpdated();
			}
		}

		public void DispatchStampTrackerUpdated()
		{
			if(OnStampTrackerUpdated != null) {
				OnStampTrackerUpdated();
			}
		}

		public void DispatchDocIssuesTrackerUpdated ()
		{
			// The null-conditional call behaves like the explicit null checks above.
			OnDocIssuesTrackerUpdated?.Invoke();
		}
		#endregion
	}
}
