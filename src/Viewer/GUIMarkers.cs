/*
 * Coordinates the issue tracker screen: a marker list, info, chat and filter panels, and a toolbar
 * driving delete, export, BCF update, multi-select and import. Awake wires the marker store,
 * project manager, child panels and buttons into handlers that keep list selection, panel contents
 * and toggle-button states in sync. Panel visibility belongs to the sibling GUIMarkersAnimation;
 * each show or hide ends in a callback that refreshes buttons and raises
 * OnOpenedPanelsCountChanged. Delete, export and multi-select are mutually exclusive list modes;
 * entering one leaves the others and blocks the remaining panels and search input until it ends.
 * Exports run as a progress-yielding iterator handed to ProgressScreen.
 */
using UnityEngine;
using aux;
using iGUI;
using System;
using System.Collections.Generic;
using System.Linq;
using marker.ui;
using IssueFilter = FilterRequest<MarkerElement2>;
using newscript;
using input2;
using ui.common;
using ui.panels;
using DorviLin;
using amazon.lib;
using async;
using ui.screens;

[RequireComponent(typeof(iGUIElement))]
[RequireComponent(typeof(GUIMarkersAnimation))]
public class GUIMarkers : MonoBehaviour, IToggleConsumer, IConsumer
{
    /// <summary>
    /// Resolves through aux.Singleton on every access rather than caching a reference here.
    /// </summary>
    public static GUIMarkers Instance { get { return aux.Singleton<GUIMarkers>.Instance; } }
    /// <summary>
    /// Set by SetCurrentToolBar; every use is null-checked, so mode changes also work before a
    /// toolbar is attached.
    /// </summary>
    private IssueTrackerToolbar currentToolbar;
    /// <summary>
    /// Assigned in Awake from the required sibling component; the panel queries and event handlers
    /// all depend on it.
    /// </summary>
    private GUIMarkersAnimation animationController;

    [SerializeField]
    private iGUIElement topBar2;
    [SerializeField]
    private ToggleButton2 filtersButton;
    [SerializeField]
    private ToggleButton2 chatButton;
    [SerializeField]
    private ToggleButton2 infoButton;
    [SerializeField]
    private ToggleButton toggleAllButton;

    [SerializeField]
    private iGUIElement markerChatContainer;

    [SerializeField]
    public GUIMarkerChat markerChatPrefab;
    [SerializeField]
    public GUIMarkersList markersList;
    [SerializeField]
    public IssueFiltersPanel markerFilters;

    [SerializeField]
    public info.iGUIMarkerInfo markerInfo;

    /// <summary>
    /// Backing field for the lazily created chat panel; NonSerialized keeps Unity from saving a
    /// reference into the scene.
    /// </summary>
    [System.NonSerialized]
    GUIMarkerChat _markerChat;
    /// <summary>
    /// On first access the prefab is instantiated under markerChatContainer with worldPositionStays
    /// false, so it takes the container's local layout. Awake is the first caller, so the instance
    /// exists before any event handler uses it.
    /// </summary>
    public GUIMarkerChat markerChat
    {
        get
        {
            if (_markerChat == null)
            {
                _markerChat = Instantiate(markerChatPrefab, markerChatContainer.transform, false);
            }
            return _markerChat;
        }
    }

    [SerializeField]
    private SimpleFilterViewImpl filterInput;

    private BaseVRControllersInput vrInput;

    /// <summary>
    /// Cached lazily from Singleton&lt;Markers2&gt; on first use and then reused.
    /// </summary>
    Markers2 _markers2;
    Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
            {
                _markers2 = Singleton<Markers2>.Instance;
            }
            return _markers2;
        }
    }

    /// <summary>
    /// Raised from HandleMarkersChanged only when the changed issue is the one selected in the
    /// list, with the changed field flags.
    /// </summary>
    public event Action<MarkerComponent, vim.Marker.Field> OnSelectedMarkerPropsChanged;
    /// <summary>
    /// Carries the number of visible panels as reported by the animation controller at the moment
    /// of firing.
    /// </summary>
    public event Action<int> OnOpenedPanelsCountChanged;
    public event Action<GUIMarkersList.ChangeData> OnListStateChanged;

    /// <summary>
    /// Called at the end of panel animations, and right after the show-all or hide-all request in
    /// ToggleMarkersClicked.
    /// </summary>
    void FirePanelsChanged()
    {
        if (OnOpenedPanelsCountChanged != null)
        {
            OnOpenedPanelsCountChanged(animationController.VisiblePanelsCount());
        }
    }

    public int VisiblePanelsCount()
    {
        return animationController.VisiblePanelsCount();
    }

    /// <summary>
    /// Subscribes this component's handlers to the toolbar's buttons and enables its operations.
    /// Each call adds the subscriptions again, and nothing here removes them from an earlier
    /// toolbar.
    /// </summary>
    public void SetCurrentToolBar(IssueTrackerToolbar toolbar)
    {
        currentToolbar = toolbar;
        currentToolbar.ToggleOperationsActive(true);
        currentToolbar.OnDeleteClicked += OnDeleteClicked;
        currentToolbar.OnMultiSelectClicked += OnMultiSelectClicked;
        currentToolbar.OnExportClicked += OnExportClicked;
        currentToolbar.OnImportClicked += OnImportClicked;
        currentToolbar.OnUpdateBCFClicked += OnUpdateBCFClicked;
    }

    /// <summary>
    /// Accessing markerChat here creates the chat instance if Awake has not run yet.
    /// </summary>
    public void SetChatFocusAttach(IAttachId attach)
    {
        markerChat.attachIdToSelect = attach;
    }

    /// <summary>
    /// Composite visibility flag handed to the chat in Awake; its second input is chatPanelVisible.
    /// </summary>
    public LateInitializationProps chatIsVisibleOnScreen = new LateInitializationProps();

    /// <summary>
    /// Mirrors whether the CHAT panel is visible; rewritten after every panel show or hide.
    /// </summary>
    EventedProperty<bool> chatPanelVisible = new EventedProperty<bool>();

    /// <summary>
    /// The chat must be initialised with chatIsVisibleOnScreen before that flag is linked to
    /// chatPanelVisible. Everything else in Awake is event wiring and runs before Start shows the
    /// default LIST panel.
    /// </summary>
    protected void Awake()
    {
        markerChat.Init(chatIsVisibleOnScreen);
        markerChat.SetChatType(Markers2.eGoBackToChatModes.IssueTracker);
        chatIsVisibleOnScreen.SetSecond(chatPanelVisible);

        // Maps each toggleable panel to its button for the D-pad and VR handlers; FILTERS_2 and
        // LIST have no entry.
        panel2btn = new Dictionary<GUIMarkersAnimation.ePanel, ToggleButton2>()
        {
            {GUIMarkersAnimation.ePanel.INFO, infoButton},
            {GUIMarkersAnimation.ePanel.CHAT, chatButton},
            {GUIMarkersAnimation.ePanel.FILTERS, filtersButton},
        };

        Singleton<Markers2>.Instance.OnMarkersClosedWhenProjectClosed += HandleMarkersClosedWhenProjectClosed;
        markers2.OnMarkersLoaded += Markers2_OnMarkersLoaded;
        markers2.OnMarkerCreatedByUser += (m) =>
        {
            OpenMarkersAndPanels(m, false, true);
        };
        markers2.OnMarkerClicked += Markers2_OnMarkerClicked;
        markers2.OnMarkerDoubleClickedInGUI += HandleMarkerDoubleClickedInGUI;
        markers2.OnMarkerClashGroupIconClickedInGUI += Markers2_OnMarkerClashGroupIconClickedInGUI;
        markers2.OnMarkersDeleted += OnMarkersDeleted;
        markers2.OnMarkersAdded += HandleMarkersAdded;
        markers2.OnMarkersChanged += HandleMarkersChanged;
        LSingleton<services.MissingAssigneeTracker>.Instance.OnEmailsChanged += HandleAssigneeTrackerUpdated;
        markers2.OnTagsChanged += HandleTagsChanged;
        markers2.OnCommentsReaded += HandleCommentsReaded;
        markers2.OnMarkersSynced += HandleMarkersSynced;
        Singleton<Markers2>.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
        Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += (list) =>
        {
            markerFilters.HandleSheetsChanged();
        };
        Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += (list) =>
        {
            markerFilters.HandleSheetsChanged();
        };
        Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += (list) =>
        {
            markerFilters.HandleSheetsChanged();
        };

        markerChat.OnCommentClicked += (c) =>
        {
            OnCommentClicked(c);
        };
        markerChat.OnMarkupsImageCommentClicked += (c) =>
        {
            OnMarkupsImageCommentClicked(c);
        };
        markerChat.OnAttachClicked += MarkerChat_OnAttachImageClicked;
        markerChat.OnZenrovexAttachClicked += MarkerChat_OnZenrovexAttachClicked;

        markersList.OnDeleteDone += OnDeleteDone;
        markersList.OnMultiSelectStartEdit += HandleStartedMultiSelect;
        markersList.OnMultiSelectCancel += HandleCancelMultiSelect;
        markersList.OnStateChanged += HandleListStateChanged;
        markersList.OnMultiSelectedMarkersChanged += () =>
        {
            RefreshInfoPanel();
        };

        markerInfo.OnTogglingSingleEditGUI += OnSingleInfoEditToggle;
        markerInfo.OnAppliedMultiEdit += HandleAppliedMultiEdit;
        markerInfo.OnCanceledMultiEdit += HandleCanceledMultiEdit;

        // Registers the filters panel as a list filter with order 0 and connects its clash filter
        // to the list.
        markerFilters.OrderID = 0;
        AddFilter(markerFilters);
        markersList.ConnectClashFilerRequest(markerFilters.customClashFilter);

        markerFilters.OnSecondPanelNeedChanged += MarkerFilters_SecondPanelNeedChanged;
        // Each change to the search text is forwarded to the filters panel as a custom search
        // filter.
        filterInput.OnFilterValueChanged += () =>
        {
            markerFilters.SetCustomSearchFilter(filterInput.TextField.Value);
        };
        animationController = GetComponent<GUIMarkersAnimation>();
        filtersButton.clickCallback += OnFlitersClicked;

        chatButton.clickCallback += OnChatClicked;

        infoButton.clickCallback += OnInfoClicked;

        toggleAllButton.clickCallback += ToggleMarkersClicked;

        // Taken from VRManager once; the VR toggle handler treats a null value as no VR input.
        vrInput = Singleton<VRManager>.Instance.Controllers;
        animationController.OnPanelShowed += AnimationController_OnPanelShowed;
        animationController.OnPanelHidden += AnimationController_OnPanelHidden;

        GlobalObservers.isProcoreRFIIntegrationActive.OnChanged += HandleProcoreIntegrationActiveChanged;

        // Any change in integration availability rebuilds the info panel so its
        // integration-related content matches.
        GlobalObservers.canOperateWithIntegrations.OnChanged += (bool canOperate) => {
            RefreshInfoPanel();
        };

    InitHotkeys();
    }

    /// <summary>
    /// Order used by the D-pad and VR handlers: ShowMoreIssueInfo opens the first hidden entry,
    /// ShowLessIssueInfo closes the last visible one.
    /// </summary>
    List<GUIMarkersAnimation.ePanel> openOrder = new List<GUIMarkersAnimation.ePanel>()
    {
        GUIMarkersAnimation.ePanel.CHAT,
        GUIMarkersAnimation.ePanel.INFO,
        GUIMarkersAnimation.ePanel.FILTERS,
    };
    Dictionary<GUIMarkersAnimation.ePanel, ToggleButton2> panel2btn;

    void HandleMarkersClosedWhenProjectClosed() {
        markersList.RebuildList();
    }

    /// <summary>
    /// The component always reports itself active to the toggle input system.
    /// </summary>
    bool IToggleConsumer.IsActive => true;

    /// <summary>
    /// Hotkey input is routed through one queue holding the info panel, chat and list, registered
    /// in that order.
    /// </summary>
    private void InitHotkeys()
    {
        queue = new ConsumersQueueAll("Markers", true);
        queue.Register(markerInfo);
        queue.Register(markerChat);
        queue.Register(markersList);
    }

    ConsumersQueueAll queue;

    /// <summary>
    /// Extension constants are stored without a dot because they are compared against
    /// TypeHelper.GetFileExtensionNoDot results.
    /// </summary>
    private const string evvirelExt = "vimmrk";
    private const string bcfExt = "bcfzip";
    private const string bcf21Ext = "bcf";
    private const string xlsxExt = "xlsx";

    /// <summary>
    /// Input is not handled here; it is passed straight to the queue built in InitHotkeys.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    /// <summary>
    /// After a load the list is rebuilt first so the selection is current, then both panels are
    /// refreshed even if hidden.
    /// </summary>
    void Markers2_OnMarkersLoaded()
    {
        markersList.RebuildList();
        RefreshInfoPanel(true);
        RefreshChatPanel(true);
    }

    void Start()
    {

        // Only the LIST panel is visible at start; the toggle buttons are then synced to that
        // state.
        animationController.SetVisibleAsDefault(GUIMarkersAnimation.ePanel.LIST);

        RefreshAllButtons();
    }

    /// <summary>
    /// A FILTERS_2 panel never stays open without FILTERS, so it is hidden here; the filters panel
    /// is also told it is closed whenever FILTERS is no longer visible.
    /// </summary>
    void AnimationController_OnPanelHidden(GUIMarkersAnimation.ePanel panel)
    {

        chatPanelVisible.Value = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT);
        if (animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS_2) && !animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS))
        {
            animationController.Hide(GUIMarkersAnimation.ePanel.FILTERS_2);
        }
        if (!animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS))
        {
            markerFilters.HandleThisPanelClosed();
        }

        RefreshAllButtons();
    }

    /// <summary>
    /// When the visible panel count times 256 exceeds the UI width, one panel makes room. Example:
    /// with four panels visible, 4 * 256 = 1024, which exceeds a width of 1000. If the panel just
    /// shown is FILTERS or FILTERS_2 the chat is hidden; otherwise the filter second panel is
    /// collapsed.
    /// </summary>
    void AnimationController_OnPanelShowed(GUIMarkersAnimation.ePanel panel)
    {
        chatPanelVisible.Value = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT);
        if (animationController.VisiblePanelsCount() * 256 > UnityHelpers.ui3ScreenWidth)
        {
            if (panel == GUIMarkersAnimation.ePanel.FILTERS || panel == GUIMarkersAnimation.ePanel.FILTERS_2)
            {
                animationController.Hide(GUIMarkersAnimation.ePanel.CHAT);
            }
            else
            {
                markerFilters.CollapseCustomFilterSecondPanel();
            }
        }

        RefreshAllButtons();
    }

    /// <summary>
    /// Shows or hides FILTERS_2 only when the filters panel's wish differs from the current state,
    /// so repeated notifications with the same need are ignored.
    /// </summary>
    void MarkerFilters_SecondPanelNeedChanged()
    {
        Action refresh = () =>
        {
            FirePanelsChanged();
        };
        bool secondPanelShowed = animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS_2);
        if (markerFilters.NeedSecondPanelOpened != secondPanelShowed)
        {
            if (markerFilters.NeedSecondPanelOpened)
            {
                animationController.Show(GUIMarkersAnimation.ePanel.FILTERS_2, refresh);
            }
            else
            {
                animationController.Hide(GUIMarkersAnimation.ePanel.FILTERS_2, refresh);
            }
        }
    }

    /// <summary>
    /// A click in the 3D scene keeps the list's current clash mode when the issue is unchanged; a
    /// click from the GUI passes the clash mode and clash id from the click data.
    /// </summary>
    void Markers2_OnMarkerClicked(Markers2.IssueClick clickData)
    {
        if (clickData.inScene)
        {

            markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(clickData.issue);

        }
        else
        {
            markersList.SelectMarker(clickData.issue, clickData.InClashMode, clickData.clashId);
        }
    }

    void Markers2_OnMarkerClashGroupIconClickedInGUI(MarkerComponent comp, bool openClashMode)
    {
        markersList.ToggleClashMode(comp, openClashMode);
    }

    public void AddFilter(IssueFilter filter)
    {
        markersList.AddFilter(filter);
    }

    public void RemoveFilter(IssueFilter filter)
    {
        markersList.RemoveFilter(filter);
    }

    MarkerComponent selectedIssue => markersList.selectedIssue;

    /// <summary>
    /// Chat and info are only refreshed when the selection changed; every change, selected or not,
    /// is forwarded to OnListStateChanged subscribers.
    /// </summary>
    void HandleListStateChanged(GUIMarkersList.ChangeData change)
    {
        if (change.SelectedChanged)
        {
            RefreshVisiblePanels();
        }

        if (OnListStateChanged != null)
        {
            OnListStateChanged(change);
        }
    }

    /// <summary>
    /// The list is re-sorted only while the issue tracker screen and list are showing; comments for
    /// the selected issue are synced regardless.
    /// </summary>
    void HandleMarkersSynced()
    {
        if (Singleton<IssueTrackerScreen>.Instance.Visible && markersList.isVisible())
        {
            // Handle new comments
            markersList.SortMarkers(true);
        }

        if (selectedIssue != null)
        {
            markers2.SyncComments(selectedIssue.data, null);
        }
    }

    public string GetFiltersString()
    {
        if (!string.IsNullOrEmpty(filterInput.TextField.Value))
        {
            return UserText.NoMatchesFound;
        }

        return markerFilters.GetFiltersString();
    }

    /// <summary>
    /// Each refresh method returns early when its panel is hidden, so only visible panels are
    /// rebuilt.
    /// </summary>
    void RefreshVisiblePanels()
    {
        RefreshChatPanel();
        RefreshInfoPanel();
    }

    /// <summary>
    /// A double click in the list only opens the chat; if it is already visible nothing happens.
    /// </summary>
    void HandleMarkerDoubleClickedInGUI(MarkerComponent comp)
    {
        if (!ChatVisible)
        {
            ToggleChat();
        }
    }

    /// <summary>
    /// Selects the issue and then opens at most one panel: when both flags are set an error is
    /// logged and, through the else-if, only the chat is opened. A user-created marker arrives here
    /// with openInfo only.
    /// </summary>
    public void OpenMarkersAndPanels(MarkerComponent comp, bool openChat, bool openInfo)
    {
        markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(comp);
        if (openChat & openInfo)
        {
            UnityEngine.Debug.LogError(@"animation wont work");
        }
        if (openChat && !ChatVisible)
        {
            ToggleChat();
        }
        else if (openInfo && !InfoVisible)
        {
            ToggleInfo();
        }
    }

    /// <summary>
    /// When the chat is already open the panel is not toggled; the optional input data is written
    /// into the existing chat input instead.
    /// </summary>
    public void OpenChatPanel(ChatMessageController.Data? inputData = null)
    {
        if (!ChatVisible)
        {
            ToggleChat(inputData);
        }
        else
        {
            if (inputData.HasValue)
            {
                markerChat.FillInputData(inputData.Value);
            }
        }
    }

    public void ClearFilterInput()
    {
        filterInput.Clear();
    }

    public void ClearSelectedMarker()
    {
        markersList.ClearSelectedMarker();
    }

    private void HandleMarkersAdded(List<MarkerComponent> comps)
    {
        markersList.AddNewMarkers(comps);
    }

    /// <summary>
    /// After the list applies the changes, the change for the selected issue is found by GUID. The
    /// info panel is refreshed only when its field flags include TAGS; subscribers to
    /// OnSelectedMarkerPropsChanged get every field change of that issue.
    /// </summary>
    private void HandleMarkersChanged(List<Markers2.IssueChange> changes)
    {
        markersList.HandleMarkersChanged(changes);
        if (selectedIssue != null)
        {
            Guid curIssueGuid = selectedIssue.data.GUID;
            var changeItem = changes.Find(ch => ch.issue.data.GUID == curIssueGuid);

            if (changeItem != null)
            {
                if ((changeItem.fields & vim.Marker.Field.TAGS) != 0)
                    RefreshInfoPanel();

                if (OnSelectedMarkerPropsChanged != null)
                    OnSelectedMarkerPropsChanged(changeItem.issue, changeItem.fields);
            }
        }
    }

    /// <summary>
    /// The marker is wrapped in a single IssueChange so the list updates its row the same way as
    /// for store changes.
    /// </summary>
    public void HandleMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> comments)
    {
        markersList.HandleMarkersChanged(new List<Markers2.IssueChange> { new Markers2.IssueChange(marker) });
        markerChat.HandleMarkerCommentsAdded(marker, comments);
    }

    /// <summary>
    /// When the selected issue is among the deleted ones, the list first moves the selection to
    /// another marker and only then removes them, so the selection never points at a deleted row.
    /// </summary>
    private void OnMarkersDeleted(List<MarkerComponent> comps)
    {
        if (selectedIssue != null)
        {
            var cur_guid = selectedIssue.data.GUID;

            var el = comps.Exists(m => m.data.GUID == cur_guid);
            if (el)
            {
                markersList.SelectNextMarker(comps);
            }
        }

        markersList.DeleteMarkers(comps);

    }

    void HandleAssigneeTrackerUpdated()
    {
        markerFilters.HandleAssigneeTrackerUpdated();
    }

    /// <summary>
    /// A project switch clears the search text, re-enables the toolbar operations and refreshes the
    /// sheet list in the filters.
    /// </summary>
    void HandleLoadedProjectChanged(ralveto.Project obj)
    {
        filterInput.Clear();

        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(true);
        }

        markerFilters.HandleSheetsChanged();
    }

    void HandleTagsChanged()
    {
        markerFilters.HandleTagsChanged();
    }

    void HandleCommentsReaded(MarkerComponent comp)
    {
        markersList.HandleCommentsReaded(comp);
    }

    /// <summary>
    /// Both events start with an empty delegate so they can be raised without a null check; Awake
    /// forwards the chat's matching events through them.
    /// </summary>
    public event Action<vim.Marker.Comment> OnCommentClicked = delegate {};
    public event Action<vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked = delegate {};

    /// <summary>
    /// The chat state passed along records IssueTracker as the mode to return to after viewing the
    /// attachment.
    /// </summary>
    void MarkerChat_OnAttachImageClicked(GUIMarkerChat.AttachClick clickData)
    {
        GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, Markers2.eGoBackToChatModes.IssueTracker));
    }

    void MarkerChat_OnZenrovexAttachClicked(GUIMarkerChat.ZenrovexAttachClick clickData)
    {
        GUIMarkerChat.ShowZenrovexAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, Markers2.eGoBackToChatModes.IssueTracker));
    }

    /// <summary>
    /// While single-issue editing is on, toolbar operations, the top bar and the list, filter and
    /// chat panels are blocked, and any delete or export mode is left first; turning editing off
    /// reverses the blocking.
    /// </summary>
    void OnSingleInfoEditToggle(bool editEnabled)
    {
        if (currentToolbar != null)
        {
            currentToolbar.ToggleOperationsActive(!editEnabled);
        }

        if (editEnabled)
        {
            if (markersList.IsInDeleteMode())
            {
                markersList.HideDeleteView();
            }
            if (markersList.IsInExportMode())
            {
                markersList.HideExportView();
            }
        }

        topBar2.setEnabled(!editEnabled);
        markersList.ToggleBlock(editEnabled);
        markerFilters.ToggleBlock(editEnabled);
        markerChat.ToggleBlock(editEnabled);
    }

    /// <summary>
    /// Opens a multi-select file dialog and imports each chosen file. Files with a bcf or bcfzip
    /// extension go through the BCF importer, everything else through the native import.
    /// </summary>
    public void OnImportClicked()
    {
        // Per file: a BCF import needs a scene, so when the project has one that is not loaded,
        // the import runs from the scene loader's callback; otherwise it runs at once. An
        // exception logs, shows an error for that path and breaks out of the loop, so later files
        // and the statistic for the failed one are skipped.
        Action<string[]> do_act = (string[] paths) =>
            {
                foreach (string path in paths)
                {
                    string ext = TypeHelper.GetFileExtensionNoDot(path);
                    bool ext_is_bcf = (ext == bcfExt || ext == bcf21Ext);
                    if (ext_is_bcf)
                    {
                        try
                        {
                            Action<SceneLoader.StateEnum> on_state = (state) =>
                            {
                                vim.Marker.api.ImportFromBCF(path, FindTarget);
                            };

                            if (LoadedProject.ProjectHasScene() && SceneLoader.State == SceneLoader.StateEnum.NotLoaded)
                            {
                                SceneScreen.LoadTheSceneIfNotLoaded(on_state, false);
                            }
                            else
                            {
                                on_state(SceneLoader.StateEnum.NotLoaded);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                            MessageBoxPopup.Instance.ShowError(UserText.GetLocalizedString("An error occurred while importing file '{0}'"), path);
                            break;
                        }
                    }
                    else
                    {
                        vim.Marker.api.Import(path);
                    }
                    Statistics.AddStat(vim.StatActionType.im_import, "type", ext_is_bcf ? "BCF" : "Vimmrk");
                }
            };

        // If any chosen path is BCF, the viewer scene properties are requested first and the whole
        // batch is imported from that callback; with no BCF file the batch runs immediately. A
        // cancelled dialog does nothing.
        Action<bool, string[]> chosen_cb = (bool chosen, string[] paths) =>
        {
            if (chosen)
            {
                bool have_bcf = false;
                foreach(string path in paths)
                {
                    string ext = TypeHelper.GetFileExtensionNoDot(path);
                    if (ext == bcfExt || ext == bcf21Ext)
                    {
                        have_bcf = true;
                        break;
                    }
                }

                if (have_bcf)
                {
                    amazon.lib.RevisionControl.Prj4_RequestViewerScenePropsViewer(LoadedProject.Instance,
                        (ignore) =>
                        {
                            do_act(paths);
                        },
                        null);
                }
                else
                {
                    do_act(paths);
                }
            }
        };

        // Three dialog filters: all supported types, the native format alone, and both BCF
        // extensions, e.g. "*.bcf;*.bcfzip".
        string bcf21_bcf_filter = $"*.{bcf21Ext};*.{bcfExt}";
        Dictionary<string, string> dialogExtFilter = new Dictionary<string, string>
        {
            { $"All (*.{evvirelExt}, *.{bcf21Ext}, *.{bcfExt})", $"*.{evvirelExt};{bcf21_bcf_filter}" },
            { $"Evvirel (*.{evvirelExt})", $"*.{evvirelExt}" },
            { $"BCF (*.{bcf21Ext}, *.{bcfExt})", bcf21_bcf_filter }
        };

        NativeDialogs.OpenSelectFileDialog(chosen_cb,
                                        dialogExtFilter,
                                        true);
    }

    /// <summary>
    /// Gives the BCF importer a 3D point for a marker: a collider raycast hit is preferred, then
    /// the centre of the marker's cube. If both fail it returns false and the output is a default
    /// vector.
    /// </summary>
    bool FindTarget(vim.Marker marker, out vim.Vector3 target)
    {
        target = new vim.Vector3();
        Vector3? pos = MarkersHelper.RayCastColliders(marker);
        if (pos != null)
        {
            target = ((Vector3)pos).ToMrkrV3();
            return true;
        }

        pos = MarkersHelper.GetCubeCenter(marker);
        if (pos != null)
        {
            target = ((Vector3)pos).ToMrkrV3();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Button states are 1 for visible and 0 for hidden; the toggle-all button is on whenever more
    /// than one panel is visible.
    /// </summary>
    void RefreshAllButtons()
    {
        filtersButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS) ? 1 : 0;
        chatButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT) ? 1 : 0;
        infoButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.INFO) ? 1 : 0;
        toggleAllButton.CurrentState = animationController.IsVisibleMoreThanOne() ? 1 : 0;
    }

    /// <summary>
    /// With more than one panel visible every panel is hidden; otherwise all are shown. Chat and
    /// info are refreshed after the show only if they were hidden before, since an already open
    /// panel is current. The panel-count event fires right after the request, not when the
    /// animation ends.
    /// </summary>
    void ToggleMarkersClicked()
    {
        if (animationController.IsVisibleMoreThanOne())
        {
            animationController.HideAll(RefreshAllButtons);
        }
        else
        {
            bool wasChatVisible = ChatVisible;
            bool wasInfoVisible = InfoVisible;

            Action onFinish = () =>
            {
                RefreshAllButtons();

                if (!wasChatVisible && ChatVisible)
                {
                    RefreshChatPanel();
                }

                if (!wasInfoVisible && InfoVisible)
                {
                    RefreshInfoPanel();
                }
            };
            ShowAll(onFinish);
        }
        FirePanelsChanged();
    }

    /// <summary>
    /// Panels are shown one after another through chained callbacks, ending with CHAT and onFinish.
    /// FILTERS_2 is included only when the filters need it and the UI width is at least 1280; on a
    /// narrower screen the second filter panel is collapsed first.
    /// </summary>
    void ShowAll(Action onFinish)
    {

        if (!markerFilters.NeedSecondPanelOpened)
        {
            animationController.Show(GUIMarkersAnimation.ePanel.INFO, () =>
            {
                animationController.Show(GUIMarkersAnimation.ePanel.FILTERS, () =>
                {
                    animationController.Show(GUIMarkersAnimation.ePanel.CHAT, onFinish);
                });
            });
        }
        else
        if (UnityHelpers.ui3ScreenWidth >= 1280)
        {
            animationController.Show(GUIMarkersAnimation.ePanel.INFO, () =>
            {
                animationController.Show(GUIMarkersAnimation.ePanel.FILTERS, () =>
                {
                    animationController.Show(GUIMarkersAnimation.ePanel.FILTERS_2, () =>
                    {
                        animationController.Show(GUIMarkersAnimation.ePanel.CHAT, onFinish);
                    });
                });
            });
        }
        else
        {
            markerFilters.CollapseCustomFilterSecondPanel();
            animationController.Show(GUIMarkersAnimation.ePanel.INFO, () =>
            {
                animationController.Show(GUIMarkersAnimation.ePanel.FILTERS, () =>
                {
                    animationController.Show(GUIMarkersAnimation.ePanel.CHAT, onFinish);
                });
            });
        }
    }

    /// <summary>
    /// Subscribed to the search field's ShouldChangeValue while a list mode is active so every edit
    /// is rejected.
    /// </summary>
    bool ReturnFalse(string arg1, string arg2)
    {
        return false;
    }

    /// <summary>
    /// Ignored in clash-group mode. Any open edit panel is closed and the other list modes are left
    /// before multi-select starts.
    /// </summary>
    public void OnMultiSelectClicked()
    {
        if (markersList.isClashGroupMode)
        {
            return;
        }

        markerInfo.ForceCloseAnyEditPanel();

        topBar2.setEnabled(false);

        if (markersList.IsInDeleteMode())
        {
            HideDeleteView();
        }

        if (markersList.IsInExportMode())
        {
            HideExportView();
        }

        ShowMultiSelectView();
    }


    /// <summary>
    /// Guarded by the mode check so the ReturnFalse subscription is added only once. The info panel
    /// is opened if its button is off, or refreshed if already open, so it shows the
    /// multi-selection; info and chat stay blocked until editing starts.
    /// </summary>
    void ShowMultiSelectView()
    {
        if (!markersList.IsInMultiSelectMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.ToggleMultiselect(true);
            }
            markersList.ShowMultiSelectView();
            markerFilters.ToggleBlock(true);

            if (infoButton.IsOff)
            {
                ToggleInfo();
            }
            else
            {
                RefreshInfoPanel();
            }
            markerInfo.ToggleBlock(true);
            markerChat.ToggleBlock(true);
            filterInput.TextField.ShouldChangeValue += ReturnFalse;
        }
    }

    /// <summary>
    /// When the user starts editing the selection, the info panel is unblocked for the edit while
    /// the list and its multi-select bar are locked.
    /// </summary>
    void HandleStartedMultiSelect()
    {
        markerInfo.ToggleBlock(false);
        markersList.ToggleBlock(true);
        markersList.ToggleMultiSelectBar(false);
    }

    void HandleCancelMultiSelect()
    {
        HideMultiSelectView();

        topBar2.setEnabled(true);

        RefreshInfoPanel();
    }

    /// <summary>
    /// Cancelling the edit returns to plain multi-select: info is blocked again and the list and
    /// its bar are usable.
    /// </summary>
    void HandleCanceledMultiEdit()
    {
        markerInfo.ToggleBlock(true);
        markersList.ToggleBlock(false);
        markersList.ToggleMultiSelectBar(true);
    }

    void HandleAppliedMultiEdit()
    {
        HideMultiSelectView();

        topBar2.setEnabled(true);
        RefreshInfoPanel();
    }


    /// <summary>
    /// Undoes ShowMultiSelectView only while the list is in multi-select mode, keeping the
    /// ReturnFalse add and remove balanced; the info panel then returns to the single-issue view.
    /// </summary>
    void HideMultiSelectView()
    {
        if (markersList.IsInMultiSelectMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(true);
                currentToolbar.ToggleMultiselect(false);
            }
            markerFilters.ToggleBlock(false);
            markerInfo.ToggleBlock(false);
            markerChat.ToggleBlock(false);
            markersList.ToggleBlock(false);
            markersList.HideMultiSelectView();
            filterInput.TextField.ShouldChangeValue -= ReturnFalse;
            RefreshInfoPanel();
        }
    }

    public void OnUpdateBCFClicked()
    {
        HandleExportClicked(true);
    }

    public void OnExportClicked()
    {
        HandleExportClicked(false);
    }

    /// <summary>
    /// Shared entry for export and BCF update; ignored in clash-group mode. Delete and multi-select
    /// modes are left before the export view opens.
    /// </summary>
    void HandleExportClicked(bool isUpdateBCF)
    {
        if (markersList.isClashGroupMode)
        {
            return;
        }
        markerInfo.ForceCloseAnyEditPanel();

        topBar2.setEnabled(false);

        if (markersList.IsInDeleteMode())
        {
            HideDeleteView();
        }

        if (markersList.IsInMultiSelectMode())
        {
            HideMultiSelectView();
        }

        ShowExportView(isUpdateBCF);
    }

    /// <summary>
    /// Both export handlers are removed before one is added, so exactly one of HandleBCFExport or
    /// HandleStandardExport answers the list's OnExportDone, whichever mode was used last.
    /// </summary>
    void ShowExportView(bool isUpdateBCF)
    {

        if (!markersList.IsInExportMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.ToggleUpdateBFF(isUpdateBCF);
                currentToolbar.ToggleExport(!isUpdateBCF);
            }

            markersList.OnExportDone -= HandleStandardExport;
            markersList.OnExportDone -= HandleBCFExport;

            if (isUpdateBCF)
            {
                markersList.OnExportDone += HandleBCFExport;
            }
            else
            {
                markersList.OnExportDone += HandleStandardExport;
            }

            markersList.ShowExportView();
            markerFilters.ToggleBlock(true);

            markerInfo.ToggleBlock(true);
            markerChat.ToggleBlock(true);
            filterInput.TextField.ShouldChangeValue += ReturnFalse;
        }
    }

    /// <summary>
    /// Mirrors ShowExportView and, like it, acts only while the list is in export mode.
    /// </summary>
    void HideExportView()
    {
        if (markersList.IsInExportMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(true);
                currentToolbar.ToggleUpdateBFF(false);
                currentToolbar.ToggleExport(false);
            }
            markerFilters.ToggleBlock(false);
            markerInfo.ToggleBlock(false);
            markerChat.ToggleBlock(false);
            markersList.HideExportView();

            filterInput.TextField.ShouldChangeValue -= ReturnFalse;
        }
    }

    /// <summary>
    /// Update-BCF export: the target is picked with a single-file open dialog limited to .bcf; only
    /// the first path is used, and only when a file was chosen. An empty selection ends without a
    /// dialog.
    /// </summary>
    void HandleBCFExport()
    {
        var selected = GetSelectedMarkersAndCloseExportView();
        if (selected.Any())
        {
            Action<bool, string[]> onFinish = (bool chosen, string[] paths) =>
            {
                OnExportFileChosen(chosen, chosen ? paths[0] : null, selected, true);
            };

            var viewerFilter = new Dictionary<string, string> { { $"BCF (*.{bcf21Ext})", $"*.{bcf21Ext}" } };
            NativeDialogs.OpenSelectFileDialog(onFinish, viewerFilter, false);
        }
    }

    /// <summary>
    /// Standard export offers the native, BCF and Excel formats with the native one as default. The
    /// suggested name is "&lt;project title&gt;_issues" for several issues, or "issue_&lt;Id&gt;"
    /// for one, e.g. "issue_42".
    /// </summary>
    void HandleStandardExport()
    {
        var selected = GetSelectedMarkersAndCloseExportView();
        if (selected.Any())
        {
            Action<bool, string> onFinish = (bool chosen, string path) =>
            {
                OnExportFileChosen(chosen, path, selected, false);
            };

            string targetName = string.Empty;
            if (selected.Count > 1)
            {
                targetName = string.Format("{0}_issues", LoadedProject.Instance.Title);

            }
            else
            {
                targetName = "issue_" + selected.First().Id.ToString();
            }

            string outFilter = string.Empty;
            var extFilters = new List<NativeDialogs.ExtensionFilter>();
            extFilters.Add(new NativeDialogs.ExtensionFilter(evvirelExt, "Evvirel"));
            extFilters.Add(new NativeDialogs.ExtensionFilter(bcf21Ext, "BCF"));
            extFilters.Add(new NativeDialogs.ExtensionFilter(xlsxExt, "Excel"));

            outFilter = NativeDialogs.MakeExtensionFilterString(extFilters);
            string def_ext = evvirelExt;

            NativeDialogs.ShowSaveFileDialog(onFinish, targetName, outFilter, def_ext);
        }
    }

    /// <summary>
    /// The selection is read before the export view is hidden, then the top bar is re-enabled; the
    /// returned list holds marker data, not list rows.
    /// </summary>
    List<vim.Marker> GetSelectedMarkersAndCloseExportView()
    {
        var selected = markersList.GetSelected().ConvertAll(m => m.markerComponent.data);

        HideExportView();
        topBar2.setEnabled(true);

        return selected;
    }

    void OpenFileInExplorer(string path)
    {
        TypeHelper.TryShowPathInExplorer(path);
    }

    /// <summary>
    /// Runs ExportImpl under the progress screen. Cancelling or finishing requests cancellation of
    /// the shared progress object if it has not ended; on finish the features state is reverted
    /// and, for a completed run, the exported file is shown in the file explorer.
    /// </summary>
    void OnExportFileChosen(bool chosen, string path, List<vim.Marker> selectedMarkers, bool IsUpdateBCF)
    {

        if (!chosen) return;

        var task = ExportImpl(selectedMarkers, path, IsUpdateBCF);

        Action<IEnumerableProcess> OnDone = (proc) => {
            if (exportProgressAsync != null && !exportProgressAsync.TaskEnded)
            {
                exportProgressAsync.CancelRequest();
            }

            Singleton<application.logic.FeaturesController>.Instance.RevertState();

            if (proc.IsCompleted) OpenFileInExplorer(path);
        };

        Action<UserDecisionEnum> OnCancel = (result) =>
        {
            if (exportProgressAsync != null && !exportProgressAsync.TaskEnded)
            {
                exportProgressAsync.CancelRequest();
            }
        };

        ProgressScreen.Run(task, OnCancel, OnDone);
    }

    /// <summary>
    /// Set by each ExportImpl run and read by the cancel and done callbacks in OnExportFileChosen.
    /// </summary>
    private ralveto.ProgressAsync exportProgressAsync;

    float ExportingProgress { get; set; }

    /// <summary>
    /// Returns null when there are no failed markers or the marker API is not open. For a cloud
    /// project the text lists the failed ids, e.g. "12, 15" for two markers; for a local project it
    /// gives only the count.
    /// </summary>
    public static string ExportWarning(List<vim.Marker> markers_err)
    {
        if (markers_err != null && markers_err.Count > 0 && vim.Marker.api.IsOpen())
        {
            if (vim.Marker.api.CurrentProjectReference().IsCloudProject())
            {
                System.Text.StringBuilder comma_separated_list_of_issue_ids = new System.Text.StringBuilder();
                bool first = true;
                foreach (var m in markers_err)
                {
                    if (!first) comma_separated_list_of_issue_ids.Append(", ");
                    first = false;
                    comma_separated_list_of_issue_ids.Append(m.Id.ToString());
                }
                return string.Format(UserText.ExportCloudWarning, markers_err.Count, comma_separated_list_of_issue_ids.ToString());

            }
            else
            {
                return string.Format(UserText.ExportLocalWarning, markers_err.Count);
            }
        }
        return null;
    }

    /// <summary>
    /// Progress iterator: it starts the export through callbacks, then yields ExportingProgress
    /// until the finish callback has marked both the exporter and the progress object as ended, and
    /// yields 1 last. The progress callback writes into ExportingProgress as the work advances.
    /// </summary>
    private System.Collections.Generic.IEnumerable<float> ExportImpl(List<vim.Marker> markers, string path, bool IsUpdateBCF)
    {
        ExportingProgress = 0;
        bool exporterFinished = false;

        // BCF output is used for an update, or when the chosen path ends in the bcf extension.
        bool doExportInBCF = IsUpdateBCF || TypeHelper.GetFileExtensionNoDot(path) == bcf21Ext;

        Action<vim.MarkerAPI, vim.MarkerAPI.TaskExportFile.Operation, amazon.lib.ResultInfo, Action<bool?>> skipRequest = null;

        exportProgressAsync = new ralveto.ProgressAsync((progress) =>
        {
            ExportingProgress = progress.Get();
        }, true);

        ralveto.ProgressAsync exportProgress = exportProgressAsync;

        // Ends the loop below in every case. Interrupted results are not traced as errors; on
        // success, any failed markers become a warning through ExportWarning.
        Action<vim.MarkerAPI, ResultInfo, List<vim.Marker>> finish = (vim.MarkerAPI api, ResultInfo result, List<vim.Marker> markers_err) => {
            exporterFinished = true;
            exportProgress.TaskEnded = true;
            ExportingProgress = 1;

            if (!result.IsOk)
            {
                if (result.res != amazon.lib.Result.Interrupted)
                    Trace.Error(result.ToString());
            }
            else
            {
                string warn = ExportWarning(markers_err);
                if (warn != null) Trace.Warning(warn);
            }
        };

        // Excel goes through the service only when a client exists and is connected; otherwise an
        // xlsx path falls to the non-BCF export branch below.
        bool is_excel_export = !doExportInBCF && TypeHelper.GetFileExtensionNoDot(path) == xlsxExt;
        if (ServiceClient.Singleton != null
            && ServiceClient.Singleton.IsConnected
            && is_excel_export
            )
        {
            Statistics.AddStat(vim.StatActionType.im_export, "type", "Excel");

            // The marker export is requested without a file path first. Failed markers are then
            // dropped before Excel export: with 5 markers and 2 failures, 3 GUIDs are sent after
            // the cache flush. A failed first step calls finish directly.
            vim.Marker.api.RequestExportFile(
                (vim.MarkerAPI api, ResultInfo res, List<vim.Marker> markers_err) => {
                    if (res.IsOk)
                    {
                        if (markers_err?.Count > 0)
                        {
                            var core_markers = new List<vim.Marker>(markers);
                            foreach (var m in markers_err)
                                core_markers.Remove(m);
                            markers = core_markers;
                        }

                        RevisionControl.MarkesrApi_FlushCache();
                        ViewerMaster.instance.RequestExportToExcel(vim.Marker.api.CurrentProjectReference(),
                            LoadedProject.Instance.Title,
                            markers.ConvertAll(m => m.GUID.ToString()),
                            path,
                            (ResultInfo resInfo) => {
                                finish(api, resInfo, markers_err);
                            });
                    } else
                    {
                        finish(api, res, markers_err);
                    }
                },
                markers,
                false,
                false,
                false,
                null,
                skipRequest,
                exportProgress);
        }
        else
        {
            Statistics.AddStat(vim.StatActionType.im_export, "type", doExportInBCF ? "BCF" : "Vimmrk");

            // BCF export first requests the viewer scene properties and starts the file export
            // from that callback; other formats export at once.
            if (doExportInBCF)
            {
                amazon.lib.RevisionControl.Prj4_RequestViewerScenePropsViewer(LoadedProject.Instance,
                    (ignore) => vim.Marker.api.RequestExportFile(finish,
                        markers,
                        doExportInBCF,
                        IsUpdateBCF,
                        false,
                        path,
                        skipRequest,
                        exportProgress),
                    null);
            }
            else
            {
                vim.Marker.api.RequestExportFile(finish,
                    markers,
                    doExportInBCF,
                    IsUpdateBCF,
                    false,
                    path,
                    skipRequest,
                    exportProgress);
            }
        }

        ProgressScreen.OperationName = string.Format(UserText.Exporting, string.Empty);
        ProgressScreen.Information = string.Empty;

        // Both flags are set only by finish, so the iterator keeps yielding until the export calls
        // back.
        while (!exportProgress.TaskEnded || !exporterFinished)
        {
            yield return ExportingProgress;
        }

        yield return 1;
    }

    /// <summary>
    /// Gamepad and VR panel toggling only runs while the issue tracker screen is visible.
    /// </summary>
    void Update()
    {
        if (!Singleton<IssueTrackerScreen>.Instance.Visible) return;

        TogglePanelsWithXboxUpdate();
        TogglePanelsWithViveUpdate();
    }

    /// <summary>
    /// Only one action per frame: pad down-right closes a panel and returns before the down-left
    /// check that opens one.
    /// </summary>
    void TogglePanelsWithViveUpdate()
    {
        if (vrInput != null && vrInput.UseRightPadForGuiScroll)
        {
            if (vrInput.RightControllerDpadDownRight())
            {
                ShowLessIssueInfo();
                return;
            }
            if (vrInput.RightControllerDpadDownLeft())
            {
                ShowMoreIssueInfo();
            }
        }
    }

    /// <summary>
    /// Tracks whether the D-pad was pressed last frame so a held press triggers only once.
    /// </summary>
    private bool wasDpadX;

    /// <summary>
    /// Axis values with magnitude below 0.01 count as released and reset the edge flag. On a fresh
    /// press, a negative value opens the next panel and a positive one closes the last.
    /// </summary>
    void TogglePanelsWithXboxUpdate()
    {
        float dpadX = 0;
        if (!InputSpaceWare.IsSpinningBugPresent)
        {
            dpadX = Input.GetAxis("360DpadX");
        }

        if (Mathf.Abs(dpadX) < 0.01f)
        {
            wasDpadX = false;
            return;
        }

        if (!wasDpadX)
        {
            if (dpadX < 0)
            {
                ShowMoreIssueInfo();
            }
            else
            {
                ShowLessIssueInfo();
            }
        }
        wasDpadX = true;
    }


    /// <summary>
    /// Does nothing when the animation controller reports the maximum panels visible. Example: with
    /// CHAT visible and INFO hidden, INFO opens; the chat gets a refresh after its animation.
    /// </summary>
    void ShowMoreIssueInfo()
    {
        if (animationController.IsMaximumPanelsVisible()) return;

        foreach (var view in openOrder)
        {
            if (!animationController.IsVisible(view))
            {
                if (panel2btn.ContainsKey(view))
                {
                    var btn = panel2btn[view];
                    if (view == GUIMarkersAnimation.ePanel.CHAT)
                    {
                        OnViewButtonClicked(btn, view, () =>
                        {
                            RefreshChatPanel();
                        });
                    }
                    else
                    {
                        OnViewButtonClicked(btn, view);
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Walks openOrder backwards, so FILTERS closes before INFO, and INFO before CHAT.
    /// </summary>
    void ShowLessIssueInfo()
    {
        for (int i = openOrder.Count - 1; i >= 0; i--)
        {
            var view = openOrder[i];
            if (animationController.IsVisible(view))
            {
                if (panel2btn.ContainsKey(view))
                {
                    var btn = panel2btn[view];
                    OnViewButtonClicked(btn, view);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Ignored in clash-group mode. Any open edit panel is closed and export or multi-select mode
    /// is left before the delete view opens.
    /// </summary>
    public void OnDeleteClicked()
    {
        if (markersList.isClashGroupMode)
        {
            return;
        }

        markerInfo.ForceCloseAnyEditPanel();

        topBar2.setEnabled(false);

        if (markersList.IsInExportMode())
        {
            HideExportView();
        }

        if (markersList.IsInMultiSelectMode())
        {
            HideMultiSelectView();
        }

        ShowDeleteView();
    }



    /// <summary>
    /// Guarded by the mode check so toolbar state and the ReturnFalse subscription change only on
    /// entry.
    /// </summary>
    void ShowDeleteView()
    {
        if (!markersList.IsInDeleteMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(false);
                currentToolbar.ToggleDelete(true);
            }
            markersList.ShowDeleteView();
            markerFilters.ToggleBlock(true);
            markerInfo.ToggleBlock(true);
            markerChat.ToggleBlock(true);
            filterInput.TextField.ShouldChangeValue += ReturnFalse;
        }
    }

    void HideDeleteView()
    {
        if (markersList.IsInDeleteMode())
        {
            if (currentToolbar != null)
            {
                currentToolbar.ToggleOperationsActive(true);
                currentToolbar.ToggleDelete(false);
            }
            markerFilters.ToggleBlock(false);
            markerInfo.ToggleBlock(false);
            markerChat.ToggleBlock(false);
            markersList.HideDeleteView();
            filterInput.TextField.ShouldChangeValue -= ReturnFalse;
        }
    }


    /// <summary>
    /// Called when the list finishes a deletion; leaves delete mode and unlocks the top bar.
    /// </summary>
    void OnDeleteDone()
    {
        HideDeleteView();
        topBar2.setEnabled(true);
    }

    void OnFlitersClicked()
    {
        OnViewButtonClicked(filtersButton, GUIMarkersAnimation.ePanel.FILTERS);
    }

    void OnChatClicked()
    {
        ToggleChat();
    }

    /// <summary>
    /// The chat is filled even while hidden before the show animation, so it opens with content,
    /// and is refreshed again when the animation ends.
    /// </summary>
    void ToggleChat(ChatMessageController.Data? inputData = null)
    {
        RefreshChatPanel(true, inputData);

        OnViewButtonClicked(chatButton, GUIMarkersAnimation.ePanel.CHAT, () =>
        {
            RefreshChatPanel();
        });
    }

    void OnInfoClicked()
    {
        ToggleInfo();
    }

    void ToggleInfo()
    {
        RefreshInfoPanel(true);

        OnViewButtonClicked(infoButton, GUIMarkersAnimation.ePanel.INFO);
    }

    /// <summary>
    /// The multi-select view takes every selected list row; otherwise the single view shows the
    /// selected issue with the list's clash id, or an empty view when nothing is selected.
    /// </summary>
    void RefreshInfoPanel(bool evenIfHidden = false)
    {
        if (InfoVisible || evenIfHidden)
        {

            if (markersList.IsInMultiSelectMode())
            {
                markerInfo.RefreshMultipleView(markersList.GetSelected().ConvertAll(m => m.markerComponent));
            }
            else
            {
                if (selectedIssue != null)
                {
                    markerInfo.RefreshSingleView(selectedIssue, markersList.selectedClashId);


                }
                else
                {
                    markerInfo.RefreshSingleView(null, null);
                }
            }
        }
    }

    /// <summary>
    /// Without a selection the chat is cleared and any input data is dropped; with one it is
    /// refreshed and then given the input data.
    /// </summary>
    void RefreshChatPanel(bool evenIfHidden = false, ChatMessageController.Data? inputData = null)
    {
        if (ChatVisible || evenIfHidden)
        {

            if (selectedIssue != null)
            {
                markerChat.Refresh(selectedIssue, markersList.selectedClashId);
                if (inputData.HasValue)
                {
                    markerChat.FillInputData((ChatMessageController.Data)inputData);
                }
            }
            else
            {
                markerChat.Clear();
            }

        }
    }

    void HandleProcoreIntegrationActiveChanged(bool active)
    {
        RefreshInfoPanel();
    }
    
    bool ChatVisible => animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT);

    bool InfoVisible => animationController.IsVisible(GUIMarkersAnimation.ePanel.INFO);

    /// <summary>
    /// The button's current state, not the animation controller, decides between hide and show.
    /// Hiding FILTERS also hides FILTERS_2; showing FILTERS also shows FILTERS_2 when the filters
    /// need it. The final callback syncs buttons, runs the caller's action, then reports the panel
    /// count.
    /// </summary>
    void OnViewButtonClicked(ToggleButton2 button, GUIMarkersAnimation.ePanel view, Action onAnimationFinish = null)
    {
        Action onFinish = () =>
        {
            RefreshAllButtons();
            if (onAnimationFinish != null)
            {
                onAnimationFinish();
            }
            FirePanelsChanged();
        };
        if (button.CurrentState == 1)
        {
            if (view == GUIMarkersAnimation.ePanel.FILTERS)
            {
                animationController.Hide(view, () =>
                {
                    animationController.Hide(GUIMarkersAnimation.ePanel.FILTERS_2, onFinish);
                });
            }
            else
            {
                animationController.Hide(view, onFinish);
            }
        }
        else
        {
            if (view == GUIMarkersAnimation.ePanel.FILTERS && markerFilters.NeedSecondPanelOpened)
            {
                animationController.Show(view, () =>
                {
                    animationController.Show(GUIMarkersAnimation.ePanel.FILTERS_2, onFinish);
                });
            }
            else
            {
                animationController.Show(view, onFinish);
            }
        }
    }

    /// <summary>
    /// Returns the screen to its neutral state: filters closed, edits closed, every list mode left
    /// and the top bar enabled. Each Hide call checks its own mode, so calling this with no mode
    /// active is harmless.
    /// </summary>
    public void Clean()
    {
        markerFilters.HandleThisPanelClosed();
        markerInfo.ForceCloseAnyEditPanel();
        HideDeleteView();
        HideExportView();
        HideMultiSelectView();
        topBar2.setEnabled(true);
    }
}
