/*
 * Box-cut mode for editing an existing issue. The base constructor enables the box and wires the
 * shared controls, and this class also wires the done and cancel buttons and raises them as OnDone
 * and OnCancel. Activating the mode re-applies the box cut or creates a new one.
 */
using System;
using vim;

namespace section
{
	///<para>Section cut mode created on existing message box with section intersection data</para>
	public class BoxModeEditIssue : BoxModeSimple<IBoxUIEditIssue>
	{
		public event System.Action OnDone = () => { };
		public event System.Action OnCancel = () => { };

		/// <summary>
		/// isClash is handed straight to the view's Show; the owner computes it from the issue's
		/// clash data.
		/// </summary>
		public BoxModeEditIssue(Context context, bool isClash) : base(context, context.view)
		{
			view.Show(isClash);
		}

		override public void Activate()
		{
			// Unlike BoxModeRegular, no object data is passed, so the box model gets nothing to
			// place the cut over.
			box.CutObjectsByBoxOrCreateNewIfNoCut(null);
		}

		override protected void Unsubscribe()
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
