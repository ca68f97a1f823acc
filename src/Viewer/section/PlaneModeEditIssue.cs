/*
 * Plane-cut mode for editing an existing issue. On top of the shared plane controls it wires the
 * done and cancel buttons and raises them as OnDone and OnCancel, which the owner connects to
 * saving the issue's section or returning to the tracker.
 */
using System;

namespace section
{
	///<para>Section cut mode created on existing message box with section intersection data</para>
	public class PlaneModeEditIssue : PlaneModeSimple<ISectionPlaneUIEditIssue>
	{
		public event System.Action OnDone = () => { };
		public event System.Action OnCancel = () => { };

		public PlaneModeEditIssue(Context context) : base(context, context.view)
		{
			view.Show();
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			view.doneIssueEdit.onClick.RemoveListener(HandleDone);
			view.cancelIssueEdit.onClick.RemoveListener(HandleCancel);
		}

		protected override void Subscribe()
		{
			base.Subscribe();
			view.doneIssueEdit.onClick.AddListener(HandleDone);
			view.cancelIssueEdit.onClick.AddListener(HandleCancel);
		}

		private void HandleDone()
		{
			OnDone();
		}

		void HandleCancel()
		{
			OnCancel();
		}
	}
}
