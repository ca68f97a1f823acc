/*
 * Adds Select(bool) to the read-only IsSelected state.
 */
namespace ui6 {
	public interface ISelectable : IHasSelectedState {
		void Select(bool state);
	}
}
