/*
 * A duplicate button field that is always shown and passes clicks to the handler given at
 * construction. It is bound to the duplicate-template field controller.
 */
using System;

namespace info
{
    public class DuplicateTemplateInfo : GenericBaseInfo<MarkerInfoSingleButton.RefreshData, MarkerInfoGuiElements.SingleButtonController>, ISingleInfoField
    {
		private Action DuplicateHandler;

		protected override MarkerInfoGuiElements.SingleButtonController Controller
		{
			get { return ge.duplicateTemplateFieldController; }
		}

		public DuplicateTemplateInfo(Action DuplicateHandler)
		{
			this.DuplicateHandler = DuplicateHandler;
			// Init runs after the handler is stored because it builds the view data at once; a
			// second Init call only logs an error.
			Init();
		}

		protected override MarkerInfoSingleButton.RefreshData GetViewData()
		{
			return new MarkerInfoSingleButton.RefreshData
			{
                ClickHandler = DuplicateHandler,
            };
		}

		protected override bool HasDataForController()
		{
			return true;
		}
	}
}
