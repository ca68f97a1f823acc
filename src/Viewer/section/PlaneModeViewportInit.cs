/*
 * First step of placing a sheet's viewport in 3D: the user positions a plane cut, and Done reports
 * the scene builder's current clipping plane through OnDone. The Done button is interactable only
 * while a plane cut is present, and both Reset and Activate start a fresh cut at screen center.
 * Cancel, or a box cut appearing, raises OnCancel. Subscriptions here are private and happen
 * before the view is shown.
 */
using UnityEngine;
using vim;

namespace section
{
	public class PlaneModeViewportInit : IMode
	{
		public bool AllowsSheetApartFromPlaneCut => false;
		public bool IsClearSectionVisible => false;

		protected Context context { get; private set; }
		protected SectionPlaneModel plane { get; private set; }
		protected IPlaneUIViewportInit view { get; private set; }

		public bool IsVisible => true;

		public event System.Action<Plane> OnDone = (a) => { };
		public event System.Action OnCancel = () => { };


		public PlaneModeViewportInit(Context context)
		{
			this.context = context;
			plane = context.plane;
			view = context.view;

			plane.ToggleInteractable(true);
			Subscribe();
			view.Show();
		}

		public void Activate()
		{
			plane.ClearAndPositionCutControlAtScreenCenter();
		}

		public void Close()
		{
			Unsubscribe();
			plane.ToggleInteractable(false);
		}

		public void HandleClippingModeChanged()
		{
			// A box cut appearing ends this step the same way as Cancel.
			if (SceneBuilder.IsBoxCutPresentProp.Value)
				OnCancel();
		}

		private void Subscribe()
		{
			// The Done button's interactable state tracks whether a plane cut is present.
			aux.TypeHelper.SetHandlerAndRefresh<bool>(SceneBuilder.IsPlaneCutPresentProp, HandleCutExistChanged);
			view.done.onClick.AddListener(HandleDone);
			view.cancel.onClick.AddListener(HandleCancel);
			view.reset.onClick.AddListener(HandleReset);
		}

		private void Unsubscribe()
		{
			SceneBuilder.IsPlaneCutPresentProp.OnChanged -= HandleCutExistChanged;
			view.done.onClick.RemoveListener(HandleDone);
			view.cancel.onClick.RemoveListener(HandleCancel);
			view.reset.onClick.RemoveListener(HandleReset);
		}

		private void HandleCutExistChanged(bool exist)
		{
			view.done.interactable = exist;
		}

		private void HandleReset()
		{
			plane.ClearAndPositionCutControlAtScreenCenter();
		}

		private void HandleDone()
		{
			// The check is repeated, so OnDone fires only while a plane cut exists, even if the
			// button state lags.
			if (SceneBuilder.IsPlaneCutPresentProp.Value)
				OnDone(SceneBuilder.Instance.ClippingPlane);
		}

		private void HandleCancel()
		{
			OnCancel();
		}

		public void ClearCut()
		{
			plane.Clear();
		}
	}
}
