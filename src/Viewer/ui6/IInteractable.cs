/*
 * A settable Interactable flag for UI elements.
 */
namespace ui6 {
	public interface IInteractable {
		bool Interactable { get; set; }
	}
}
