/*
 * Regular plane-cut mode. It adds the close button and the add-marker control to the shared plane
 * subscriptions and raises them as OnClose and OnCreateMarker; the cut itself is handled by the
 * base class.
 */
using System;
using vim;

namespace section
{
	public class PlaneModeRegular : PlaneModeSimple<IPlaneUIRegular>
	{
		public event System.Action OnCreateMarker = () => { };
		public event System.Action OnClose = () => { };

		public PlaneModeRegular(Context context) : base(context, context.view)
		{
			view.Show();
		}

		protected override void Unsubscribe()
		{
			base.Unsubscribe();
			view.close.onClick.RemoveListener(HandleClose);
			view.addMarker.onCreateMarker -= AddMarker_onCreateMarker;
		}

		protected override void Subscribe()
		{
			base.Subscribe();
			view.close.onClick.AddListener(HandleClose);
			view.addMarker.onCreateMarker += AddMarker_onCreateMarker;
		}

		private void AddMarker_onCreateMarker()
		{
			OnCreateMarker();
		}

		private void HandleClose()
		{
			OnClose();
		}
	}
}
