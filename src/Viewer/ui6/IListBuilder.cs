/*
 * Drives a list view: active flag, linking, dirtying, scrolling and focusing elements.
 */
namespace ui6 {
	public interface IListBuilder {
		bool IsActive { get; set; }
		void LinkList(IElementsHolderCustom elementsHolderCustom);
		void SetDirty();
		void ScrollToTop();
		/// <summary>
		/// Only elem is required, so FocusOnElem(elem) uses time 0 and every flag false.
		/// </summary>
		void FocusOnElem(IDrawableCustomHeight elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = false, bool centerOnElement = false);
	}
}
