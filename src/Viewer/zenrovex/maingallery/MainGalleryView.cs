/*
 * A Unity view for a gallery of items. It shows one of four states on its canvas (loading, empty,
 * error, or a table of items) and turns button clicks, search input, browser back/forward keys,
 * the Enter hotkey and tree-trace clicks into events for outside code. Each Show method first runs
 * Clear, which detaches the previous header and table presenters, and then attaches new ones. The
 * table presenter's events then drive the tree trace, the info/revisions panel and the status
 * text. Multi-operation and search state are held in evented properties, which are combined with
 * AllTrueProps/AnyTrueProps to drive button availability, labels and the loading animation. Start
 * must run before the public methods, because it creates the properties and the tree-trace
 * controller that they use. BaseOpenData describes what to open: an item to select, search params
 * and a path source.
 */
using System;
using System.Collections.Generic;
using zenrovex.messageBox;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using ui6;
using input2;
using aux;
using jsoninfo;
using UnityEngine.EventSystems;
using zenrovex.treetrace;
using zenrovex.multioperations;

namespace zenrovex.maingallery
{
    /// <summary>
    /// Through IToggleConsumer it reports itself active while the canvas is enabled. Through
    /// IConsumer it forwards input to the table presenter, the browser-key consumer and the Enter
    /// trigger, in that order.
    /// </summary>
    public class MainGalleryModeView : MonoBehaviour, IToggleConsumer, IConsumer
    {
        [SerializeField] Canvas canvas;

        [Header("Nav History")]
        [SerializeField] Button refreshBtn;
        [SerializeField] Button backNavButton;
        [SerializeField] Button forwardNavButton;

        [Header("Multi Op")]
        [SerializeField] ButtonToggle5 exportTglBtn;
        [SerializeField] ButtonToggle5 maoTglBtn;
        [SerializeField] ButtonToggle5 toSheetTglBtn;
        [SerializeField] Button cancelMultiOpBtn;
        [SerializeField] Button applyMultiOpBtn;
        [SerializeField] ZText applyMultiOpBtnLabel;

        [Header("Status bar")]
        [SerializeField] GameObject statusLoadingAnimHolder;
        [SerializeField] RawImageAnimation statusLoadingAnim;
        [SerializeField] ZText statusLabel;

        [Header("TreeTrace")]
        [SerializeField] TreeTrace treeTrace;

        [Header("Info / Revisions")]
        [SerializeField] MainGalleryInfoRevisionsPanel infoRevisionsPanel;

        [Header("Search")]
        [SerializeField] SimpleFilterViewImpl6 searchView;
        [SerializeField] ZText searchingInsideLabel;
        [SerializeField] ZText searchWarningLabel;
        [SerializeField] AnimatedToggleButton5 searchInSubfoldersTglBtn;
        [SerializeField] Button commitSearchButton;

        [Header("Table")]
        [SerializeField] MainGalleryTableHeader headerView;
        [SerializeField] MainGalleryTableView tableView;
        [SerializeField] GameObject noItemsHolder;
        [SerializeField] ZText noItemsLabel;

        [Header("Loading")]
        [SerializeField] GameObject loadingHolder;
        [SerializeField] ZText loadingLabel;
        [SerializeField] RawImageAnimation loadingAnim;

        [Header("Error")]
        [SerializeField] MessageComponent messageComponentPrefab;
        [SerializeField] Transform errorMessageParent;
        [SerializeField] float errorMessageWidth;
        [SerializeField] float errorMessageMaxHeight;
        /// <summary>
        /// Created once in Start from messageComponentPrefab under errorMessageParent. ShowError
        /// refreshes its content, and Clear hides its parent object.
        /// </summary>
        IMessageComponent messageComponentFassad;

        [Header("Offline")]
        [SerializeField] GameObject offlineElement;
        [SerializeField] GameObject offlineBg;

        public event Action<SearchParams> OnBeginSearchRequested;
        public event Action OnClearSearchResultsRequested;
        public event Action<IMainGalleryItemModel, bool> OnChangeSingleItemAvailableOfflineRequested;
        public event Action OnApplyCurrentMultiOpRequested;
        public event Action OnCancelCurrentMultiOpRequested;
        public event Action OnExportMultiOpRequested;
        public event Action OnMAOMultiOpRequested;
        public event Action OnToSheetMultiOpRequested;
        public event Action<List<IMainGalleryItemModel>, bool> OnMultiSelectItemsRequested;
        public event Action OnErrorActionRequested;
        public event Action OnRefreshRequested;
        public event Action OnHistoryGoBackRequested;
        public event Action OnHistoryGoForwardRequested;
        public event Action<NN<IMainGalleryItemModel>> OnOpenItemRequested;
        public event Action<NN<IMainGalleryItemModel>> OnOpenAsDoc;
        public event Action<NN<IMainGalleryItemModel>> OnOpenFileFolder;
        public event Action<NN<IMainGalleryItemModel>, NN<IRevisionItem>> OnOpenItemWithSpecificRevisionRequested;
        public event Action<ITreeTraceElement> OnOpenTreeTraceItemRequested;

        /// <summary>
        /// The table view itself serves as the prefab source.
        /// </summary>
        public IMainGalleryTablePrefabs TablePrefabSource => tableView;

        /// <summary>
        /// Null while no table presenter is attached: after Hide, ShowLoading, ShowEmpty or
        /// ShowError, each of which runs Clear without attaching a table presenter.
        /// </summary>
        public IMainGalleryItemModel SelectedItem => tablePresenter?.SelectedItem;

        /// <summary>
        /// These are replaced only through SetHeaderPresenter and SetTablePresenter, which
        /// unsubscribe and detach the old presenter before wiring the new one.
        /// </summary>
        TableHeaderPresenter headerPresenter;
        IMainGalleryTablePresenter tablePresenter;

        /// <summary>
        /// Holds the current multi-operation type. hasNoneMultiopProp is true only while that type
        /// is None, and both icon-toggle connections are built on these two.
        /// </summary>
        EventedProperty<MultiOperationType> currentMultiopProp;
        EventedPropObserver<MultiOperationType> hasNoneMultiopProp;

        IconToggleButtonConnection exportMultiopBtnConnection;
        IconToggleButtonConnection toSheet2DMultiopBtnConnection;

        /// <summary>
        /// Raw search inputs. SetSecondaryContextData sets the first two, and SetSearchData sets
        /// the third; the derived props below are computed from them.
        /// </summary>
        EventedProperty<bool> isWaitingForAdditionalDataProp;
        EventedProperty<string> currentFolderNameProp;
        EventedProperty<SearchParams> currentSearchDataProp;
        IGetEventedProperty<bool> hasSubfoldersSearchProp;
        /// <summary>
        /// The results label needs a non-empty folder name and non-null search data. The subfolder
        /// warning needs a subfolder search while more data is still awaited.
        /// </summary>
        AllTrueProps shouldShowSearchResultLabelProp;
        AllTrueProps shouldShowSearchSubfoldersLabelProp;

        ITreeTraceController treeTraceController;
        IPathSourceProvider pathSourceProvider;

        /// <summary>
        /// Order matters here. The multi-op props and the tree-trace controller are created before
        /// the last three calls, which read them. Those calls leave the view online, with both
        /// history buttons disabled and no multi-operation active. Because no table presenter
        /// exists yet, the status shows a count of zero.
        /// </summary>
        private void Start ()
        {
            InitHotkeys();

            searchInSubfoldersTglBtn.clickCallback += HandleSearchInSubfoldersToggle;

            // error
            messageComponentFassad = Instantiate(messageComponentPrefab, errorMessageParent);
            // Embedded display mode, with width and maximum height taken from the serialized
            // fields.
            messageComponentFassad.Init(
                MessageComponent.DisplayMode.Embedded,
                width: errorMessageWidth,
                maxHeight: errorMessageMaxHeight,
                new Vector2(0.5f, 0.5f));

            refreshBtn.onClick.AddListener(HandleRefreshBtnClick);

            // nav history
            backNavButton.onClick.AddListener(HandleBackBtnClick);
            forwardNavButton.onClick.AddListener(HandleForwardBtnClick);

            InitMultiOperationConnections();
            InitSearchConnection();

            // Unlike export and to-sheet, the MAO toggle has no IconToggleButtonConnection. Its on
            // state and interactability are set directly in RefreshMultiOpViewsByType.
            maoTglBtn.clickCallback += MaoTglBtn_clickCallback;
            cancelMultiOpBtn.onClick.AddListener(CancelMultiOpBtn_OnClick);
            applyMultiOpBtn.onClick.AddListener(ApplyMultiOpBtn_OnClick);

            // Must exist before SetOffline at the end of Start and before any
            // TryRefreshTreeTraceData call.
            treeTraceController = new TreeTraceController(treeTrace, new TreeTraceItemConverter());
            treeTraceController.OnElementClick += TreeTraceController_OnElementClick;

            infoRevisionsPanel.Init();
            infoRevisionsPanel.OnChangeSelectedItemAvailableOfflineRequested += InfoRevisionsPanel_OnChangeSelectedItemAvailableOfflineRequested;
            infoRevisionsPanel.OnOpenAsDoc += InfoRevisionsPanel_OnOpenAsDoc;
            infoRevisionsPanel.OnOpenFileFolder += InfoRevisionsPanel_OnOpenFileFolder;
            infoRevisionsPanel.OnOpenSelectedItemWithSpecificRevisionRequested += InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested;

            SetOffline(false);
            SetNavHistoryAvailability(false, false);
            RefreshMultiOperations(MultiOperationType.None);
        }

        /// <summary>
        /// currentMultiopProp and hasNoneMultiopProp are created first because both connection
        /// builders below read them.
        /// </summary>
        void InitMultiOperationConnections ()
        {
            currentMultiopProp = new EventedProperty<MultiOperationType>();
            hasNoneMultiopProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.None, currentMultiopProp);

            InitToSheet2DMultioperationConnection();
            InitExportMultioperationConnection();
        }

        /// <summary>
        /// The to-sheet toggle is available only if GlobalObservers.isCreate2dEnabled holds and
        /// either no operation or To2D is current. Its on state follows whether To2D is current.
        /// Example: with Export current, hasNone is false and enabledProp is false, so the
        /// AnyTrueProps is false and the button is unavailable. Its first connection argument is a
        /// constant true prop, where export passes a platform check.
        /// </summary>
        void InitToSheet2DMultioperationConnection ()
        {
            var enabledProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.To2D, currentMultiopProp);
            var connection = new AllTrueProps(
                new AnyTrueProps(hasNoneMultiopProp, enabledProp),
                GlobalObservers.isCreate2dEnabled);

            toSheet2DMultiopBtnConnection = new IconToggleButtonConnection(
                TypeHelper.CreateTrueProp(),
                connection,
                enabledProp,
                ToSheetTglBtn_clickCallback);

            var presenter = new UIConnection.IconTogglePresenter(toSheetTglBtn);
            presenter.Connect(toSheet2DMultiopBtnConnection);
        }

        /// <summary>
        /// The first argument is true only on PC or Mac standalone builds. The second lets the
        /// button work when no operation or Export is current. The third marks it on while Export
        /// is current.
        /// </summary>
        void InitExportMultioperationConnection ()
        {
            var enabledProp = new EventedPropObserver<MultiOperationType>(MultiOperationType.Export, currentMultiopProp);
            exportMultiopBtnConnection = new IconToggleButtonConnection(
                new AnyTrueProps(GlobalObservers.IsPC_Standalone, GlobalObservers.IsMac_Standalone),
                new AnyTrueProps(hasNoneMultiopProp, enabledProp),
                enabledProp,
                ExportTglBtn_clickCallback);

            var presenter = new UIConnection.IconTogglePresenter(exportTglBtn);
            presenter.Connect(exportMultiopBtnConnection);
        }

        /// <summary>
        /// Builds the search props and wires each one to the view setter it drives.
        /// </summary>
        void InitSearchConnection ()
        {
            isWaitingForAdditionalDataProp = new EventedProperty<bool>();
            currentFolderNameProp = new EventedProperty<string>();
            currentSearchDataProp = new EventedProperty<SearchParams>();

            var hasNotEmptyFolderName = new PredicateProp<string>(x => !string.IsNullOrEmpty(x), currentFolderNameProp);
            var hasSearchData = new PredicateProp<SearchParams>(x => x != null, currentSearchDataProp);

            // The ?. and == true pair maps null search data to false: with null,
            // x?.includeSubfolders is null, and null == true is false.
            hasSubfoldersSearchProp = new PredicateProp<SearchParams>(x => x?.includeSubfolders == true, currentSearchDataProp);
            shouldShowSearchResultLabelProp = new AllTrueProps(
                hasNotEmptyFolderName,
                hasSearchData);

            shouldShowSearchSubfoldersLabelProp = new AllTrueProps(
                hasSubfoldersSearchProp,
                isWaitingForAdditionalDataProp);

            // The waiting flag drives the status-bar loading animation on its own, independently
            // of any search.
            isWaitingForAdditionalDataProp.SetHandlerAndRefresh(SetStatusLoadingAnimActive);

            // Writing goes through TrySetSearchTextFieldValue, so text in a focused field is never
            // overwritten by incoming search data.
            currentSearchDataProp.SetHandlerAndRefresh(x => { TrySetSearchTextFieldValue(x?.valueStr); });
            hasSubfoldersSearchProp.SetHandlerAndRefresh(SetSearchSubfoldersTglState);
            shouldShowSearchResultLabelProp.SetHandlerAndRefresh(SetSearchResultsLabelEnabled);
            shouldShowSearchSubfoldersLabelProp.SetHandlerAndRefresh(SetSearchSubfoldersWarningEnabled);
            
            // Typing only enables or disables the commit button. A search starts on commit click
            // or the Enter hotkey, while clearing the field requests clearing results at once.
            searchView.OnFilterValueChanged += HandleSearchViewValueChanged;
            searchView.OnFilterValueCleared += HandleSearchViewCleared;
            commitSearchButton.onClick.AddListener(HandleCommitSearchBtnClick);
        }

        /// <summary>
        /// Clear detaches the presenters and resets the subviews before the canvas and table view
        /// are hidden.
        /// </summary>
        public void Hide ()
        {
            Clear();
            SetVisible(false);
        }
        
        /// <summary>
        /// All Show methods follow the same order: Clear to a blank baseline, attach the header
        /// presenter, enable the one state view, then make everything visible.
        /// </summary>
        public void ShowLoading (TableHeaderPresenter headerPresenter)
        {
            Clear();
            SetHeaderPresenter(headerPresenter);
            SetLoadingView(true);
            SetVisible(true);
        }

        /// <summary>
        /// A null or empty overrideMessage falls back to UserText.NoItems inside SetNoItemsView.
        /// </summary>
        public void ShowEmpty (TableHeaderPresenter headerPresenter, string overrideMessage = null)
        {
            Clear();
            SetHeaderPresenter(headerPresenter);
            SetNoItemsView(true, overrideMessage);
            SetVisible(true);
        }

        /// <summary>
        /// A non-empty errorActionText adds a button to the message, and clicking it raises
        /// OnErrorActionRequested. Null or empty gives a plain error message.
        /// </summary>
        public void ShowError (TableHeaderPresenter headerPresenter, string errorText, string errorActionText = null)
        {
            Clear();
            SetHeaderPresenter(headerPresenter);
            errorMessageParent.gameObject.SetActive(true);

            // message
            var hasErrorActionBtn = !string.IsNullOrEmpty(errorActionText);
            if (hasErrorActionBtn)
            {
                messageComponentFassad.Refresh(
                    MessageComponent.MessageType.Error,
                    errorText,
                    new MessageComponent.ButtonConfig(errorActionText, HandleErrorActionBtnClick));
            }
            else
            {
                messageComponentFassad.Refresh(
                    MessageComponent.MessageType.Error,
                    errorText);
            }

            SetVisible(true);
        }

        /// <summary>
        /// SetDefaultStatusText runs after SetTablePresenter so the label reads the new presenter's
        /// ItemsCount. Clear had just written a count of zero.
        /// </summary>
        public void ShowItems (TableHeaderPresenter headerPresenter, IMainGalleryTablePresenter tablePresenter)
        {
            Clear();
            SetHeaderPresenter(headerPresenter);
            SetTablePresenter(tablePresenter);
            SetDefaultStatusText();
            SetVisible(true);
        }

        /// <summary>
        /// The info panel is refreshed only when model is the same reference as the selected item.
        /// Interface operands make == a reference comparison.
        /// </summary>
        public void RefreshSingleItemByData (IMainGalleryItemModel model)
        {
            tablePresenter?.TryRefreshSingleItemByData(model);
            
            if (tablePresenter?.SelectedItem == model)
            {
                infoRevisionsPanel.RefreshInfoIfVisible();
            }
        }

        /// <summary>
        /// The property is written first so the connection-driven export and to-sheet buttons
        /// update before the directly set views.
        /// </summary>
        public void RefreshMultiOperations (
            MultiOperationType opType,
            bool isSelectionEmpty = true,
            string selectionText = null,
            IMultiOperationSelectionChecker dataProvider = null)
        {
            currentMultiopProp.Value = opType;

            RefreshMultiOpViewsByType(opType);
            
            // A non-empty selectionText replaces the "X items" text; null or empty restores the
            // count.
            if (string.IsNullOrEmpty(selectionText))
            {
                SetDefaultStatusText();
            }
            else
            {
                statusLabel.text = selectionText;
            }
            
            applyMultiOpBtn.SetPassive(isSelectionEmpty);

            // Without a table presenter, the header receives an empty MultiSelectItemCount.
            // Without a header presenter, nothing is sent.
            var selectionCounter = tablePresenter?.RefreshMultiOperations(opType, dataProvider);
            headerPresenter?.SetMultiOperationData(opType, selectionCounter ?? new MultiSelectItemCount());
        }

        public void SetNavHistoryAvailability (bool canGoBack, bool canGoForward)
        {
            backNavButton.interactable = canGoBack;
            forwardNavButton.interactable = canGoForward;
        }

        public void SetTreeTraceDataProvider (IPathSourceProvider provider)
        {
            pathSourceProvider = provider;
            TryRefreshTreeTraceData();
        }

        /// <summary>
        /// Picks the breadcrumb source. Without a provider the tree is cleared. With a provider but
        /// no selection, the provider's own path is used. Otherwise the selected item's path is
        /// resolved through the provider. The controller is then told the selected item, which may
        /// be null.
        /// </summary>
        void TryRefreshTreeTraceData ()
        {
            var selectedItem = tablePresenter?.SelectedItem;

            if (pathSourceProvider == null)
            {
                SetPathSource(null);
            }
            else if (selectedItem == null)
            {
                SetPathSource(pathSourceProvider.GetOwnPathSource());
            }
            else
            {
                SetPathSource(selectedItem.GetPathSource(pathSourceProvider));
            }

            treeTraceController.ShowSelectedItem(selectedItem);
        }

        /// <summary>
        /// Example: folder "Docs" with non-null search data shows the results label. A waiting flag
        /// of true starts the status animation, and it also shows the subfolder warning if the
        /// search includes subfolders.
        /// </summary>
        public void SetSecondaryContextData (string currentFolderName, bool isWaitingForAdditionalData)
        {
            currentFolderNameProp.Value = currentFolderName;
            isWaitingForAdditionalDataProp.Value = isWaitingForAdditionalData;
        }

        /// <summary>
        /// For null search data, the field is cleared only if it still holds text;
        /// TrySetSearchTextFieldValue still skips a focused field.
        /// </summary>
        public void SetSearchData (SearchParams searchData)
        {
            currentSearchDataProp.Value = searchData;

            if (searchData == null && searchView.Value != null)
            {
                TrySetSearchTextFieldValue(null);
            }
        }

        /// <summary>
        /// After the offline elements are toggled, the tree trace is asked to react to a change in
        /// available width.
        /// </summary>
        public void SetOffline (bool isOffline)
        {
            offlineElement.SetActive(isOffline);
            offlineBg.SetActive(isOffline);
            treeTraceController.HandleAvailableWidthChanged();
        }
        
        /// <summary>
        /// Does nothing while no table presenter is attached.
        /// </summary>
        public void TrySelectItemById (NN<IMainGalleryItemId> id)
        {
            tablePresenter?.TrySelectItemById(id);
        }

        #region Private

        /// <summary>
        /// The label is rewritten even when hiding, so Clear also resets any override text back to
        /// UserText.NoItems.
        /// </summary>
        void SetNoItemsView (bool active, string overrideText = null)
        {
            noItemsHolder.SetActive(active);
            noItemsLabel.text = string.IsNullOrEmpty(overrideText) ? UserText.NoItems : overrideText;
        }

        /// <summary>
        /// The animation is stopped as well as hidden when inactive; the label text is set in both
        /// cases.
        /// </summary>
        void SetLoadingView (bool active)
        {
            if (active)
            {
                loadingAnim.Play();
            }
            else
            {
                loadingAnim.Stop();
            }
            
            loadingHolder.SetActive(active);
            loadingLabel.text = UserText.LoadingFilesList;
        }

        void HeaderPresenter_OnSortingToggled ()
        {
            tablePresenter?.ReSortPresenters();
        }

        void HeaderPresenter_OnMultiOpSelectionStateClick ()
        {
            tablePresenter?.ToggleCommonMultiSelectionState();
        }

        /// <summary>
        /// A new selection updates the breadcrumb and the info/revisions panel together.
        /// </summary>
        void TablePresenter_OnSelectedItemChanged ()
        {
            TryRefreshTreeTraceData();
            infoRevisionsPanel.RefreshSelectedItem(tablePresenter?.SelectedItem);
        }

        /// <summary>
        /// The event is raised only when the CreateNN result matches
        /// NN&lt;IMainGalleryItemModel&gt;.
        /// </summary>
        void TablePresenter_OnOpenSelectedItemRequested ()
        {
            if (tablePresenter != null && GeneralHelper.CreateNN(tablePresenter.SelectedItem) is NN<IMainGalleryItemModel> item)
            {
                OnOpenItemRequested?.Invoke(item);
            }
        }

        void TablePresenter_OnMultiSelectItemsRequested (List<IMainGalleryItemModel> items, bool state)
        {
            OnMultiSelectItemsRequested?.Invoke(items, state);
        }

        void TablePresenter_OnItemsCountChanged ()
        {
            SetDefaultStatusText();
        }
        
        #endregion // Private

        #region Private

        /// <summary>
        /// The old presenter is detached from headerView and unsubscribed before the swap. Passing
        /// the same presenter again therefore re-wires it without doubling handlers, and passing
        /// null just detaches.
        /// </summary>
        void SetHeaderPresenter (TableHeaderPresenter headerPresenter)
        {
            if (this.headerPresenter != null)
            {
                this.headerPresenter.SetView(null);
                this.headerPresenter.OnMultiOpSelectionStateClick -= HeaderPresenter_OnMultiOpSelectionStateClick;
                this.headerPresenter.OnSortingToggled -= HeaderPresenter_OnSortingToggled;
            }
            
            this.headerPresenter = headerPresenter;
            
            if (headerPresenter != null)
            {
                headerPresenter.SetView(headerView);
                headerPresenter.OnMultiOpSelectionStateClick += HeaderPresenter_OnMultiOpSelectionStateClick;
                headerPresenter.OnSortingToggled += HeaderPresenter_OnSortingToggled;
            }
        }

        /// <summary>
        /// Follows the same detach-then-attach pattern as SetHeaderPresenter, for the four table
        /// events.
        /// </summary>
        void SetTablePresenter (IMainGalleryTablePresenter tablePresenter)
        {
            if (this.tablePresenter != null)
            {
                this.tablePresenter.SetView(null);
                this.tablePresenter.OnMultiSelectItemsRequested -= TablePresenter_OnMultiSelectItemsRequested;
                this.tablePresenter.OnOpenSelectedItemRequested -= TablePresenter_OnOpenSelectedItemRequested;
                this.tablePresenter.OnSelectedItemChanged -= TablePresenter_OnSelectedItemChanged;
                this.tablePresenter.OnItemsCountChanged -= TablePresenter_OnItemsCountChanged;
            }
            
            this.tablePresenter = tablePresenter;
            
            if (tablePresenter != null)
            {
                tablePresenter.SetView(tableView);
                tablePresenter.OnMultiSelectItemsRequested += TablePresenter_OnMultiSelectItemsRequested;
                tablePresenter.OnOpenSelectedItemRequested += TablePresenter_OnOpenSelectedItemRequested;
                tablePresenter.OnSelectedItemChanged += TablePresenter_OnSelectedItemChanged;
                tablePresenter.OnItemsCountChanged += TablePresenter_OnItemsCountChanged;
            }
        }

        /// <summary>
        /// A null source clears the tree-trace widget directly. Otherwise the path source renders
        /// itself through the controller.
        /// </summary>
        void SetPathSource (PathSource pathSource)
        {
            if (pathSource == null)
            {
                treeTrace.Clear();
                return;
            }

            pathSource.ShowIn(treeTraceController);
        }

        /// <summary>
        /// The text is formatted from the folder name current at the time the label becomes shown.
        /// </summary>
        void SetSearchResultsLabelEnabled (bool enabled)
        {
            searchingInsideLabel.gameObject.SetActive(enabled);

            if (enabled)
            {
                searchingInsideLabel.text = string.Format(UserText.SearchResultsInFormat, currentFolderNameProp.Value);
            }
        }

        void SetSearchSubfoldersTglState (bool enabled)
        {
            searchInSubfoldersTglBtn.SetState(enabled);
        }

        void SetSearchSubfoldersWarningEnabled (bool enabled)
        {
            searchWarningLabel.gameObject.SetActive(enabled);

            if (enabled)
            {
                searchWarningLabel.text = UserText.SearchInSubfoldersMayTakeAWhile;
            }
        }

        /// <summary>
        /// Skipped while the field has focus, so text being typed stays intact.
        /// </summary>
        void TrySetSearchTextFieldValue (string value)
        {
            if (!searchView.IsFocused)
            {
                searchView.Value = value;
            }
        }

        void SetStatusLoadingAnimActive (bool active)
        {
            if (active)
            {
                statusLoadingAnim.Play();
            }
            else
            {
                statusLoadingAnim.Stop();
            }
            
            statusLoadingAnimHolder.SetActive(active);
        }
        
        /// <summary>
        /// Apply and cancel are visible for any type except None. The apply label reads Attach only
        /// for Attach and Done otherwise. Example: Export makes the MAO toggle non-interactable and
        /// off, and labels apply Done.
        /// </summary>
        void RefreshMultiOpViewsByType (MultiOperationType type)
        {
            var loadedProject = LoadedProject.Instance;
            
            maoTglBtn.SetInteractable(type == MultiOperationType.None);
            
            applyMultiOpBtn.gameObject.SetActive(type != MultiOperationType.None);
            cancelMultiOpBtn.gameObject.SetActive(type != MultiOperationType.None);
            
            applyMultiOpBtnLabel.text = type == MultiOperationType.Attach ? UserText.Attach : UserText.Done;
            
            maoTglBtn.SetState(type == MultiOperationType.MAO);
        }
        
        #endregion // Private

        #region Button Callbacks

        void ApplyMultiOpBtn_OnClick ()
        {
            OnApplyCurrentMultiOpRequested?.Invoke();
        }

        void CancelMultiOpBtn_OnClick ()
        {
            OnCancelCurrentMultiOpRequested?.Invoke();
        }

        void ToSheetTglBtn_clickCallback ()
        {
            OnToSheetMultiOpRequested?.Invoke();
        }

        void MaoTglBtn_clickCallback ()
        {
            OnMAOMultiOpRequested?.Invoke();
        }

        void ExportTglBtn_clickCallback ()
        {
            OnExportMultiOpRequested?.Invoke();
        }

        void TreeTraceController_OnElementClick (ITreeTraceElement element)
        {
            OnOpenTreeTraceItemRequested?.Invoke(element);
        }

        /// <summary>
        /// With no selected item, the request is logged as an error instead of raised.
        /// </summary>
        void InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested (NN<IRevisionItem> revision)
        {
            if (tablePresenter != null && GeneralHelper.CreateNN(tablePresenter.SelectedItem) is NN<IMainGalleryItemModel> item)
            {
                OnOpenItemWithSpecificRevisionRequested?.Invoke(item, revision);
                return;
            }
            
            Debug.LogError("Exception InfoRevisionsPanel_OnOpenSelectedItemWithSpecificRevisionRequested selected item null");
        }

        /// <summary>
        /// Uses a plain type pattern on SelectedItem rather than CreateNN like the sibling
        /// handlers.
        /// </summary>
        void InfoRevisionsPanel_OnChangeSelectedItemAvailableOfflineRequested (bool shouldBeAvailableOffline)
        {
            if (tablePresenter?.SelectedItem is IMainGalleryItemModel item)
            {
                OnChangeSingleItemAvailableOfflineRequested?.Invoke(item, shouldBeAvailableOffline);
            }
        }

        void InfoRevisionsPanel_OnOpenAsDoc ()
        {
            if (tablePresenter != null && GeneralHelper.CreateNN(tablePresenter.SelectedItem) is NN<IMainGalleryItemModel> item)
            {
                OnOpenAsDoc?.Invoke(item);
            }
        }

        void InfoRevisionsPanel_OnOpenFileFolder ()
        {
            if (tablePresenter != null && GeneralHelper.CreateNN(tablePresenter.SelectedItem) is NN<IMainGalleryItemModel> item)
            {
                OnOpenFileFolder?.Invoke(item);
            }
        }
        
        void HandleErrorActionBtnClick ()
        {
            OnErrorActionRequested?.Invoke();
        }
        
        void HandleBackBtnClick ()
        {
            OnHistoryGoBackRequested?.Invoke();
        }
        
        void HandleForwardBtnClick ()
        {
            OnHistoryGoForwardRequested?.Invoke();
        }
        
        void HandleRefreshBtnClick ()
        {
            OnRefreshRequested?.Invoke();
        }
        
        #endregion // Button Callbacks

        #region Search

        /// <summary>
        /// Clicking flips only the toggle's own state and starts no search. The flag is read when a
        /// search is dispatched, and later search data can overwrite it through
        /// SetSearchSubfoldersTglState.
        /// </summary>
        void HandleSearchInSubfoldersToggle ()
        {
            searchInSubfoldersTglBtn.SetState(!searchInSubfoldersTglBtn.IsOn);
        }

        void HandleSearchViewValueChanged ()
        {
            var valueStr = searchView.Value;
            var hasValueStr = !string.IsNullOrEmpty(valueStr);

            commitSearchButton.interactable = hasValueStr;
        }

        void HandleSearchViewCleared ()
        {
            OnClearSearchResultsRequested?.Invoke();
        }

        void HandleCommitSearchBtnClick ()
        {
            DispatchBeginSearchWithCurrentParams();
        }

        /// <summary>
        /// Shared by the commit button and the Enter hotkey. It builds fresh params from the field
        /// text and the subfolder toggle at the moment of dispatch.
        /// </summary>
        void DispatchBeginSearchWithCurrentParams ()
        {
            var searchParams = new SearchParams
            {
                valueStr = searchView.Value,
                includeSubfolders = searchInSubfoldersTglBtn.IsOn
            };
            OnBeginSearchRequested?.Invoke(searchParams);
        }

        #endregion // Search
        
        #region IToggleConsumer
        
        /// <summary>
        /// Input counts as active between a Show method and Hide, since those toggle
        /// canvas.enabled.
        /// </summary>
        bool IToggleConsumer.IsActive => canvas.enabled;
        
        #endregion

        #region Common Input

        /// <summary>
        /// Browser back/forward keys reuse the navigation button handlers, so they raise the same
        /// history events.
        /// </summary>
        BrowserKeysConsumer browserConsumer;
        List<TriggerData> triggers;

        void InitHotkeys ()
        {
            browserConsumer = new BrowserKeysConsumer();
            browserConsumer.HandleBack += HandleBackBtnClick;
            browserConsumer.HandleForward += HandleForwardBtnClick;

            triggers = new List<TriggerData>();

            // The trigger's condition is UIHelper.IsSomeInputFieldFocusedLastTwoFrames.
            var enterKeySearchCon = new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter);
            var enterKeySearchTrigger = new TriggerData("Enter - On Gallery Search Field", HandleEnterHotkeyOnSearchField, () => UIHelper.IsSomeInputFieldFocusedLastTwoFrames, enterKeySearchCon);
            triggers.Add(enterKeySearchTrigger);
        }

        void HandleEnterHotkeyOnSearchField ()
        {
            DispatchBeginSearchWithCurrentParams();
        }

        #endregion

        #region IConsumer

        /// <summary>
        /// Input goes to the table presenter first, then to the browser keys, then to the hotkey
        /// triggers. Fill logs in the same order.
        /// </summary>
        void IConsumer.Consume (IReusableData inputData)
        {
            tablePresenter?.Consume(inputData);
            
            browserConsumer.Consume(inputData);

            Strategy.Consume(inputData, triggers);
        }

        void IConsumer.Fill (Input2Log log)
        {
            log.Add("Main Gallery Mode View");

            tablePresenter?.Fill(log);
            
            browserConsumer.Fill(log);

            TriggerData.Fill(log, triggers, true);
        }

        #endregion

        #region Visibility

        /// <summary>
        /// The canvas and the table view are always shown or hidden together.
        /// </summary>
        void SetVisible (bool value)
        {
            canvas.enabled = value;
            tableView.SetVisible(value);
        }

        #endregion

        #region Clear

        /// <summary>
        /// Falls back to zero when no table presenter is attached. For example, after Clear the
        /// label reads the XItemsFormat text with 0.
        /// </summary>
        void SetDefaultStatusText ()
        {
            var itemsCount = tablePresenter?.ItemsCount ?? 0;
            statusLabel.text = string.Format(UserText.XItemsFormat, itemsCount);
        }

        /// <summary>
        /// The presenters are detached first so that SetDefaultStatusText sees no presenter and
        /// writes zero. Clear then empties the info panel and hides the loading, no-items and error
        /// views.
        /// </summary>
        void Clear ()
        {
            SetHeaderPresenter(null);
            SetTablePresenter(null);
            infoRevisionsPanel.RefreshSelectedItem(null);
            SetDefaultStatusText();
            SetLoadingView(false);
            SetNoItemsView(false);
            errorMessageParent.gameObject.SetActive(false);
        }

        #endregion // Clear
    }

    /// <summary>
    /// Subclasses define how the data loads into a loader and how copies with new search or
    /// selection are made. ItemToSelect and SearchData are fixed at construction, while PathSource
    /// can be reassigned by subclasses.
    /// </summary>
    public abstract class BaseOpenData
    {
        public IMainGalleryItemId ItemToSelect { get; }
        public SearchParams SearchData { get; }
        public PathSource PathSource { get; protected set; }

        public abstract void LoadIn (IMainGalleryItemsLoader loader);
        public abstract BaseOpenData CloneWithSearch (SearchParams searchData);
        public abstract BaseOpenData CloneWithSelection (IMainGalleryItemId selection);

        protected BaseOpenData (
            IMainGalleryItemId itemToSelect = null,
            PathSource pathSource = null,
            SearchParams searchData = null)
        {
            ItemToSelect = itemToSelect;
            PathSource = pathSource;
            SearchData = searchData;
        }

        /// <summary>
        /// Compares only the search params; ItemToSelect and PathSource do not count. otherData is
        /// dereferenced, so it must be non-null.
        /// </summary>
        public virtual bool IsSame (BaseOpenData otherData) =>
            SearchParams.IsSame(SearchData, otherData.SearchData);
    }
}
