/*
 * Exposes a read-only multi-selection flag, IsMultiSelected.
 */
namespace ui6 {
	public interface IHasMultiSelectedState {
		bool IsMultiSelected { get; }
	}
}
