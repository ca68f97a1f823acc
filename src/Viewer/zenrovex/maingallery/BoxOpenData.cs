/*
 * Opens a Box folder in the main gallery and lists it, optionally searching the folders below.
 * LoadIn requests the folder, fills its BoxPathSource with the result, then reports the entries to
 * the loader. With a search that includes subfolders, it keeps a queue of folder ids, requests
 * them one after another and reports the growing list after each reply. The clone methods make
 * variants of the same folder and shortcut that differ in search or selection. BoxPathSource turns
 * the shortcut and the loaded folder into breadcrumb elements, and BoxItemModel wraps each listed
 * entry.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using vim;
using zenrovex.treetrace;
using zenrovex.util;

namespace zenrovex.maingallery
{
	/// <summary>
	/// A Box folder of the gallery, reached from one of the project's Box shortcuts (the path starts
	/// there). With search data it lists the matching entries of the folder, and with subfolders
	/// those of every folder below, folder by folder.
	/// </summary>
	public class BoxOpenData : BaseOpenData
	{
		public string FolderId { get; }
		/// <summary>The connected folder the path starts at; null: Box's root.</summary>
		public ProjectExternalLinks.Shortcut Shortcut { get; }

		/// <summary>
		/// Private: instances come only from the factories and clones. When no path source is
		/// given, a fresh BoxPathSource for the shortcut starts in the loading state.
		/// </summary>
		BoxOpenData(string folderId, ProjectExternalLinks.Shortcut shortcut, IMainGalleryItemId itemToSelect, PathSource pathSource, SearchParams searchData)
			: base(itemToSelect, pathSource ?? new BoxPathSource(shortcut), searchData)
		{
			FolderId = folderId;
			Shortcut = shortcut;
		}

		public static BoxOpenData GetForShortcut(ProjectExternalLinks.Shortcut shortcut, IMainGalleryItemId itemToSelect, PathSource pathSource, SearchParams searchData)
		{
			// Opens the shortcut's own folder, its path_id.
			return new BoxOpenData(shortcut.path_id, shortcut, itemToSelect, pathSource, searchData);
		}

		/// <summary>A folder below a shortcut (the shortcut of the folder itself when it is one).</summary>
		public static BoxOpenData GetForFolder(string folderId, ProjectExternalLinks.Shortcut shortcut = null, IMainGalleryItemId itemToSelect = null)
		{
			// Without a shortcut given, looks up the one whose path_id is this folder, so that
			// shortcut becomes the breadcrumb root.
			if (shortcut == null)
				shortcut = BoxHelper.GetShortcuts().Find(s => s.path_id == folderId);
			return new BoxOpenData(folderId, shortcut, itemToSelect, null, null);
		}

		public override BaseOpenData CloneWithSearch(SearchParams searchData)
		{
			// A new search drops the selection and starts a new path source.
			return new BoxOpenData(FolderId, Shortcut, null, null, searchData);
		}

		public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
		{
			// A new selection keeps the current search.
			return new BoxOpenData(FolderId, Shortcut, selection, null, SearchData);
		}

		public override bool IsSame(BaseOpenData otherData)
		{
			var o = otherData as BoxOpenData;
			// Same folder, plus whatever the base class compares.
			return o != null && o.FolderId == FolderId && base.IsSame(otherData);
		}

		public override void LoadIn(IMainGalleryItemsLoader loader)
		{
			// Reuses an existing BoxPathSource, so the shown breadcrumb stays in place while
			// reloading; SetFolder or SetError then update it in place.
			var path = PathSource as BoxPathSource ?? new BoxPathSource(Shortcut);
			PathSource = path;
			loader.HandleLoadingStarted(path);
			// The project at load start; subfolder replies are checked against it, so a walk begun
			// for one project stops once another is loaded.
			var project = LoadedProject.Instance;
			BoxHelper.RequestFolder(FolderId, (prj, result, folder) =>
			{
				// A reply for a project that is no longer loaded is dropped.
				if (prj != LoadedProject.Instance)
					return;
				if (folder == null)
				{
					path.SetError();
					loader.HandleLoadError(GalleryTexts.GetErrorText(result), GalleryTexts.GetErrorActionText(result));
					return;
				}
				path.SetFolder(folder);
				bool offline = GalleryLoaderHelper.IsResultConsideredOffline(result.res);
				var items = new List<IMainGalleryItemModel>();
				var subfolders = new Queue<string>();
				Collect(folder, items, subfolders);
				// A single, final report when there is no search, the search excludes subfolders,
				// or there are no subfolders to visit.
				if (SearchData == null || !SearchData.includeSubfolders || subfolders.Count == 0)
				{
					loader.HandleItemsLoaded(items, folder.name, offline, false);
					return;
				}
				// Reports a copy because items keeps growing in later replies; true tells the
				// loader that more results follow.
				loader.HandleItemsLoaded(new List<IMainGalleryItemModel>(items), folder.name, offline, true);
				SearchSubfolders(project, loader, folder.name, items, subfolders, offline);
			});
		}

		/// <summary>Adds the folder's entries (those matching the search, if any) and queues its subfolders.</summary>
		void Collect(Box.Folder folder, List<IMainGalleryItemModel> items, Queue<string> subfolders)
		{
			if (folder.item_collection == null || folder.item_collection.entries == null)
				return;
			foreach (var entry in folder.item_collection.entries)
			{
				bool isFolder = BoxHelper.CheckIsFolder(entry);
				if (!isFolder && !BoxHelper.CheckIsFile(entry))
					continue;
				// Only matching entries are listed, but every subfolder is queued, so the walk
				// also goes through folders whose names do not match.
				if (SearchData == null || SearchData.Matches(entry.name))
					items.Add(new BoxItemModel(entry, folder.id, Shortcut));
				if (isFolder)
					subfolders.Enqueue(entry.id);
			}
		}

		void SearchSubfolders(ralveto.Project project, IMainGalleryItemsLoader loader, string folderName, List<IMainGalleryItemModel> items, Queue<string> subfolders, bool offline)
		{
			// Breadth-first, one request at a time: the queue is first in, first out, and the next
			// request starts only from a reply. Example: the folder holds A and B, and A holds C;
			// the queue goes [A,B], [B,C], [C], empty, with one report per reply and the last one
			// saying no more.
			var next = subfolders.Dequeue();
			BoxHelper.RequestFolder(next, (prj, result, folder) =>
			{
				// Stops the walk when the project changed since LoadIn or is no longer loaded.
				if (prj != project || prj != LoadedProject.Instance)
					return;
				// A subfolder that fails to load is skipped, and the walk goes on.
				if (folder != null)
					Collect(folder, items, subfolders);
				// Once any reply counts as offline, every later report says so too.
				offline |= GalleryLoaderHelper.IsResultConsideredOffline(result.res);
				bool more = subfolders.Count > 0;
				loader.HandleItemsLoaded(new List<IMainGalleryItemModel>(items), folderName, offline, more);
				if (more)
					SearchSubfolders(project, loader, folderName, items, subfolders, offline);
			});
		}
	}

	/// <summary>
	/// Path of a Box folder: home, the shortcut, then the folders from the shortcut down to the
	/// folder (known once the folder has loaded; until then a loading mark).
	/// </summary>
	public class BoxPathSource : PathSource
	{
		readonly ProjectExternalLinks.Shortcut shortcut;
		/// <summary>
		/// Null until the folder has loaded, which FillPath shows as loading.
		/// </summary>
		Box.Folder folder;
		bool failed;

		public BoxPathSource(ProjectExternalLinks.Shortcut shortcut)
		{
			this.shortcut = shortcut;
		}

		public void SetFolder(Box.Folder folder)
		{
			this.folder = folder;
			// A later success clears an earlier error.
			failed = false;
			RaiseChanged();
		}

		public void SetError()
		{
			failed = true;
			RaiseChanged();
		}

		public override void FillPath(IPBElementsBuilder builder)
		{
			builder.SetHome(new HomeElement());
			// The breadcrumb root is the shortcut's folder, or Box's root folder under the name
			// Box when there is no shortcut.
			string rootId = shortcut != null ? shortcut.path_id : ConnectBoxPathBuilder.RootFolderId;
			var rootItem = new Box.ItemShort { id = rootId, name = shortcut != null ? shortcut.name : "Box", type = "folder" };
			builder.SetZenrovexRoot(new BoxRootElement(rootItem.name, rootItem));
			// An error or a pending load ends the path right after the root.
			if (failed)
			{
				builder.SetError(new ErrorLoadingIndicatorElement());
				return;
			}
			if (folder == null)
			{
				builder.SetLoading(new LoadingIndicatorElement());
				return;
			}
			// The root folder itself needs no further elements.
			if (folder.id == rootId)
				return;

			// Folders below the root, down to the folder itself.
			bool below = false;
			string parentId = rootId;
			var entries = folder.path_collection != null && folder.path_collection.entries != null ? folder.path_collection.entries : new List<Box.ItemShort>();
			// path_collection lists the folder's ancestors. Those up to and including the root are
			// skipped, and each later one is added with the previous one as its parent. Example:
			// entries 0, S, X with root S and folder Y give X under S, then Y under X. If the root
			// never appears, only the folder itself is added, under the root.
			foreach (var entry in entries)
			{
				if (entry == null)
					continue;
				if (below)
				{
					builder.AddFolder(new BoxFolderElement(entry, parentId, false));
					parentId = entry.id;
				}
				else if (entry.id == rootId)
					below = true;
			}
			builder.AddFolder(new BoxFolderElement(folder, parentId, false));
		}
	}

	/// <summary>A file or folder of Box in the gallery.</summary>
	public class BoxItemModel : GalleryItemModel
	{
		readonly Box.ItemShort item;
		readonly string parentFolderId;
		readonly ProjectExternalLinks.Shortcut shortcut;

		public BoxItemModel(Box.ItemShort item, string parentFolderId, ProjectExternalLinks.Shortcut shortcut)
			: base(Box.ExternalServiceName, item.id, item.name, BoxHelper.CheckIsFolder(item), item.ContentModifiedAt, item.size)
		{
			this.item = item;
			this.parentFolderId = parentFolderId;
			this.shortcut = shortcut;
		}

		public Box.ItemShort Item => item;

		public override bool IsAvailableOffline
		{
			get
			{
				var prj = LoadedProject.Instance;
				// Without a loaded project, the item counts as not available offline.
				if (prj == null)
					return false;
				return IsFolder ? Box.IsFolderMAO(prj, ItemId) : Box.IsFileMAO(prj, ItemId);
			}
		}

		public override string WebUrl => "https://app.box.com/" + (IsFolder ? "folder/" : "file/") + ItemId;

		public override void SetAvailableOffline(bool value)
		{
			var prj = LoadedProject.Instance;
			if (prj == null)
				return;
			var folders = new List<string>();
			var files = new List<string>();
			(IsFolder ? folders : files).Add(ItemId);
			Box.SetMAO(prj, folders, files, value);
		}

		public override BaseOpenData GetFolderOpenData()
		{
			// Files have no folder to open; a folder keeps this item's shortcut as its path root.
			return IsFolder ? BoxOpenData.GetForFolder(ItemId, shortcut) : null;
		}

		public override void OpenContainingFolder()
		{
			// Opens the folder the item was listed in, passing Id.nn as the item to select.
			if (parentFolderId != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(BoxOpenData.GetForFolder(parentFolderId, shortcut, Id.nn));
		}
	}
}
