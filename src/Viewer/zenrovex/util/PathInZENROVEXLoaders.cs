/*
 * Builds the chain of ancestors of a Forge or Procore folder by loading one parent at a time. Each
 * loaded parent is inserted at the front of PathToTargetFolder, so the list ends up ordered from
 * the top down. OnRefresh and OnRefreshWithData fire after each step, OnSuccess fires once the top
 * is reached, and OnError fires if a step fails. Only one request is in flight at a time, and
 * Clear cancels it and empties the path.
 */
using System;
using System.Collections.Generic;
using static amazon.lib.Forge;
using static amazon.lib.Procore;

namespace zenrovex.util {
	public class ForgePathLoader {
		public event Action<FolderInfo> OnRefreshWithData;

		public event Action OnRefresh;
		public event Action OnSuccess;
		public event Action OnError;

		public FolderInfo TargetFolder { get; }
		public LinkedList<FolderInfo> PathToTargetFolder { get; } = new LinkedList<FolderInfo>();

		ForgeFolderInfoLoader currentLoader;
		List<FolderInfo> topFolders;

		public ForgePathLoader( FolderInfo targetFolder, List<FolderInfo> topFolders ) {
			this.TargetFolder = targetFolder;
			this.topFolders = topFolders;
		}

		public void StartLoading() {
			Clear();
			LoadPath();
		}

		/// <summary>
		/// If the target is itself a top folder, the load succeeds at once with an empty path.
		/// </summary>
		void LoadPath() {
			if( CheckIsShortcut( TargetFolder ) ) {
				OnSuccess?.Invoke();
				return;
			}
			LoadParentFolderInfo( TargetFolder );
		}

		void LoadParentFolderInfo( FolderInfo folder ) {
			currentLoader = new ForgeFolderInfoLoader( folder.parent_folder_id );
			currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
			currentLoader.OnError += HandleParentFolderInfoLoadError;
			currentLoader.Load();
		}

		/// <summary>
		/// Example: target C has parent B, whose parent A is a top folder. The first step adds B
		/// and the second adds A at the front, giving A, B, then OnSuccess.
		/// </summary>
		void HandleParentFolderInfoLoaded( FolderInfo parentFolder, bool isOffline ) {
			PathToTargetFolder.AddFirst( parentFolder );
			OnRefresh?.Invoke();
			OnRefreshWithData?.Invoke( parentFolder );
			if( CheckIsShortcut( parentFolder ) ) {
				OnSuccess?.Invoke();
				currentLoader = null;
				return;
			}
			LoadParentFolderInfo( parentFolder );
		}

		void HandleParentFolderInfoLoadError( amazon.lib.ResultInfo result ) {
			OnError?.Invoke();
			currentLoader = null;
		}

		/// <summary>
		/// A folder counts as the top of the path when it has no parent id or when its id matches
		/// one of the known top folders.
		/// </summary>
		bool CheckIsShortcut( FolderInfo folder ) {
			return string.IsNullOrEmpty( folder.parent_folder_id ) || this.topFolders != null && this.topFolders.Exists( x => folder.id == x.id );
		}

		/// <summary>
		/// Disposing the loader removes its handlers, so a reply still pending cannot extend the
		/// path after it is cleared.
		/// </summary>
		public void Clear() {
			if( this.currentLoader != null ) {
				this.currentLoader.Dispose();
				this.currentLoader = null;
			}
			this.PathToTargetFolder.Clear();
		}
	}

	public class ProcorePathLoader {
		public event Action<Folder> OnRefreshWithData;

		public event Action OnRefresh;
		public event Action OnSuccess;
		public event Action OnError;

		public LinkedList<Folder> PathToTargetFolder { get; }
		public Folder TargetFolder { get; }

		ProcoreFolderLoader currentLoader;

		public ProcorePathLoader( Folder targetFolder ) {
			this.PathToTargetFolder = new LinkedList<Folder>();
			this.TargetFolder = targetFolder;
		}

		/// <summary>
		/// Procore marks a root folder by a missing parent_id; a root target succeeds with an empty
		/// path.
		/// </summary>
		public void StartLoading() {
			Clear();
			if( !TargetFolder.parent_id.HasValue ) {
				OnSuccess?.Invoke();
				return;
			}
			LoadParentFolderInfo( TargetFolder );
		}

		void LoadParentFolderInfo( Folder folder ) {
			currentLoader = new ProcoreFolderLoader( folder.parent_id );
			currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
			currentLoader.OnError += HandleParentFolderInfoLoadError;
			currentLoader.Load();
		}

		void HandleParentFolderInfoLoaded( Folder parentFolder, bool isOffline) {
			PathToTargetFolder.AddFirst( parentFolder );
			OnRefresh?.Invoke();
			OnRefreshWithData?.Invoke( parentFolder );
			if( !parentFolder.parent_id.HasValue ) {
				OnSuccess?.Invoke();
				currentLoader = null;
				return;
			}
			LoadParentFolderInfo( parentFolder );
		}

		void HandleParentFolderInfoLoadError( amazon.lib.ResultInfo result ) {
			OnError?.Invoke();
			currentLoader = null;
		}

		/// <summary>
		/// Unsubscribes and then disposes the pending loader before emptying the path, so a late
		/// reply is ignored.
		/// </summary>
		public void Clear() {
			if( this.currentLoader != null ) {
				this.currentLoader.OnSuccess -= HandleParentFolderInfoLoaded;
				this.currentLoader.OnError -= HandleParentFolderInfoLoadError;
				this.currentLoader.Dispose();
				this.currentLoader = null;
			}
			this.PathToTargetFolder.Clear();
		}
	}
}
