/*
 * Project identity for revisions: id, title, cloud flag, cache validity and revision, and
 * reference.
 */
using ralveto;

namespace ui.screens.revisions {
	public interface IProjectRevisionContext {
		string Id { get; }
		string Title { get; }
		bool IsCloud { get; }
		bool IsCacheValid { get; }
		string CacheRevision { get; }
		ProjectReference Reference { get; }
	}
}
