/*
 * Exposes a read-only float width for layout.
 */
namespace ui6 {
	public interface IHasWidth {
		float width { get; }
	}
}
