/*
 * Exposes a read-only selection flag, IsSelected.
 */
namespace ui6 {
	public interface IHasSelectedState {
		bool IsSelected { get; }
	}
}
