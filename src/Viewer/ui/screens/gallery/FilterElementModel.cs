/*
 * Named, ordered gallery filter element, repainted at a y position and released.
 */
namespace ui.screens.gallery {
	public interface FilterElementModel {
		string Name { get; }
		int Order { get; }
		
		void Repaint(float y);
		void Release();
	}
}
