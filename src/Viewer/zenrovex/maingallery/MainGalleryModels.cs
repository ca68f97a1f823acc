using System;
using System.Collections.Generic;
using input2;
using zenrovex.multioperations;
using zenrovex.treetrace;

namespace zenrovex.maingallery
{
	/// <summary>Identity of a gallery item (a file or folder of a service), used to select it again after a reload.</summary>
	public interface IMainGalleryItemId
	{
		bool IsSame(IMainGalleryItemId other);
	}

	/// <summary>An id made of the service name and the item's id there.</summary>
	public sealed class MainGalleryItemId : IMainGalleryItemId
	{
		public string Provider { get; }
		public string Id { get; }

		public MainGalleryItemId(string provider, string id)
		{
			Provider = provider;
			Id = id;
		}

		public bool IsSame(IMainGalleryItemId other)
		{
			var o = other as MainGalleryItemId;
			return o != null && string.Equals(Provider, o.Provider, StringComparison.OrdinalIgnoreCase) && Id == o.Id;
		}
	}

	/// <summary>One row of the main gallery: a file or folder of a connected service.</summary>
	public interface IMainGalleryItemModel
	{
		NN<IMainGalleryItemId> Id { get; }
		string Title { get; }
		bool IsFolder { get; }
		DateTime? ModifiedDate { get; }
		/// <summary>Bytes; null for folders or when unknown.</summary>
		long? Size { get; }
		/// <summary>Whether the item is kept available offline (MAO).</summary>
		bool IsAvailableOffline { get; }
		/// <summary>Whether the service lets the viewer keep the item offline.</summary>
		bool CanBeAvailableOffline { get; }
		/// <summary>Link to the item in the service's web app; null when it has none.</summary>
		string WebUrl { get; }

		/// <summary>Keeps the item (a folder: its files) available offline, or stops doing so.</summary>
		void SetAvailableOffline(bool value);

		/// <summary>The link an issue keeps to this file; null for folders.</summary>
		ZenrovexFileLink? TryGetFileLink();

		/// <summary>What opening a folder shows in the gallery; null for files.</summary>
		BaseOpenData GetFolderOpenData();

		/// <summary>Opens a file in the viewer, at the given revision or the last one.</summary>
		void OpenFile(IRevisionItem revision);

		/// <summary>Opens the file as a document (sheet) rather than by its own kind.</summary>
		void OpenAsDocument();

		/// <summary>Shows the folder holding the item (e.g. from a search over subfolders).</summary>
		void OpenContainingFolder();

		/// <summary>The breadcrumb element standing for this item as the selected one.</summary>
		ElementWithTitle Convert(TreeTraceItemConverter converter);

		/// <summary>Path to the item; the provider's own path when the item lies in the shown folder.</summary>
		PathSource GetPathSource(IPathSourceProvider provider);
	}

	/// <summary>Turns gallery items into the breadcrumb element shown for the selected item.</summary>
	public class TreeTraceItemConverter
	{
		public ElementWithTitle Convert(IMainGalleryItemModel item)
		{
			if (item == null)
				return null;
			return new SelectedItemElement(item.Title, item.IsFolder);
		}
	}

	/// <summary>What the user searches for: a text, in the shown folder or also in its subfolders.</summary>
	public class SearchParams
	{
		public string valueStr;
		public bool includeSubfolders;

		/// <summary>Two searches are the same when both are absent, or text and scope are equal.</summary>
		public static bool IsSame(SearchParams a, SearchParams b)
		{
			if (a == null || b == null)
				return a == null && b == null;
			return a.valueStr == b.valueStr && a.includeSubfolders == b.includeSubfolders;
		}

		/// <summary>Whether a title matches the text (case-insensitive part of it; an empty text matches all).</summary>
		public bool Matches(string title)
		{
			if (string.IsNullOrEmpty(valueStr))
				return true;
			return title != null && title.IndexOf(valueStr, StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}

	/// <summary>
	/// Where the path of the breadcrumb comes from. FillPath hands the parts known now to the builder;
	/// OnChanged tells that more of the path arrived (e.g. a parent folder loaded).
	/// </summary>
	public abstract class PathSource
	{
		public event Action OnChanged;

		public abstract void FillPath(IPBElementsBuilder builder);

		public void ShowIn(ITreeTraceController controller)
		{
			controller.ShowPathFromSource(this);
		}

		protected void RaiseChanged()
		{
			OnChanged?.Invoke();
		}
	}

	/// <summary>A path known at once: the elements given, in order.</summary>
	public class FixedPathSource : PathSource
	{
		readonly Action<IPBElementsBuilder> fill;

		public FixedPathSource(Action<IPBElementsBuilder> fill)
		{
			this.fill = fill;
		}

		public override void FillPath(IPBElementsBuilder builder)
		{
			builder.SetHome(new HomeElement());
			fill?.Invoke(builder);
		}
	}

	/// <summary>The path of what the gallery shows (the open folder or the search's scope).</summary>
	public interface IPathSourceProvider
	{
		PathSource GetOwnPathSource();
	}

	/// <summary>
	/// Receives what an open data loads (BaseOpenData.LoadIn): first the start, then items (more may
	/// follow while isWaitingForAdditionalData) or an error.
	/// </summary>
	public interface IMainGalleryItemsLoader
	{
		void HandleLoadingStarted(PathSource pathSource);
		void HandleItemsLoaded(List<IMainGalleryItemModel> items, string folderName, bool isOffline, bool isWaitingForAdditionalData);
		void HandleLoadError(string errorText, string errorActionText = null);
	}

	/// <summary>The number of items selected for a multi-operation out of those that can be.</summary>
	public class MultiSelectItemCount
	{
		public int Selected { get; }
		public int Selectable { get; }

		public MultiSelectItemCount() : this(0, 0) { }

		public MultiSelectItemCount(int selected, int selectable)
		{
			Selected = selected;
			Selectable = selectable;
		}

		public bool IsNone => Selected == 0;
		public bool IsAll => Selectable > 0 && Selected == Selectable;
	}

	/// <summary>The prefabs the table view offers its presenter.</summary>
	public interface IMainGalleryTablePrefabs
	{
		MainGalleryTableRow RowPrefab { get; }
	}

	/// <summary>The table of the main gallery: rows, selection, sorting and multi-operation marks.</summary>
	public interface IMainGalleryTablePresenter : IConsumer
	{
		IMainGalleryItemModel SelectedItem { get; }
		int ItemsCount { get; }

		event Action<List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;
		event Action OnOpenSelectedItemRequested;
		event Action OnSelectedItemChanged;
		event Action OnItemsCountChanged;

		void SetView(MainGalleryTableView view);
		void TryRefreshSingleItemByData(IMainGalleryItemModel model);
		MultiSelectItemCount RefreshMultiOperations(MultiOperationType opType, IMultiOperationSelectionChecker checker);
		void ReSortPresenters();
		void ToggleCommonMultiSelectionState();
		void TrySelectItemById(NN<IMainGalleryItemId> id);
	}
}
