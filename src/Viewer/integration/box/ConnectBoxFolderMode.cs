/*
 * Drives the folder picker used to connect a project to a Box folder. It listens to the view's
 * events, loads folders one level at a time, and sends the connect request for the chosen folder.
 * Activate stores the view, subscribes and, after a login check, loads the root; Clear cancels
 * outstanding work, hides the view and drops it. Opening, refreshing and connecting each repeat
 * the login check and show the not-logged-in text on failure. At most one BoxFolderLoader and one
 * ConnectBoxFolderRequest are held at a time, and starting a new one disposes or cancels the
 * previous one. OnHideNeeded tells the owner to close after a successful connect or a cancel.
 */
using System;
using System.Collections.Generic;

using amazon.lib;
using static amazon.lib.Box;

using aux;
using loader;
using application.logic;
using zenrovex.util;

using messagesqueue;

namespace integration.box
{
	public class ConnectBoxFolderMode
	{
		public event Action OnHideNeeded;
		
		private ConnectBoxFolderModeView view;
		private ConnectBoxFolderRequest connectRequest;
		
		private BoxFolderLoader folderLoader;
		/// <summary>
		/// The folder whose load last succeeded. Refresh reopens it, and it stays null until the
		/// first successful load.
		/// </summary>
		private ConnectBoxFolderItemModel currentFolder;
		

		public void Activate(ConnectBoxFolderModeView view)
		{
			this.view = view;
			
			SubscribeToView();
			
			// Clears the breadcrumb trail before anything loads.
			view.SetTreeTraceFolder(null);
			
			view.SetConnectionProgressVisible(false);

			view.ShowLoadingFolders();

			Action<bool> onTryLogin = (bool isLoggedIn) =>
			{
				if (isLoggedIn)
				{
					StartLoadingRootFolder();
				}
				else
				{
					view.ShowError(BoxHelper.NotLoggedInText);
				}
			};
			Singleton<IntegrationLoginWindow>.Instance.LoginToBox(onTryLogin, false);
		}

		public void Clear()
		{
			TryRemoveFolderLoader();

			TryRemoveConnectRequest();
			
			view.SetConnectionProgressVisible(false);
			view.Hide();
			UnsubscribeFromView();
			view = null;
		}






		/// <summary>
		/// Keeps only the entries that CheckIsFolder accepts, so files are not listed. A folder
		/// holding only files yields an empty list, which is passed to ShowFolders.
		/// </summary>
		private List<ConnectBoxFolderItemModel> GetFolderModels(Folder folder)
		{
			List<ConnectBoxFolderItemModel> folderListModel = new List<ConnectBoxFolderItemModel>();

			foreach (var item in folder.item_collection.entries)
			{
				if (BoxHelper.CheckIsFolder(item))
				{
					var itemModel = new ConnectBoxFolderItemModel(item);

					folderListModel.Add(itemModel);
				}
			}

			return folderListModel;
		}
		
		
		

		private void SubscribeToView()
		{
			view.OnOpenRootRequested += HandleOpenRootRequested;
			view.OnConnectFolderRequested += HandleConnectFolderRequested;
			
			view.OnOpenFolderRequested += HandleOpenFolderRequested;
			
			view.OnCancelRequested += HandleCancelRequested;
			view.OnRefreshRequested += HandleRefreshRequested;
		}
		
		private void UnsubscribeFromView()
		{
			view.OnOpenRootRequested -= HandleOpenRootRequested;
			view.OnConnectFolderRequested -= HandleConnectFolderRequested;
			
			view.OnOpenFolderRequested -= HandleOpenFolderRequested;
			
			view.OnCancelRequested -= HandleCancelRequested;
			view.OnRefreshRequested -= HandleRefreshRequested;
		}






		private void StartLoadingRootFolder()
		{
			// The root is loaded through this fixed id string.
			var folderId = "0";
			StartLoadingFolder(folderId);
		}

		private void StartLoadingFolder(string folderId)
		{
			// Any loader still running is unhooked and disposed first, so only the newest
			// request's results reach the handlers.
			TryRemoveFolderLoader();

			folderLoader = new BoxFolderLoader(folderId);
			folderLoader.OnError += HandleFolderLoadError;
			folderLoader.OnSuccess += HandleFolderLoaded;
			folderLoader.Load();
		}








		private void TryRemoveFolderLoader()
		{
			if (folderLoader != null)
			{
				folderLoader.OnError -= HandleFolderLoadError;
				folderLoader.OnSuccess -= HandleFolderLoaded;
				folderLoader.Dispose();
				folderLoader = null;
			}
		}

		private void HandleFolderLoaded(Folder folder, bool isOffline)
		{
			// A result flagged as offline is handled the same way as a load failure.
			if (isOffline)
			{
				HandleFolderLoadError();
				return;
			}

			
			currentFolder = new ConnectBoxFolderItemModel(folder);

			
			// The null check comes first, so entries is never read from a null collection. A null
			// collection or zero entries shows the empty state.
			if (folder.item_collection == null || folder.item_collection.entries.Count == 0)
			{
				view.ShowEmpty();
			}
			else
			{
				var foldersList = GetFolderModels(folder);
				view.ShowFolders(foldersList);
			}

			view.SetTreeTraceFolder(currentFolder);

			// The loader is dropped once it has reported.
			TryRemoveFolderLoader();
		}



		/// <summary>
		/// Adapter for the error event; the result details are discarded and only the generic
		/// failure text is shown.
		/// </summary>
		private void HandleFolderLoadError(ResultInfo result)
		{
			HandleFolderLoadError();
		}

		private void HandleFolderLoadError()
		{
			view.ShowError(UserText.FailedToLoadBoxFoldersList);
			TryRemoveFolderLoader();
		}








		private void HandleOpenRootRequested()
		{
			Action<bool> onTryLogin = (bool isLoggedIn) =>
			{
				if (isLoggedIn)
				{
					view.ShowLoadingFolders();
					StartLoadingRootFolder();
				}
				else
				{
					view.ShowError(BoxHelper.NotLoggedInText);
				}
			};
			Singleton<IntegrationLoginWindow>.Instance.LoginToBox(onTryLogin, false);
		}

		private void HandleOpenFolderRequested(ItemShort folder)
		{
			Action<bool> onTryLogin = (bool isLoggedIn) =>
			{
				if (isLoggedIn)
				{
					view.ShowLoadingFolders();
					StartLoadingFolder(folder.id);
				}
				else
				{
					view.ShowError(BoxHelper.NotLoggedInText);
				}
			};
			Singleton<IntegrationLoginWindow>.Instance.LoginToBox(onTryLogin, false);
		}






		private void HandleConnectFolderRequested(ItemShort folder)
		{
			Action<bool> onTryLogin = (bool isLoggedIn) =>
			{
				if (isLoggedIn)
				{
					connectRequest = new ConnectBoxFolderRequest(folder, HandleShortcutCreated, HandleShortcutCreationError);
					connectRequest.Call();
					
					view.SetConnectionProgressVisible(true);
				}
				else
				{
					view.ShowError(BoxHelper.NotLoggedInText);
				}
			};

			// Any earlier connect request is cancelled before the login check. Cancel only clears
			// its callbacks, so a late failure from that request goes to the message queue instead
			// of this screen.
			TryRemoveConnectRequest();
			Singleton<IntegrationLoginWindow>.Instance.LoginToBox(onTryLogin, false);
		}

		private void TryRemoveConnectRequest()
		{
			if (connectRequest != null)
			{
				connectRequest.Cancel();
				connectRequest = null;
			}
		}







		/// <summary>
		/// On success, hides the progress indicator and asks the owner to close the screen.
		/// </summary>
		private void HandleShortcutCreated()
		{
			view.SetConnectionProgressVisible(false);

			OnHideNeeded?.Invoke();
		}

		/// <summary>
		/// On failure, the picker stays open and the formatted message is shown in a popup.
		/// </summary>
		private void HandleShortcutCreationError(string errorStr)
		{
			view.SetConnectionProgressVisible(false);

			MessageBoxPopup.Instance.ShowError(errorStr);
		}









		private void HandleCancelRequested()
		{
			OnHideNeeded?.Invoke();
		}

		private void HandleRefreshRequested()
		{
			// Refresh reuses the open-folder path with the current folder's item, so it also
			// repeats the login check. Before any successful load it does nothing.
			if (currentFolder != null)
			{
				HandleOpenFolderRequested(currentFolder.Item);
			}
		}

	}
}
