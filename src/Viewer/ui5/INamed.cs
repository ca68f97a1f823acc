/*
 * Anything exposing a read-only string Title.
 */
namespace ui5 {
	public interface INamed {
		string Title { get; }
	}
}
