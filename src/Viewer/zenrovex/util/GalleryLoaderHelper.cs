/*
 * Any result other than Success counts as offline.
 */
using amazon.lib;

namespace zenrovex.util {
	public static class GalleryLoaderHelper {

		public static bool IsResultConsideredOffline( Result result ) {
			return result != Result.Success;
		}
	}
}
