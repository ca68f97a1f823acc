/*
 * Provides one-shot loaders that fetch a folder from Box, Forge or Procore by id and report back
 * through OnSuccess or OnError. Each subclass starts a service request in Load and passes the
 * reply into the shared HandleLoadFinished. That method treats the reply as an error when the
 * project changed while waiting or when no folder came back. The Forge loaders adapt their richer
 * answers into that same path first, and ForgeTopFoldersLoader separately lists root folders
 * through a plain callback.
 */
using System;
using amazon.lib;
using static amazon.lib.Box;
using static amazon.lib.Forge;
using static amazon.lib.Procore;
using loader;
using ralveto;
using Project = ralveto.Project;

namespace zenrovex.util {
	public class BoxFolderLoader : FolderLoader<String, amazon.lib.Box.Folder> {
		public BoxFolderLoader( ItemShort targetFolder )
		  : base( targetFolder.id ) {
		}

		public BoxFolderLoader( String folderId )
		  : base( folderId ) {
		}

		public override void Load() {
			BoxHelper.RequestFolder( targetId, HandleLoadFinished );
		}
	}

	public abstract class FolderLoader<ID, FOLDER> : IFolderLoader<FOLDER>, ILoaderProcess {

		protected ID targetId;

		public FolderLoader( ID targetId ) {
			this.targetId = targetId;
		}

		public abstract void Load();

		public event Action<FOLDER, bool> OnSuccess;
		public event Action<ResultInfo> OnError;

		/// <summary>
		/// A folder that arrives with a non-Success result is still delivered, with the offline
		/// flag set to true. Only the IsError cases raise OnError.
		/// </summary>
		protected void HandleLoadFinished( Project proj, ResultInfo result, FOLDER folder ) {
			if( IsError( proj, result, folder ) ) {
				if( OnError != null )
					OnError( result );
				return;
			}
			if( OnSuccess != null )
				OnSuccess( folder, GalleryLoaderHelper.IsResultConsideredOffline( result.res ) );
		}

		/// <summary>
		/// Comparing against the currently loaded project discards replies to requests made before
		/// a project switch.
		/// </summary>
		protected virtual bool IsError( Project proj, ResultInfo result, FOLDER folder ) {
			return LoadedProject.Instance != proj || folder == null;
		}

		/// <summary>
		/// Clears every subscriber, so a reply that arrives later reaches no handler.
		/// </summary>
		public void Dispose() {
			this.OnSuccess = null;
			this.OnError = null;
		}
	}

	public class ForgeFolderData {
		public FolderInfo Info;
		public System.Collections.Generic.List<FolderInfo> Folders { get; }
		public System.Collections.Generic.List<ItemInfo> Files { get; }
		/// <summary>
		/// Null lists are replaced with empty ones, so callers can iterate Folders and Files
		/// without null checks.
		/// </summary>
		public ForgeFolderData( FolderInfo info, System.Collections.Generic.List<FolderInfo> folders, System.Collections.Generic.List<ItemInfo> files ) {
			Info = info;
			Folders = folders;
			Files = files;
			if( Folders == null )
				Folders = new System.Collections.Generic.List<FolderInfo>();
			if( Files == null )
				Files = new System.Collections.Generic.List<ItemInfo>();
		}
	}

	public class ForgeFolderDataLoader : FolderLoader<String, ForgeFolderData> {
		public ForgeFolderDataLoader( FolderInfo targetFolder )
		  : base( targetFolder.id ) {
		}

		public ForgeFolderDataLoader( String targetId )
		  : base( targetId ) {
		}

		public override void Load() {
			ForgeHelper.RequestFolderInfoAndContents( targetId, HandleLoadFinished );
		}

		/// <summary>
		/// Folder info and contents must both be present to build data, and unsupported subfolders
		/// are filtered out. Otherwise data stays null, and the base method reports an error.
		/// </summary>
		void HandleLoadFinished( Project project, ResultInfo result, AnswerFolderInfo infoAnswer, AnswerFolderContents contentAnswer ) {
			var data = null as ForgeFolderData;
			if( infoAnswer != null && infoAnswer.folder != null && contentAnswer != null ) {
				var folders = contentAnswer.folders?.FindAll( x => ForgeHelper.IsSupportedFolder( x ) );
				data = new ForgeFolderData( infoAnswer.folder, folders, contentAnswer.items );
			}
			HandleLoadFinished( project, result, data );
		}
	}

	public class ForgeFolderInfoLoader : FolderLoader<String, FolderInfo> {
		public ForgeFolderInfoLoader( String targetId )
		  : base( targetId ) {
		}

		public override void Load() {
			ForgeHelper.RequestFolderInfo( targetId, HandleLoadFinished );
		}

		/// <summary>
		/// Adds one more error case: a folder that loads but is not a supported Forge folder.
		/// </summary>
		protected override bool IsError( Project proj, ResultInfo result, FolderInfo folder ) {
			return base.IsError( proj, result, folder ) || folder != null && !ForgeHelper.IsSupportedFolder( folder );
		}

		void HandleLoadFinished( Project project, ResultInfo result, AnswerFolderInfo answer ) {
			HandleLoadFinished( project, result, answer?.folder );
		}
	}

	public class ProcoreFolderLoader : FolderLoader<Int64?, amazon.lib.Procore.Folder> {
		public ProcoreFolderLoader( amazon.lib.Procore.Folder targetFolder )
		  : base( targetFolder.id ) {
		}

		public ProcoreFolderLoader( Int64? targetId )
		  : base( targetId ) {
		}

		public override void Load() {
			ProcoreHelper.RequestFolder( targetId, HandleLoadFinished );
		}
	}

	public class ForgeTopFoldersLoader : ILoader<System.Collections.Generic.List<FolderInfo>> {
		Action<System.Collections.Generic.List<FolderInfo>> loadHandler;

		public void Load( Action<System.Collections.Generic.List<FolderInfo>> loadHandler ) {
			this.loadHandler = loadHandler;
			ForgeHelper.RequestRootFolders( OnRequestDone );
		}

		public void Dispose() {
			this.loadHandler = null;
		}

		/// <summary>
		/// The handler receives null if the project changed or the answer lacks folders. Otherwise
		/// it receives the root folders with nulls and unsupported ones removed.
		/// </summary>
		private void OnRequestDone( Project project, ResultInfo result, AnswerTopFolders answer ) {
			if( project == LoadedProject.Instance && answer != null && answer.folders != null ) {
				var list = answer.folders.FindAll( x => x != null && ForgeHelper.IsSupportedFolder( x ) );
				loadHandler?.Invoke( list );
			} else
				loadHandler?.Invoke( null );
		}
	}
}
