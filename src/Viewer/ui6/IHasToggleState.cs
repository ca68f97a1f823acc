/*
 * Exposes a read-only toggle flag, IsToggled.
 */
namespace ui6 {
	public interface IHasToggleState {
		bool IsToggled { get; }
	}
}
