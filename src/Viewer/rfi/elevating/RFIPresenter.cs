/*
 * Presents one RFI record as a list row. It sizes the row once from the prefab's height estimates
 * for the subject text, and repaints the bound view whenever the selected or passive flag changes.
 * While a view is attached, the view's click is passed on through this presenter's own OnClicked
 * event.
 */
using amazon.lib;
using amazon.lib.MarkerWebAPI;
using System;

namespace rfi.elevating
{
	public sealed class RFIPresenter : ui6.Presenter<RFIView>,
		ui6.IDrawableCustomHeight, ui6.IDrawable, ui6.IFilterable, ui6.IHasHeight
	{
		public float height { get; private set; }

		public EventedProperty<Boolean> IsSelected = new EventedProperty<Boolean>(false);

		public EventedProperty<Boolean> IsPassive = new EventedProperty<Boolean>(false);

		public event Action OnClicked;

		private void FireOnClicked()
		{
			if (OnClicked != null)
				OnClicked();
		}

		private float descriptionHight;

		private RFIView prefab;

		public Rfi RawData { get; private set; }

		public RFIPresenter(Rfi data, RFIView prefab)
			: base(prefab)
		{
			this.RawData = data;
			this.prefab = prefab;

			IsSelected.OnChanged += (value) =>
				{
					RefreshView();
				};

			IsPassive.OnChanged += (value) =>
			{
				RefreshView();
			};

			// Height is worked out only here, because RawData is set only in the constructor, so
			// height and descriptionHight stay fixed for the presenter's lifetime.
			RefreshHeight();
		}

		protected override void RefreshView()
		{
			// Flag changes made while no view is bound are not drawn by this call.
			if (View != null && RawData != null)
			{
				View.Repaint(
					RawData.id.Value,
					RawData.number,
					RawData.subject,
					descriptionHight,
					height,
					IsSelected.Value,
					IsPassive.Value
					);
			}
		}

		private void RefreshHeight()
		{
			// A null record gets zero description height but still gets the prefab's total-height
			// estimate for that zero.
			descriptionHight = RawData != null ? prefab.EstimateDescriptionHeight(RawData.subject) : 0.0f;
			height = prefab.EstimateTotalHeight(descriptionHight);
		}

		protected override void SubscribeForView()
		{
			View.OnClicked += FireOnClicked;
		}

		protected override void UnsubscribeFromView()
		{
			View.OnClicked -= FireOnClicked;
		}
	}
}
