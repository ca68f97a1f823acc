/*
 * Switchable filter: when active only markers that StampsHelper.IsStamp3D accepts match, and
 * SetActive returns true only when the flag changes.
 */
using aux;
using vim;

namespace issue.filter.custom {
	public class Stamps3DOnlyCustomCoreFilter : ICoreFilter {
		public bool IsActive { get; private set; }
		
		public bool SetActive(bool value) {
			if (IsActive != value) {
				IsActive = value;
				return true;
			}

			return false;
		}

		public bool MatchFilter(Marker marker) {
			if (!IsActive) {
				return true;
			}

			return StampsHelper.IsStamp3D(marker);
		}
	}
}
