/*
 * Tab screen with a holder transform, appear and disappear hooks and model reset.
 */
using UnityEngine;

namespace ui5 {
	public interface ITabScreen {
		RectTransform Holder { get; }

		void ViewWillAppear();
		void ViewDidAppear();
		void ViewWillDisappear();
		void ViewDidDisappear();
		void ResetModel();
	}
}
