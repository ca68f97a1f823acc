/*
 * Full-view attachment mode switched by Activate and Deactivate.
 */
namespace ui.screens.gallery.mvc.attachments.fullview.modes {
	public interface IMode {
		void Activate();
		void Deactivate();
	}
}
