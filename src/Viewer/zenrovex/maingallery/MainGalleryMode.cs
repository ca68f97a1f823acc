/*
 * Controller of the main gallery for one BaseOpenData. Activate attaches it to a view, detaching
 * from any earlier view, and starts Load. Each Load increases a generation counter and passes
 * LoadIn a GenerationLoader. That loader forwards replies only while its generation is the latest,
 * the mode is not disposed and a view is attached, so replies from an older load are ignored.
 * Replies build a table presenter or show an empty or error state. View requests become navigation
 * through Gallery, multi-operation calls or item actions, and opening an item first records it as
 * the selection of the current history entry.
 */
using System;
using System.Collections.Generic;
using aux;
using zenrovex.multioperations;
using zenrovex.navhistory;
using zenrovex.treetrace;

namespace zenrovex.maingallery
{
	/// <summary>
	/// The main gallery showing one open data (a folder or a search in it): loads it into the view,
	/// turns the view's requests into navigation (history), multi-operations and item actions. A
	/// newer load makes the replies of an older one void.
	/// </summary>
	public class MainGalleryMode : IZenrovexGalleryMode, IMainGalleryItemsLoader, IPathSourceProvider, ITreeTraceElementOpener
	{
		readonly INavHistory navHistory;
		readonly MultiOperationsController multiOperations;
		/// <summary>
		/// This is replaced by RememberSelection, so it can differ from the data the mode was
		/// created with.
		/// </summary>
		BaseOpenData openData;
		MainGalleryModeView view;
		readonly TableHeaderPresenter header = new TableHeaderPresenter();
		MainGalleryTablePresenter table;
		PathSource pathSource;
		/// <summary>
		/// Counts loads. A GenerationLoader forwards only while its number equals this.
		/// </summary>
		int loadGeneration;
		bool disposed;

		public MainGalleryMode(INavHistory navHistory, MultiOperationsController multiOperations, BaseOpenData openData)
		{
			this.navHistory = navHistory;
			this.multiOperations = multiOperations;
			this.openData = openData;
		}

		public BaseOpenData OpenData => openData;

		public bool IsPersistent => true;

		public void ShowIn(ZenrovexGalleryUI ui)
		{
			ui.ShowMode(this);
		}

		/// <summary>Called by the screen with its main gallery view.</summary>
		public void Activate(MainGalleryModeView view)
		{
			// Handlers are removed from the previous view before switching, so no view raises into
			// this mode twice.
			Unsubscribe();
			this.view = view;
			Subscribe();
			view.SetSearchData(openData.SearchData);
			view.SetTreeTraceDataProvider(this);
			RefreshHistoryButtons();
			Load();
		}

		void Load()
		{
			if (view == null)
				return;
			// For example, after a refresh the counter goes from 1 to 2, and a late reply to
			// loader 1 is then dropped.
			var generation = ++loadGeneration;
			// The old table is discarded at once, so a new table exists only after items arrive.
			table = null;
			view.ShowLoading(header);
			openData.LoadIn(new GenerationLoader(this, generation));
			// Refreshes the multi-operation bar straight away, while there is no table.
			HandleMultiOperationsChanged();
		}

		#region IMainGalleryItemsLoader

		/// <summary>Forwards to the mode only while its load is the latest one.</summary>
		sealed class GenerationLoader : IMainGalleryItemsLoader
		{
			readonly MainGalleryMode mode;
			readonly int generation;

			public GenerationLoader(MainGalleryMode mode, int generation)
			{
				this.mode = mode;
				this.generation = generation;
			}

			/// <summary>
			/// All three conditions are needed: a reply after Dispose, after a newer Load or
			/// without a view would otherwise reach a null or outdated view.
			/// </summary>
			bool IsCurrent => !mode.disposed && mode.loadGeneration == generation && mode.view != null;

			public void HandleLoadingStarted(PathSource pathSource)
			{
				if (IsCurrent)
					mode.HandleLoadingStarted(pathSource);
			}

			public void HandleItemsLoaded(List<IMainGalleryItemModel> items, string folderName, bool isOffline, bool isWaitingForAdditionalData)
			{
				if (IsCurrent)
					mode.HandleItemsLoaded(items, folderName, isOffline, isWaitingForAdditionalData);
			}

			public void HandleLoadError(string errorText, string errorActionText = null)
			{
				if (IsCurrent)
					mode.HandleLoadError(errorText, errorActionText);
			}
		}

		public void HandleLoadingStarted(PathSource pathSource)
		{
			// When the open data reports no path source, the open data's own is used.
			this.pathSource = pathSource ?? openData.PathSource;
			view.SetTreeTraceDataProvider(this);
		}

		public void HandleItemsLoaded(List<IMainGalleryItemModel> items, string folderName, bool isOffline, bool isWaitingForAdditionalData)
		{
			view.SetOffline(isOffline);
			view.SetSecondaryContextData(folderName, isWaitingForAdditionalData);
			// Both null and an empty list show the empty state.
			if (items == null || items.Count == 0)
			{
				table = null;
				view.ShowEmpty(header);
				return;
			}
			table = new MainGalleryTablePresenter(items, header);
			view.ShowItems(header, table);
			// A subfolder search calls this once per subfolder, so the item is selected again
			// after each report.
			if (openData.ItemToSelect != null)
				view.TrySelectItemById(NN<IMainGalleryItemId>.TryCreate(openData.ItemToSelect).Value);
			HandleMultiOperationsChanged();
		}

		public void HandleLoadError(string errorText, string errorActionText = null)
		{
			table = null;
			view.ShowError(header, errorText, errorActionText);
		}

		#endregion

		public PathSource GetOwnPathSource()
		{
			return pathSource ?? openData.PathSource;
		}

		void Subscribe()
		{
			view.OnBeginSearchRequested += HandleBeginSearch;
			view.OnClearSearchResultsRequested += HandleClearSearch;
			view.OnChangeSingleItemAvailableOfflineRequested += HandleChangeAvailableOffline;
			// The handlers on multiOperations and navHistory are plain method groups, which
			// compare equal in Unsubscribe, so the pairs cancel exactly.
			view.OnApplyCurrentMultiOpRequested += multiOperations.Apply;
			view.OnCancelCurrentMultiOpRequested += multiOperations.Cancel;
			view.OnExportMultiOpRequested += HandleExportToggle;
			view.OnMAOMultiOpRequested += HandleMAOToggle;
			view.OnToSheetMultiOpRequested += HandleToSheetToggle;
			view.OnMultiSelectItemsRequested += multiOperations.Select;
			// The error action and refresh both run a full new load.
			view.OnErrorActionRequested += Load;
			view.OnRefreshRequested += Load;
			view.OnHistoryGoBackRequested += navHistory.GoBack;
			view.OnHistoryGoForwardRequested += navHistory.GoForward;
			view.OnOpenItemRequested += HandleOpenItem;
			view.OnOpenAsDoc += HandleOpenAsDoc;
			view.OnOpenFileFolder += HandleOpenFileFolder;
			view.OnOpenItemWithSpecificRevisionRequested += HandleOpenItemWithRevision;
			view.OnOpenTreeTraceItemRequested += HandleOpenTreeTraceItem;
			navHistory.OnChanged += RefreshHistoryButtons;
			multiOperations.OnChanged += HandleMultiOperationsChanged;
		}

		void Unsubscribe()
		{
			// With no view, Subscribe has never run, so there is nothing to remove.
			if (view == null)
				return;
			view.OnBeginSearchRequested -= HandleBeginSearch;
			view.OnClearSearchResultsRequested -= HandleClearSearch;
			view.OnChangeSingleItemAvailableOfflineRequested -= HandleChangeAvailableOffline;
			view.OnApplyCurrentMultiOpRequested -= multiOperations.Apply;
			view.OnCancelCurrentMultiOpRequested -= multiOperations.Cancel;
			view.OnExportMultiOpRequested -= HandleExportToggle;
			view.OnMAOMultiOpRequested -= HandleMAOToggle;
			view.OnToSheetMultiOpRequested -= HandleToSheetToggle;
			view.OnMultiSelectItemsRequested -= multiOperations.Select;
			view.OnErrorActionRequested -= Load;
			view.OnRefreshRequested -= Load;
			view.OnHistoryGoBackRequested -= navHistory.GoBack;
			view.OnHistoryGoForwardRequested -= navHistory.GoForward;
			view.OnOpenItemRequested -= HandleOpenItem;
			view.OnOpenAsDoc -= HandleOpenAsDoc;
			view.OnOpenFileFolder -= HandleOpenFileFolder;
			view.OnOpenItemWithSpecificRevisionRequested -= HandleOpenItemWithRevision;
			view.OnOpenTreeTraceItemRequested -= HandleOpenTreeTraceItem;
			navHistory.OnChanged -= RefreshHistoryButtons;
			multiOperations.OnChanged -= HandleMultiOperationsChanged;
		}

		void RefreshHistoryButtons()
		{
			if (view != null)
				view.SetNavHistoryAvailability(navHistory.CanGoBack, navHistory.CanGoForward);
		}

		void HandleMultiOperationsChanged()
		{
			if (view == null)
				return;
			var type = multiOperations.Current;
			// The second argument is true when nothing is selected.
			view.RefreshMultiOperations(type, multiOperations.Selected.Count == 0, multiOperations.GetSelectionText(), multiOperations);
		}

		void HandleExportToggle() { multiOperations.Toggle(MultiOperationType.Export); }
		void HandleMAOToggle() { multiOperations.Toggle(MultiOperationType.MAO); }
		void HandleToSheetToggle() { multiOperations.Toggle(MultiOperationType.To2D); }

		/// <summary>A search is a new place: it goes through the gallery into the history.</summary>
		void HandleBeginSearch(SearchParams searchParams)
		{
			// A null search or empty text is treated as clearing the search.
			if (searchParams == null || string.IsNullOrEmpty(searchParams.valueStr))
			{
				HandleClearSearch();
				return;
			}
			LSingleton<Gallery>.Instance.ShowMainGallery(openData.CloneWithSearch(searchParams));
		}

		void HandleClearSearch()
		{
			// Nothing happens when no search is active, so no duplicate history entry is made.
			if (openData.SearchData != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(openData.CloneWithSearch(null));
		}

		void HandleChangeAvailableOffline(IMainGalleryItemModel item, bool value)
		{
			if (!item.CanBeAvailableOffline)
				return;
			item.SetAvailableOffline(value);
			// The view may be null after Dispose.
			view?.RefreshSingleItemByData(item);
		}

		void HandleOpenItem(NN<IMainGalleryItemModel> item)
		{
			// A folder opens through Gallery, which makes a new place in the history. A file
			// instead records the selection and then opens, with a null revision meaning the last
			// one.
			if (item.nn.IsFolder)
			{
				var data = item.nn.GetFolderOpenData();
				if (data != null)
					LSingleton<Gallery>.Instance.ShowMainGallery(data);
			}
			else
			{
				RememberSelection(item.nn);
				item.nn.OpenFile(null);
			}
		}

		void HandleOpenItemWithRevision(NN<IMainGalleryItemModel> item, NN<IRevisionItem> revision)
		{
			RememberSelection(item.nn);
			item.nn.OpenFile(revision.nn);
		}

		void HandleOpenAsDoc(NN<IMainGalleryItemModel> item)
		{
			RememberSelection(item.nn);
			item.nn.OpenAsDocument();
		}

		void HandleOpenFileFolder(NN<IMainGalleryItemModel> item)
		{
			item.nn.OpenContainingFolder();
		}

		/// <summary>Coming back to this place selects the item opened from it.</summary>
		void RememberSelection(IMainGalleryItemModel item)
		{
			// The open data is replaced so that a later reload and the current history entry both
			// select this item.
			openData = openData.CloneWithSelection(item.Id.nn);
			navHistory.ReplaceCurrent(new MainGalleryNavHistoryElement(openData));
		}

		void HandleOpenTreeTraceItem(ITreeTraceElement element)
		{
			element.OpenIn(this);
		}

		#region ITreeTraceElementOpener

		public void Open(HomeElement homeElement)
		{
			LSingleton<Gallery>.Instance.ShowHomeFolder(new homefolder.HomeOpenData(null));
		}

		public void Open(BoxRootElement element)
		{
			// Without a root item, the Box root folder id is used. The current Box shortcut
			// carries over, and it is null when the shown data is not Box data.
			LSingleton<Gallery>.Instance.ShowMainGallery(BoxOpenData.GetForFolder(element.RootItem != null ? element.RootItem.id : treetrace.ConnectBoxPathBuilder.RootFolderId, (openData as BoxOpenData)?.Shortcut));
		}

		public void Open(BoxFolderElement element)
		{
			if (element.FolderItem != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(BoxOpenData.GetForFolder(element.FolderItem.id, (openData as BoxOpenData)?.Shortcut));
		}

		public void Open(ProcoreRootElement element)
		{
			if (element.RootFolder != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(ProcoreOpenData.GetForFolder(element.RootFolder));
		}

		public void Open(ProcoreFolderElement element)
		{
			if (element.Folder != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(ProcoreOpenData.GetForFolder(element.Folder));
		}

		public void Open(ForgeRootElement forgeRootElement)
		{
			if (forgeRootElement.TopFolder != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(ForgeOpenData.GetForFolder(forgeRootElement.TopFolder.id));
		}

		public void Open(ForgeFolderElement forgeFolderElement)
		{
			if (forgeFolderElement.Folder != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(ForgeOpenData.GetForFolder(forgeFolderElement.Folder.id));
		}

		#endregion

		public void Dispose()
		{
			// This is set first, so replies still pending are dropped even before the view is
			// detached.
			disposed = true;
			Unsubscribe();
			if (view != null)
			{
				// The view gives up its breadcrumb provider before it hides, so it keeps no
				// reference to this mode.
				view.SetTreeTraceDataProvider(null);
				view.Hide();
			}
			view = null;
			table = null;
		}
	}
}
