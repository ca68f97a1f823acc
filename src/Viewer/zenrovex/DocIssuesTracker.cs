/*
 * Keeps a map from each linked document, keyed by provider and file id, to the ZENROVEXData that
 * holds the issues linking to it. The map is kept current by handling the add, delete and change
 * events of Markers2. When the loaded project changes, the map is cleared, and it is refilled only
 * if a new project is loaded. Add and Remove report whether anything changed. Each event handler
 * ORs those results over the whole batch and raises OnWasChanged at most once per batch. The two
 * comparers define marker identity by GUID.
 */
using System;
using System.Collections.Generic;
using aux;
using ralveto;
using vim;

namespace zenrovex {
	/// <summary>
	/// classesses implementing this interface should be in sync with ZENROVEXIdComparer
	/// </summary>
	internal sealed class MarkerComponentComparer : IEqualityComparer<MarkerComponent> {

		/// <summary>
		/// Lazily created shared instance; the comparer has no state, so one instance serves every
		/// dictionary or set that uses it.
		/// </summary>
		public static MarkerComponentComparer Instance { get { return LSingleton<MarkerComponentComparer>.Instance; } }

		/// <summary>
		/// Two nulls are equal and a single null is not. If x has no data but y does, they are
		/// unequal. Every other case is decided by GuidString.
		/// </summary>
		public bool Equals( MarkerComponent x, MarkerComponent y ) {
			if( x == null && y == null )
				return true;
			if( x == null || y == null )
				return false;
			if( x.data == null && y.data != null )
				return false;
			return x.GuidString == y.GuidString;
		}

		/// <summary>
		/// Components with no data hash to 0, the same as null. Otherwise the hash comes from
		/// data.GUID, so components that Equals matches by GUID land in the same bucket.
		/// </summary>
		public int GetHashCode( MarkerComponent component ) {
			if( component == null || component.data == null )
				return 0;
			return component.data.GUID.GetHashCode();
		}
	}

	/// <summary>
	/// classesses implementing this interface should be in sync with ZENROVEXIdComparer
	/// </summary>
	internal sealed class MarkerComparer : IEqualityComparer<Marker> {

		public static MarkerComparer Instance { get { return LSingleton<MarkerComparer>.Instance; } }

		/// <summary>
		/// Markers are equal when both are null, or when both are non-null and their GUIDs are
		/// equal.
		/// </summary>
		public bool Equals( Marker x, Marker y ) {
			if( x == null && y == null )
				return true;
			if( x == null || y == null )
				return false;
			return x.GUID.Equals( y.GUID );
		}

		/// <summary>
		/// A null marker hashes to 0. Otherwise the GUID's hash is used, which matches Equals.
		/// </summary>
		public int GetHashCode( Marker x ) {
			if( x == null )
				return 0;
			return x.GUID.GetHashCode();
		}
	}

	public sealed class DocIssuesTracker {

		public static DocIssuesTracker Instance { get { return LSingleton<DocIssuesTracker>.Instance; } }
		/// <summary>
		/// Returns the singleton. The first access runs the constructor, which subscribes to the
		/// events and does the initial fill.
		/// </summary>
		public static DocIssuesTracker Initialize() {
			return Instance;
		}

		public event Action OnWasChanged;

		private void FireOnWasChanged() {
			if( OnWasChanged != null )
				OnWasChanged();
		}

		/// <summary>
		/// Uses ZENROVEXIdComparer so two ZENROVEXId instances with the same provider and file id hit the
		/// same entry.
		/// </summary>
		public readonly IDictionary<ZENROVEXId, ZENROVEXData> Doc2Issues = new Dictionary<ZENROVEXId, ZENROVEXData>( ZENROVEXIdComparer.Instance );

		/// <summary>
		/// On a project change the map is reset first, so entries from the old project never mix
		/// with the new one. It is filled again only when a new project is present. The final Fill
		/// seeds the map from the markers that already exist at construction time.
		/// </summary>
		public DocIssuesTracker() {
			LoadedProject.OnProjectWasChanged += delegate ( Project from, Project to ) {
				if( to != null ) {
					Reset();
					Fill();
				} else
					Reset();
			};
			Singleton<Markers2>.Instance.OnMarkersAdded += IssuesWereAdded;
			Singleton<Markers2>.Instance.OnMarkersDeleted += IssuesWereDeleted;
			Singleton<Markers2>.Instance.OnMarkersChanged += IssuesWereChanged; 
			Fill();
		}

		void Fill() {
			IssuesWereAdded( Singleton<Markers2>.Instance.markers );
		}

		void Reset() {
			Doc2Issues.Clear();
		}

		/// <summary>
		/// Looks up the entry for the link's provider and file id. If there is none, it creates one
		/// named after the link and stores it. The result is whatever ZENROVEXData.Add reports, so
		/// adding an issue that is already there may count as no change.
		/// </summary>
		bool Add( Marker.ZENROVEXLink zenrovex, MarkerComponent issue ) {
			var docId = new ZENROVEXId { provider=zenrovex.Provider, fileId=zenrovex.FileId };
			ZENROVEXData ZENROVEXData;
			if( !Doc2Issues.TryGetValue( docId, out ZENROVEXData ) ) {
				ZENROVEXData = new ZENROVEXData( zenrovex.Name );
				Doc2Issues.Add( docId, ZENROVEXData );
			}
			return ZENROVEXData.Add( issue );
		}

		/// <summary>
		/// An entry is removed from the map only once it holds no issues and no markers. Dropping
		/// the entry counts as a change even when the issue itself was not found in it.
		/// </summary>
		bool Remove( Marker.ZENROVEXLink zenrovex, MarkerComponent issue ) {
			var docId = new ZENROVEXId { provider=zenrovex.Provider, fileId=zenrovex.FileId };
			ZENROVEXData ZENROVEXData;
			if( !Doc2Issues.TryGetValue( docId, out ZENROVEXData ) )
				return false;
			bool wasRemoved = ZENROVEXData.Remove( issue );
			if( ZENROVEXData.issues.Count == 0 && ZENROVEXData.markers.Count == 0 )
				wasRemoved |= Doc2Issues.Remove( docId );
			return wasRemoved;
		}

		/// <summary>
		/// A changed issue is handled by adding it again under each link it currently has. The
		/// result is exactly what Add returns.
		/// </summary>
		bool Update( Marker.ZENROVEXLink zenrovex, MarkerComponent issue ) {
			return Add( zenrovex, issue );
		}

		/// <summary>
		/// Issues with no data or no link list are skipped, and so are links missing a provider or
		/// a file id. An issue with three valid links calls Add three times, and the event fires
		/// once if any of those calls reported a change.
		/// </summary>
		void IssuesWereAdded( IEnumerable<MarkerComponent> issues ) {
			if( issues == null )
				return;
			bool wasChanged = false;
			foreach( var issue in issues ) {
				if( issue == null || issue.data == null || issue.data.zenrovex_links == null || issue.data.zenrovex_links.items == null )
					continue;
				foreach( var zenrovex in issue.data.zenrovex_links.items ) {
					if( zenrovex == null || string.IsNullOrEmpty( zenrovex.Provider ) || string.IsNullOrEmpty( zenrovex.FileId ) )
						continue;
					wasChanged |= Add( zenrovex, issue );
				}
			}
			if( wasChanged )
				FireOnWasChanged();
		}

		/// <summary>
		/// Mirrors IssuesWereAdded but removes the issue from the entry of each link it still
		/// carries.
		/// </summary>
		void IssuesWereDeleted( IEnumerable<MarkerComponent> issues ) {
			if( issues == null )
				return;
			bool wasChanged = false;
			foreach( var issue in issues ) {
				if( issue == null || issue.data == null || issue.data.zenrovex_links == null || issue.data.zenrovex_links.items == null )
					continue;
				foreach( var zenrovex in issue.data.zenrovex_links.items ) {
					if( zenrovex == null || string.IsNullOrEmpty( zenrovex.Provider ) || string.IsNullOrEmpty( zenrovex.FileId ) )
						continue;
					wasChanged |= Remove( zenrovex, issue );
				}
			}
			if( wasChanged )
				FireOnWasChanged();
		}

		/// <summary>
		/// Each change carries the issue and the set of fields that changed. Changes whose fields
		/// do not include the link list are skipped before the issue is inspected.
		/// </summary>
		void IssuesWereChanged( IEnumerable<Markers2.IssueChange> changes ) {
			if( changes == null )
				return;
			bool wasChanged = false;
			foreach( var change in changes ) {
				var fields = change.fields;
				// Only changes that touch the zenrovex_links field can affect the map.
				if( !fields.Has( Marker.Field.zenrovex_links ) )
					continue;
				var issue = change.issue;
				if( issue == null || issue.data == null || issue.data.zenrovex_links == null || issue.data.zenrovex_links.items == null )
					continue;
				foreach( var zenrovex in issue.data.zenrovex_links.items ) {
					if( zenrovex == null || string.IsNullOrEmpty( zenrovex.Provider ) || string.IsNullOrEmpty( zenrovex.FileId ) )
						continue;
					wasChanged |= Update( zenrovex, issue );
				}
			}
			if( wasChanged )
				FireOnWasChanged();
		}
	}
}
