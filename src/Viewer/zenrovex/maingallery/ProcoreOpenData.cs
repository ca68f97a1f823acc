using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using zenrovex.treetrace;
using zenrovex.util;

namespace zenrovex.maingallery
{
	/// <summary>A documents folder of the connected Procore project (its entries, filtered by the search).</summary>
	public class ProcoreOpenData : BaseOpenData
	{
		public long? FolderId { get; }

		/// <summary>
		/// A null pathSource gets a new ProcorePathSource, so PathSource is never null after
		/// construction.
		/// </summary>
		ProcoreOpenData(long? folderId, IMainGalleryItemId itemToSelect, PathSource pathSource, SearchParams searchData)
			: base(itemToSelect, pathSource ?? new ProcorePathSource(), searchData)
		{
			FolderId = folderId;
		}

		public static ProcoreOpenData GetForFolder(Procore.Folder folder, IMainGalleryItemId itemToSelect = null)
		{
			// A null folder gives FolderId null, which opens the project's documents root, the
			// same as GetForRoot.
			return new ProcoreOpenData(folder != null ? folder.id : null, itemToSelect, null, null);
		}

		/// <summary>The documents root of the connected project.</summary>
		public static ProcoreOpenData GetForRoot()
		{
			return new ProcoreOpenData(null, null, null, null);
		}

		public override BaseOpenData CloneWithSearch(SearchParams searchData)
		{
			// A new search drops the selection and the path source, so the breadcrumb path is
			// loaded again.
			return new ProcoreOpenData(FolderId, null, null, searchData);
		}

		public override BaseOpenData CloneWithSelection(IMainGalleryItemId selection)
		{
			return new ProcoreOpenData(FolderId, selection, null, SearchData);
		}

		public override bool IsSame(BaseOpenData otherData)
		{
			var o = otherData as ProcoreOpenData;
			// FolderId is compared as a nullable, so two root openings (both null) count as the
			// same folder.
			return o != null && o.FolderId == FolderId && base.IsSame(otherData);
		}

		public override void LoadIn(IMainGalleryItemsLoader loader)
		{
			// The path source is reused when it already is a Procore one. It is stored back so the
			// breadcrumb follows this load.
			var path = PathSource as ProcorePathSource ?? new ProcorePathSource();
			PathSource = path;
			loader.HandleLoadingStarted(path);
			var folderLoader = new ProcoreFolderLoader(FolderId);
			folderLoader.OnError += result =>
			{
				// The path is marked failed before the error is reported, so the breadcrumb shows
				// the error indicator.
				path.SetError();
				loader.HandleLoadError(GalleryTexts.GetErrorText(result), GalleryTexts.GetErrorActionText(result));
			};
			folderLoader.OnSuccess += (folder, offline) =>
			{
				path.SetFolder(folder);
				var items = new List<IMainGalleryItemModel>();
				// Subfolders are listed before files. Null entries and names the search rejects
				// are skipped; with no search, every entry is listed.
				if (folder.folders != null)
					foreach (var sub in folder.folders)
						if (sub != null && (SearchData == null || SearchData.Matches(sub.name)))
							items.Add(new ProcoreItemModel(sub, folder));
				if (folder.files != null)
					foreach (var file in folder.files)
						if (file != null && (SearchData == null || SearchData.Matches(file.name)))
							items.Add(new ProcoreItemModel(file, folder));
				// Each item keeps the loaded folder as its parent, which OpenContainingFolder
				// needs.
				loader.HandleItemsLoaded(items, folder.name, offline, false);
			};
			folderLoader.Load();
		}
	}

	/// <summary>Path of a Procore folder: home, the project's documents root, the folders down to it (parents loaded one by one).</summary>
	public class ProcorePathSource : PathSource
	{
		Procore.Folder folder;
		ProcorePathLoader pathLoader;
		bool failed;
		bool done;

		public void SetFolder(Procore.Folder folder)
		{
			this.folder = folder;
			// Both flags are reset so that a newly set folder shows the loading indicator again.
			failed = false;
			done = false;
			pathLoader?.Clear();
			pathLoader = new ProcorePathLoader(folder);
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

		public override void FillPath(IPBElementsBuilder builder)
		{
			builder.SetHome(new HomeElement());
			// An error replaces the loading indicator; the folder elements below are still added.
			if (failed)
				builder.SetError(new ErrorLoadingIndicatorElement());
			else if (!done)
				builder.SetLoading(new LoadingIndicatorElement());
			if (folder == null)
				return;
			var path = pathLoader != null ? new List<Procore.Folder>(pathLoader.PathToTargetFolder) : new List<Procore.Folder>();
			// A folder without parent_id is the project root, so it becomes the root element and
			// no parents are listed.
			if (!folder.parent_id.HasValue)
			{
				builder.SetZenrovexRoot(new ProcoreRootElement(ProcoreHelper.ProcoreProjectTitle, folder));
				return;
			}
			int first = 0;
			// path[0] becomes the root element only once the loader is done. Before that, the
			// parents found so far show as plain folders. Example: with path [R, A] loaded and
			// folder B, the breadcrumb is home, R (root), A, B.
			if (done && path.Count > 0)
			{
				builder.SetZenrovexRoot(new ProcoreRootElement(ProcoreHelper.ProcoreProjectTitle, path[0]));
				first = 1;
			}
			for (int i = first; i < path.Count; i++)
				builder.AddFolder(new ProcoreFolderElement(path[i]));
			builder.AddFolder(new ProcoreFolderElement(folder));
		}
	}

	/// <summary>A file or folder of Procore's documents in the gallery.</summary>
	public class ProcoreItemModel : GalleryItemModel
	{
		readonly Procore.Folder folder;
		readonly Procore.Folder parent;

		public ProcoreItemModel(Procore.Folder folder, Procore.Folder parent)
			: base(ralveto.Project.ZENROVEXLink.ProviderProcore, folder.id.ToString(), folder.name, true, null, null)
		{
			this.folder = folder;
			this.parent = parent;
		}

		/// <summary>
		/// A file item keeps no folder, so GetFolderOpenData gives null for it.
		/// </summary>
		public ProcoreItemModel(Procore.File file, Procore.Folder parent)
			: base(ralveto.Project.ZENROVEXLink.ProviderProcore, file.id.ToString(), file.name, false, null, null)
		{
			this.parent = parent;
		}

		/// <summary>Procore's files are not kept offline by the viewer.</summary>
		public override bool IsAvailableOffline => false;
		public override bool CanBeAvailableOffline => false;

		public override string WebUrl => null;

		/// <summary>Not offered (CanBeAvailableOffline is false); asking for it is a caller's error.</summary>
		public override void SetAvailableOffline(bool value)
		{
			// Passing false is accepted and does nothing.
			if (value)
				throw new NotSupportedException("Procore items are not kept offline");
		}

		public override BaseOpenData GetFolderOpenData()
		{
			return folder != null ? ProcoreOpenData.GetForFolder(folder) : null;
		}

		public override void OpenContainingFolder()
		{
			if (parent != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(ProcoreOpenData.GetForFolder(parent, Id.nn));
		}
	}
}
