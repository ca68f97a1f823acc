/*
 * Screen for browsing Box folders and picking one to connect. It renders folder models as
 * presenters in a grouped list, tracks the current folder for the breadcrumb trail and the
 * selected folder for the connect button, and raises events that the controlling mode handles.
 * ShowLoadingFolders, ShowError, ShowEmpty and ShowFolders each call Clear first and then make the
 * canvas visible. Selection flows from the list's passive selection, through each presenter's
 * OnIsSelectedChanged, into SetSelectedFolder, which unlocks the connect button and updates the
 * trail. Breadcrumb clicks come back through the Open overloads, and Escape reaches the cancel
 * button through this screen's own input queue. Start must run before any Show call, because it
 * creates the list, the presenter list and the trail controller.
 */
using System;
using System.Collections.Generic;

using input2;

using UnityEngine;
using UnityEngine.UI;

using amazon.lib;
using static amazon.lib.Box;

using ui;
using ui5;
using ui6;
using info;
using aux;

using UTGameObject = aux.UTGameObject;
using application.logic;

using ui.groups_list;

using zenrovex;
using zenrovex.treetrace;
using zenrovex.util;

namespace integration.box
{
	public class ConnectBoxFolderModeView : Screen5, IToggleConsumer, ITreeTraceElementOpener
	{
		public event Action OnCancelRequested;
		
		public event Action OnRefreshRequested;
		
		public
		event Action OnOpenRootRequested;

		public event Action<ItemShort> OnOpenFolderRequested;
		
		public event Action<ItemShort> OnConnectFolderRequested;
		
		
		[SerializeField]
		private Canvas canvas;
		
		[Header("Top Toolbar")]
		[SerializeField]
		private ZText topbarLabel;
		[SerializeField]
		private Button refreshBtn;
		[SerializeField]
		private Button connectFolderBtn;
		[SerializeField]
		private Button cancelBtn;
		[SerializeField]
		private GameObject connectingAnimHolder;
		[SerializeField]
		private RawImageAnimation connectingAnim;
		
		[Header("TreeTrace")]
		[SerializeField]
		private TreeTrace treeTrace;
		
		[Header("Search")]
		[SerializeField]
		private SimpleFilterViewImpl5 searchView;
		
		[Header("List")]
		[SerializeField]
		private CustomHeightListBuilder5 listBuilder;
		[SerializeField]
		private ConnectBoxFolderItem itemPrefab;
		[SerializeField]
		private DelimeterView5 delimeterPrefab;

		[Header("No items views")]
		[SerializeField]
		private ZText noItemsLabel;
		[SerializeField]
		private GameObject foldersLoadingAnimHolder;
		[SerializeField]
		private RawImageAnimation foldersLoadingAnim;
		

		/// <summary>
		/// Grouped list widget that lays presenters out through listBuilder and handles their
		/// selection and keyboard input.
		/// </summary>
		private GroupsListGeneric<ConnectBoxFolderItemPresenter> itemsList;
		/// <summary>
		/// Presenters currently shown. The same list object is passed to itemsList on every
		/// FullRefresh and is emptied by Clear.
		/// </summary>
		private List<ConnectBoxFolderItemPresenter> presenters;

		/// <summary>
		/// Folder whose contents are listed; it supplies the trail path.
		/// </summary>
		private ConnectBoxFolderItemModel currentFolder;
		/// <summary>
		/// Folder highlighted in the list, or null. The connect button is passive while this is
		/// null.
		/// </summary>
		private ConnectBoxFolderItemModel selectedFolder;
		private ITreeTraceController ttController;
		
		
		
		protected override void Start()
		{
			base.Start();
			
			InitList();

			InitHotkeys();
			
			presenters = new List<ConnectBoxFolderItemPresenter>();
			
			searchView.OnFilterValueChanged += HandleSearchValueChanged;

			connectFolderBtn.onClick.AddListener(HandleConnectBtnClick);
			cancelBtn.onClick.AddListener(HandleCancelBtnClick);
			refreshBtn.onClick.AddListener(HandleRefreshBtnClick);



			// Trail controller; clicks on its elements go through TtController_OnElementClick to
			// the Open overloads.
			ttController = new TreeTraceController(treeTrace, null);
			
			ttController.OnElementClick += TtController_OnElementClick;
		}
		

		private void InitList()
		{
			// Each pool starts with one instance, one for rows and one for delimiters.
			itemPrefab.CreatePool(1);
			delimeterPrefab.CreatePool(1);

			// The list sorts by NameComparer and builds delimiters with CreateDelimiter;
			// multi-selection operations are switched off.
			itemsList = new GroupsListGeneric<ConnectBoxFolderItemPresenter>(
				listBuilder, CreateDelimiter, null, NameComparer.Instance);
			itemsList.ToggleMultiOpertaions(false);

			itemsList.OnItemsSelectedByEnter += HandleItemsSelectedByEnter;

			itemsList.ReOrder();
		}
		
		
		private IDelimeterInGroup CreateDelimiter()
		{
			return new DelimeterPresenter(delimeterPrefab);
		}
		















		public void SetTreeTraceFolder(ConnectBoxFolderItemModel currentFolder)
		{
			this.currentFolder = currentFolder;
			RefreshTreeTrace();
		}








		/// <summary>
		/// Switches between the connecting state and the selecting state. Connecting means the
		/// animation plays, the label says connecting, the connect button is hidden and refresh is
		/// passive.
		/// </summary>
		public void SetConnectionProgressVisible(bool value)
		{
			if (value)
			{
				connectingAnim.Play();

				topbarLabel.text = UserText.ConnectingProjectToBoxFolder;
			}
			else
			{
				connectingAnim.Stop();

				topbarLabel.text = UserText.SelectFolderToConnectToBox;
			}

			connectingAnimHolder.SetActive(value);

			connectFolderBtn.gameObject.SetActive(!value);

			UIHelper.SetPassive(refreshBtn, value);
		}

		/// <summary>
		/// Clear hides the loading holder and label, so they are turned back on after it.
		/// </summary>
		public void ShowLoadingFolders()
		{
			Clear();
			
			foldersLoadingAnimHolder.SetActive(true);
			noItemsLabel.gameObject.SetActive(true);
			foldersLoadingAnim.Play();
			noItemsLabel.text = UserText.LoadingFoldersList;
			
			SetVisible(true);
		}

		public void ShowError(string message)
		{
			Clear();

			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = message;

			SetVisible(true);
		}

		public void ShowEmpty()
		{
			Clear();

			noItemsLabel.gameObject.SetActive(true);
			noItemsLabel.text = UserText.NoItems;

			SetVisible(true);
		}

		public void ShowFolders(List<ConnectBoxFolderItemModel> homeFolders)
		{
			Clear();

			foreach (var homeProjectData in homeFolders)
			{
				var presenter = new ConnectBoxFolderItemPresenter(homeProjectData, itemPrefab);
				// Each foreach iteration has its own presenter variable, so each lambda refers to
				// its own row.
				presenter.OnClick += () => HandleItemClick(presenter);
				presenter.OnDoubleClick += () => HandleItemDoubleClick(presenter);

				// Only a change to selected is forwarded. Deselection is handled instead by Clear
				// and by search filtering, which reset selectedFolder.
				presenter.OnIsSelectedChanged += () =>
				{
					if (presenter.IsSelected)
					{
						SetSelectedFolder(presenter.data);
					}
				};

				presenters.Add(presenter);
			}

			itemsList.FullRefresh(presenters, true);


			SetVisible(true);
		}

		public void Hide()
		{
			Clear();
			
			SetVisible(false);
		}



		/// <summary>
		/// Orders presenters by title in reverse, since the arguments are swapped relative to
		/// NameComparer.
		/// </summary>
		private int ComparePresenters(ConnectBoxFolderItemPresenter x, ConnectBoxFolderItemPresenter y)
		{
			return NameComparer.Instance.Compare(y.data.Title, x.data.Title);
		}


		


		/// <summary>
		/// Screen state changes are not acted on here.
		/// </summary>
		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{ }







		/// <summary>
		/// Resets the selection, empties the list, stops the loading animation and hides the status
		/// label. The connect button is shown but stays passive until a folder is selected.
		/// </summary>
		private void Clear()
		{
			selectedFolder = null;

			presenters.Clear();
			itemsList.FullRefresh(presenters, true);

			foldersLoadingAnim.Stop();
			foldersLoadingAnimHolder.SetActive(false);
			noItemsLabel.gameObject.SetActive(false);

			UIHelper.SetPassive(connectFolderBtn, true);
			connectFolderBtn.gameObject.SetActive(true);
		}


		/// <summary>
		/// With a current folder, shows its path and then either the selected subfolder or no
		/// selection as the final element; without one, clears the trail. The selected element is
		/// built from the selected item and the current folder's id.
		/// </summary>
		private void RefreshTreeTrace()
		{
			if (currentFolder != null)
			{
				ttController.ShowPathForConnectBoxDialog((Folder)currentFolder.Folder);

				if (selectedFolder != null)
				{
					var lastFolderElement = selectedFolder.Item;
					ttController.ShowSelectedItem((ElementWithTitle)
						new BoxFolderElement(lastFolderElement,
												currentFolder.Item.id, false));
				}
				else
				{
					ttController.ShowSelectedItem((ElementWithTitle)null);
				}
			}
			else
			{
				ttController.Clear();
			}
		}

		/// <summary>
		/// Visibility is the canvas enabled flag, which is also what IToggleConsumer.IsActive
		/// reports.
		/// </summary>
		private void SetVisible(bool value)
		{
			canvas.enabled = value;
			itemsList.IsActive = value;
		}








		private void HandleItemClick(ConnectBoxFolderItemPresenter presenter)
		{
			itemsList.SelectSpecificPresenterPassive(presenter);
		}

		/// <summary>
		/// selectedFolder is read after the selection call, so the open request relies on that call
		/// having set it through OnIsSelectedChanged.
		/// </summary>
		private void HandleItemDoubleClick(ConnectBoxFolderItemPresenter presenter)
		{
			itemsList.SelectSpecificPresenterPassive(presenter);

			OnOpenFolderRequested?.Invoke(selectedFolder.Item);
		}







		/// <summary>
		/// Sends the selected folder; the button stays passive while selectedFolder is null.
		/// </summary>
		private void HandleConnectBtnClick()
		{
			OnConnectFolderRequested?.Invoke(selectedFolder.Item);
		}


		private void HandleCancelBtnClick()
		{
			OnCancelRequested?.Invoke();
		}

		private void HandleRefreshBtnClick()
		{
			OnRefreshRequested?.Invoke();
		}









		// Implement Actions


		public void Open(BoxRootElement element)
		{
			OnOpenRootRequested?.Invoke();
		}

		/// <summary>
		/// A breadcrumb click on a folder reuses the open-folder event with the element's item; a
		/// click on the root raises OnOpenRootRequested.
		/// </summary>
		public void Open(BoxFolderElement element)
		{
			OnOpenFolderRequested?.Invoke(element.FolderItem);
		}

		/// <summary>
		/// Trail elements from other integrations do nothing in this dialog.
		/// </summary>
		public void Open(HomeElement homeElement)
		{ }

		public void Open(ProcoreFolderElement element)
		{ }

		public void Open(ProcoreRootElement element)
		{ }

		public void Open(ForgeRootElement forgeRootElement)
		{ }

		public void Open(ForgeFolderElement forgeFolderElement)
		{ }








		private void TtController_OnElementClick(ITreeTraceElement element)
		{
			element.OpenIn(this);
		}








		/// <summary>
		/// Enter opens the first selected entry. items[0].data is the presenter, and its data is
		/// the folder model.
		/// </summary>
		private void HandleItemsSelectedByEnter(List<ToggleDataStruct<ConnectBoxFolderItemPresenter>> items)
		{
			if ((items != null) && (items.Count > 0))
			{
				var selectedMaterial = items[0].data;

				OnOpenFolderRequested?.Invoke(selectedMaterial.data.Item);
			}
		}








		/// <summary>
		/// Marks a presenter as filtered when its title does not contain the search text, ignoring
		/// case; for example, "pro" keeps "Projects" and filters "Docs". If the selected folder
		/// becomes filtered, the selection is dropped. The builder is marked dirty only when at
		/// least one filtered flag changed.
		/// </summary>
		private void HandleSearchValueChanged()
		{
			var isChange = false;

			var searchText = searchView.Value;
			foreach (var presenter in presenters)
			{
				var oldFilter = presenter.isFiltered;

				presenter.isFiltered = !presenter.data.Title.ContainsCaseInsensitive(searchText);

				if ((presenter.data == selectedFolder) && presenter.isFiltered)
				{
					itemsList.ClearAllPassiveSelected();

					SetSelectedFolder(null);
				}


				// The OR keeps isChange true once any presenter's flag has changed.
				isChange |= !(oldFilter == presenter.isFiltered);
			}

			if (isChange)
			{
				listBuilder.SetDirty();
			}
		}








		/// <summary>
		/// Updates the selection, the connect button's passivity and the trail together.
		/// </summary>
		private void SetSelectedFolder(ConnectBoxFolderItemModel folder)
		{
			selectedFolder = folder;
			
			UIHelper.SetPassive(connectFolderBtn, folder == null);

			RefreshTreeTrace();
		}






		#region IToggleConsumer Members

		bool IToggleConsumer.IsActive
		{
			get { return canvas.enabled; }
		}
		
		#endregion






		#region Hotkeys and Input stuff

		/// <summary>
		/// Input queue holding the Escape trigger and the list, registered in that order. Consume
		/// and Fill forward to it.
		/// </summary>
		private ConsumersQueueAll queue;

		private void InitHotkeys()
		{
			var cancelButtonTrigger =
				TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape));
			
			var triggers = new List<TriggerData>() { cancelButtonTrigger };

			const string cancelHandlerName = "Connect Box Folder - Escape Handler";

			var cancelTriggers = new TriggersContainer(cancelHandlerName, triggers);
			
			queue = new ConsumersQueueAll("Connect Box Folder", true);
			queue.Register(cancelTriggers);
			queue.Register(itemsList);

			Input2.Instance.RegisterMainLogic(this);
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			if (queue != null)
			{
				queue.Consume(inputData);
			}
		}

		void IConsumer.Fill(Input2Log log)
		{
			queue.Fill(log);
		}
		#endregion
	}
}
