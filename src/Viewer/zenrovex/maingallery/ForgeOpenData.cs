/*
 * Gives the gallery the contents of one Forge folder and its breadcrumb path. LoadIn loads the
 * folder through ForgeFolderDataLoader, keeps the entries that match the search and passes them to
 * the gallery's loader. When the search includes subfolders, each subfolder found goes into a
 * queue, and the queued folders are loaded one after another, with the growing list reported again
 * after each. ForgePathSource builds the breadcrumb: after SetFolder it loads the top folders and
 * then the chain of parents, and it raises OnChanged as each part arrives. ForgeItemModel wraps a
 * Forge file or folder as a gallery row and keeps the id of its parent folder.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using zenrovex.treetrace;
using zenrovex.util;

namespace zenrovex.maingallery
{
	/// <summary>
	/// A folder of the Forge project the loaded project is connected to. The search (Forge answers
	/// folder by folder) filters the folder's entries, and with subfolders those of every folder below.
	/// </summary>
	public class ForgeOpenData : BaseOpenData
	{
		public string FolderId { get; }

		/// <summary>
		/// A null pathSource gets a fresh ForgePathSource. Both clones pass null, so every clone
		/// builds its breadcrumb again rather than sharing the original's.
		/// </summary>
		ForgeOpenData(string folderId, IMainGalleryItemId itemToSelect, PathSource pathSource, SearchParams searchData)
			: base(itemToSelect, pathSource ?? new ForgePathSource(), searchData)
		{
			FolderId = folderId;
		}

		public static ForgeOpenData GetForFolder(string folderId, IMainGalleryItemId itemToSelect = null)
		{
			return new ForgeOpenData(folderId, itemToSelect, null, null);
		}

		public override BaseOpenData CloneWithSearch(SearchParams searchData)
		{
			// A new search drops the selection, because the item to select may not be among the
			// new results.
			return new ForgeOpenData(FolderId, null, null, searchData);
		}

		public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
		{
			return new ForgeOpenData(FolderId, selection, null, SearchData);
		}

		public override bool IsSame(BaseOpenData otherData)
		{
			var o = otherData as ForgeOpenData;
			// Both must be Forge data for the same folder id, and the base class's own checks must
			// also pass.
			return o != null && o.FolderId == FolderId && base.IsSame(otherData);
		}

		public override void LoadIn(IMainGalleryItemsLoader loader)
		{
			// An existing ForgePathSource is reused and stored back, so the path the mode reads is
			// the same one the folder reply fills later.
			var path = PathSource as ForgePathSource ?? new ForgePathSource();
			PathSource = path;
			loader.HandleLoadingStarted(path);
			// The project is captured now so that a subfolder search started for it stops if
			// another project is loaded in the meantime.
			var project = LoadedProject.Instance;
			var folderLoader = new ForgeFolderDataLoader(FolderId);
			folderLoader.OnError += result =>
			{
				path.SetError();
				loader.HandleLoadError(GalleryTexts.GetErrorText(result), GalleryTexts.GetErrorActionText(result));
			};
			folderLoader.OnSuccess += (data, offline) =>
			{
				path.SetFolder(data.Info);
				var items = new List<IMainGalleryItemModel>();
				var subfolders = new Queue<string>();
				Collect(data, items, subfolders);
				string name = ForgeItemModel.TitleOf(data.Info);
				// Without a search, or without includeSubfolders, the queued subfolders are
				// ignored and this single report is final.
				bool more = SearchData != null && SearchData.includeSubfolders && subfolders.Count > 0;
				// A copy is passed because `items` keeps growing while the subfolder search runs.
				loader.HandleItemsLoaded(new List<IMainGalleryItemModel>(items), name, offline, more);
				if (more)
					SearchSubfolders(project, loader, name, items, subfolders, offline);
			};
			folderLoader.Load();
		}

		/// <summary>
		/// Adds matching folders and visible files to `items`. Every folder's id is queued, even
		/// when its title does not match, so a deeper search still reaches matches inside folders
		/// with non-matching names. Each item records data.Info.id as its parent, so a result found
		/// in a subfolder opens that subfolder as its containing folder.
		/// </summary>
		void Collect(ForgeFolderData data, List<IMainGalleryItemModel> items, Queue<string> subfolders)
		{
			foreach (var folder in data.Folders)
			{
				if (SearchData == null || SearchData.Matches(ForgeItemModel.TitleOf(folder)))
					items.Add(new ForgeItemModel(folder, data.Info.id));
				subfolders.Enqueue(folder.id);
			}
			foreach (var file in data.Files)
			{
				if (file == null || file.hidden)
					continue;
				if (SearchData == null || SearchData.Matches(ForgeItemModel.TitleOf(file)))
					items.Add(new ForgeItemModel(file, data.Info.id));
			}
		}

		/// <summary>
		/// Loads the next queued folder. Callers call this only after checking that the queue is
		/// not empty, which Dequeue needs.
		/// </summary>
		void SearchSubfolders(ralveto.Project project, IMainGalleryItemsLoader loader, string folderName, List<IMainGalleryItemModel> items, Queue<string> subfolders, bool offline)
		{
			var next = new ForgeFolderDataLoader(subfolders.Dequeue());
			Action<bool> goOn = isOffline =>
			{
				if (project != LoadedProject.Instance)
					return;
				// Offline stays true once any reply has been offline. For example, replies
				// offline, online, online report true, true, true.
				offline |= isOffline;
				// This is checked after Collect, so the subfolders the reply has just added keep
				// the search going.
				bool more = subfolders.Count > 0;
				loader.HandleItemsLoaded(new List<IMainGalleryItemModel>(items), folderName, offline, more);
				if (more)
					SearchSubfolders(project, loader, folderName, items, subfolders, offline);
			};
			next.OnSuccess += (data, isOffline) =>
			{
				Collect(data, items, subfolders);
				goOn(isOffline);
			};
			// A failed subfolder contributes no entries, counts as offline and the search moves on
			// to the next folder.
			next.OnError += result => goOn(true);
			next.Load();
		}
	}

	/// <summary>
	/// Path of a Forge folder: home, the top folder it lies in, the folders below down to it. The
	/// parents are loaded one by one (ForgePathLoader) after the top folders.
	/// </summary>
	public class ForgePathSource : PathSource
	{
		Forge.FolderInfo folder;
		ForgePathLoader pathLoader;
		ForgeTopFoldersLoader topLoader;
		bool failed;
		bool done;

		/// <summary>
		/// Restarts the path for a new folder: it clears the old parent chain, disposes any pending
		/// top-folder load and raises OnChanged, so the breadcrumb shows the loading state at once.
		/// </summary>
		public void SetFolder(Forge.FolderInfo folder)
		{
			this.folder = folder;
			failed = false;
			done = false;
			pathLoader?.Clear();
			topLoader?.Dispose();
			topLoader = new ForgeTopFoldersLoader();
			topLoader.Load(HandleTopFolders);
			RaiseChanged();
		}

		void HandleTopFolders(List<Forge.FolderInfo> topFolders)
		{
			topLoader = null;
			// The parent chain needs both the target folder and the top folders. OnRefresh redraws
			// as each parent arrives, and `done` is set only on success.
			pathLoader = new ForgePathLoader(folder, topFolders);
			pathLoader.OnRefresh += RaiseChanged;
			pathLoader.OnSuccess += () => { done = true; RaiseChanged(); };
			pathLoader.OnError += SetError;
			pathLoader.StartLoading();
		}

		public void SetError()
		{
			failed = true;
			RaiseChanged();
		}

		/// <summary>
		/// Home comes first. With no folder yet, only a loading or error mark follows. While the
		/// chain is still loading, the parents found so far are shown as plain folders next to the
		/// loading mark. Once done with path [T, A], the result is root T, folder A, then the
		/// folder itself.
		/// </summary>
		public override void FillPath(IPBElementsBuilder builder)
		{
			builder.SetHome(new HomeElement());
			if (failed)
				builder.SetError(new ErrorLoadingIndicatorElement());
			if (folder == null)
			{
				if (!failed)
					builder.SetLoading(new LoadingIndicatorElement());
				return;
			}
			// Copying the path keeps this fill steady if the loader adds parents later.
			var path = pathLoader != null ? new List<Forge.FolderInfo>(pathLoader.PathToTargetFolder) : new List<Forge.FolderInfo>();
			if (!done && !failed)
				builder.SetLoading(new LoadingIndicatorElement());
			if (done && path.Count == 0)
			{
				// The folder is a top folder itself.
				builder.SetZenrovexRoot(new ForgeRootElement(folder));
				return;
			}
			int first = 0;
			if (done && path.Count > 0)
			{
				builder.SetZenrovexRoot(new ForgeRootElement(path[0]));
				first = 1;
			}
			for (int i = first; i < path.Count; i++)
				builder.AddFolder(new ForgeFolderElement(path[i]));
			builder.AddFolder(new ForgeFolderElement(folder));
		}
	}

	/// <summary>A file or folder of Forge in the gallery.</summary>
	public class ForgeItemModel : GalleryItemModel
	{
		readonly string parentFolderId;

		public ForgeItemModel(Forge.FolderInfo folder, string parentFolderId)
			: base(ralveto.Project.ZENROVEXLink.ProviderForge, folder.id, TitleOf(folder), true, folder.lastModifiedTime, null)
		{
			this.parentFolderId = parentFolderId;
		}

		public ForgeItemModel(Forge.ItemInfo file, string parentFolderId)
			: base(ralveto.Project.ZENROVEXLink.ProviderForge, file.id, TitleOf(file), false, file.lastModifiedTime, file.version != null ? file.version.storageSize : (long?)null)
		{
			this.parentFolderId = parentFolderId;
		}

		/// <summary>
		/// displayName is preferred, and name is used when it is empty. A null info gives an empty
		/// title.
		/// </summary>
		internal static string TitleOf(Forge.BaseInfo info)
		{
			if (info == null)
				return string.Empty;
			return string.IsNullOrEmpty(info.displayName) ? info.name : info.displayName;
		}

		public override bool IsAvailableOffline
		{
			get
			{
				var prj = LoadedProject.Instance;
				if (prj == null)
					return false;
				// This checks against the project loaded at the moment, and is false when none is
				// loaded.
				return IsFolder ? Forge.IsFolderMAO(prj, ItemId) : Forge.IsFileMAO(prj, ItemId);
			}
		}

		public override string WebUrl => null;

		public override void SetAvailableOffline(bool value)
		{
			var prj = LoadedProject.Instance;
			if (prj == null)
				return;
			var folders = new List<string>();
			var files = new List<string>();
			(IsFolder ? folders : files).Add(ItemId);
			Forge.SetMAO(prj, folders, files, value);
		}

		public override BaseOpenData GetFolderOpenData()
		{
			return IsFolder ? ForgeOpenData.GetForFolder(ItemId) : null;
		}

		public override void OpenContainingFolder()
		{
			if (!string.IsNullOrEmpty(parentFolderId))
				LSingleton<Gallery>.Instance.ShowMainGallery(ForgeOpenData.GetForFolder(parentFolderId, Id.nn));
		}
	}
}
