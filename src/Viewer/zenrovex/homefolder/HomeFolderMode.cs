/*
 * Runs the gallery's home folder page. ShowIn hands the mode to the screen, and Activate binds it
 * to a view by subscribing to the view's open, refresh and history events and to the history's
 * change event. Each refresh rebuilds the shortcut list from every connected service, then shows
 * it with the opener's item preselected, or shows the empty state. Choosing a shortcut passes its
 * open data to the main gallery, and Dispose reverses Activate.
 */
using System;
using System.Collections.Generic;
using aux;
using zenrovex.maingallery;
using zenrovex.multioperations;
using zenrovex.navhistory;

namespace zenrovex.homefolder
{
	/// <summary>What the home folder opens with: the shortcut to select, if any.</summary>
	public class HomeOpenData
	{
		public IHomeFolderItemModel ItemToSelect { get; }

		public HomeOpenData(IHomeFolderItemModel itemToSelect)
		{
			ItemToSelect = itemToSelect;
		}
	}

	/// <summary>
	/// The gallery's start page: the shortcuts (connected folders and projects) of every connected
	/// service. Opening one shows it in the main gallery and adds it to the history.
	/// </summary>
	public class HomeFolderMode : IZenrovexGalleryMode
	{
		readonly INavHistory navHistory;
		readonly MultiOperationsController multiOperations;
		readonly HomeOpenData openData;
		HomeFolderModeView view;
		readonly List<IHomeFolderItemModel> items = new List<IHomeFolderItemModel>();

		public HomeFolderMode(INavHistory navHistory, MultiOperationsController multiOperations, HomeOpenData openData)
		{
			this.navHistory = navHistory;
			this.multiOperations = multiOperations;
			this.openData = openData;
		}

		public bool IsPersistent => true;

		public void ShowIn(ZenrovexGalleryUI ui)
		{
			ui.ShowMode(this);
		}

		/// <summary>Called by the screen with its home folder view.</summary>
		public void Activate(HomeFolderModeView view)
		{
			// Detaches from any previously bound view first, so a second Activate leaves no
			// handlers on the old view and does not subscribe twice to navHistory.OnChanged.
			Unsubscribe();
			this.view = view;
			view.OnOpenItemRequested += HandleOpenItemRequested;
			view.OnRefreshRequested += Refresh;
			// Method-group delegates on the same instance compare equal, which is what lets
			// Unsubscribe remove these with -=.
			view.OnHistoryGoBackRequested += navHistory.GoBack;
			view.OnHistoryGoForwardRequested += navHistory.GoForward;
			navHistory.OnChanged += RefreshHistoryButtons;
			RefreshHistoryButtons();
			Refresh();
		}

		void Refresh()
		{
			// Cleared before refilling so shortcuts are not duplicated; the list is rebuilt even
			// when no view is bound.
			items.Clear();
			foreach (var zenrovex in ZenrovexHelper.CDEs)
				zenrovex.nn.GetGalleryHomeFolderShortcuts(items);
			if (view == null)
				return;
			if (items.Count == 0)
				view.ShowEmpty();
			else
				view.ShowItems(items, openData != null ? openData.ItemToSelect : null);
		}

		void RefreshHistoryButtons()
		{
			if (view != null)
				view.SetNavHistoryAvailability(navHistory.CanGoBack, navHistory.CanGoForward);
		}

		void HandleOpenItemRequested(IHomeFolderItemModel item)
		{
			var data = item.GetOpenData();
			// Null open data means the shortcut cannot be opened now, so the request is ignored.
			if (data != null)
				LSingleton<Gallery>.Instance.ShowMainGallery(data);
		}

		void Unsubscribe()
		{
			if (view == null)
				return;
			view.OnOpenItemRequested -= HandleOpenItemRequested;
			view.OnRefreshRequested -= Refresh;
			view.OnHistoryGoBackRequested -= navHistory.GoBack;
			view.OnHistoryGoForwardRequested -= navHistory.GoForward;
			navHistory.OnChanged -= RefreshHistoryButtons;
		}

		public void Dispose()
		{
			Unsubscribe();
			if (view != null)
				view.Hide();
			// With view null, later Refresh and RefreshHistoryButtons calls skip the view, and a
			// second Dispose hides nothing.
			view = null;
			items.Clear();
		}
	}
}
