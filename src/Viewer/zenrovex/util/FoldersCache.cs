/*
 * Caches folders in memory, one cache per service, keyed by folder id. Each subclass only chooses
 * which field is the key. OnFolderAdded fires after each successful insert, so views can refresh.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Box;
using static amazon.lib.Procore;
using static amazon.lib.Forge;

namespace zenrovex.util {
	public class BoxFoldersCache : FoldersCache<String, amazon.lib.Box.Folder>, IBoxFoldersCacheReadOnly {
		public override void AddFolder( amazon.lib.Box.Folder folder ) {
			AddFolder( folder.id, folder );
		}
	}

	public class ProcoreFoldersCache : FoldersCache<Int64?, amazon.lib.Procore.Folder>, IProcoreFoldersCacheReadOnly {
		public override void AddFolder( amazon.lib.Procore.Folder folder ) {
			AddFolder( folder.id, folder );
		}
	}

	public class ForgeFoldersCache : FoldersCache<String, FolderInfo>, IForgeFoldersCacheReadOnly {
		public override void AddFolder( FolderInfo folder ) {
			AddFolder( folder.id, folder );
		}
	}

	public abstract class FoldersCache<ID, FOLDER> : IFoldersCacheReadOnly<ID, FOLDER> {

		public abstract void AddFolder( FOLDER folder );

		public event Action OnFolderAdded;

		/// <summary>
		/// Dictionary.Add throws when the id is already present, and in that case the event is not
		/// raised.
		/// </summary>
		protected void AddFolder( ID id, FOLDER folder ) {
			this.dict.Add( id, folder );
			if( this.OnFolderAdded != null )
				this.OnFolderAdded();
		}

		public bool TryGetValue( ID id, out FOLDER folder ) {
			return this.dict.TryGetValue( id, out folder );
		}

		/// <summary>
		/// Clearing does not raise OnFolderAdded.
		/// </summary>
		public void Clear() {
			this.dict.Clear();
		}

		Dictionary<ID, FOLDER> dict = new Dictionary<ID, FOLDER>();
	}
}
