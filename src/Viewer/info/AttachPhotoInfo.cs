/*
 * Shows a photo button in the marker info panel that is always present and passes clicks to the
 * handler given to the constructor. The constructor stores the handler and then calls Init, which
 * builds the view data, and the field is bound to the photo field controller.
 */
using System;

namespace info
{
    public class AttachPhotoInfo : GenericBaseInfo<MarkerInfoSingleButton.RefreshData, MarkerInfoGuiElements.SingleButtonController>, ISingleInfoField
	{
		Action PhotoHandler;

		protected override MarkerInfoGuiElements.SingleButtonController Controller
		{
			get { return ge.photoFieldController; }
		}

		public AttachPhotoInfo(Action PhotoHandler)
		{
			this.PhotoHandler = PhotoHandler;
			// Init must run after the handler is stored, because it calls GetViewData at once and
			// copies PhotoHandler into the cached refresh data.
			Init();
		}

		protected override MarkerInfoSingleButton.RefreshData GetViewData()
		{
			return new MarkerInfoSingleButton.RefreshData
			{
				ClickHandler = PhotoHandler
			};
		}

		/// <summary>
		/// Returning true makes View bind this field to its controller every time instead of
		/// clearing it.
		/// </summary>
		protected override bool HasDataForController()
		{
			return true;
		}
	}
}
