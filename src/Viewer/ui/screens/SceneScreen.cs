/*
 * Coordinates the 3D scene view with the issue tracker panel, the large snapshot preview, the
 * fullscreen toolbar and the bottom toolbar. Awake wires events from the issue tracker, the marker
 * list, the scene loader and Markers2 into RefreshView, RefreshLayout, RefreshMarkups and
 * UpdateBottomToolbarVisibility. Those methods do not keep their own flags: each time they run,
 * they recompute enabled states, margins and button sets from the current singletons. Open and
 * ProcessStateChanging decide whether the issue tracker is shown and which issue mode suits the
 * selected issue. Static helpers load the scene on demand behind a progress screen, may show a
 * navigation mode choice, and then run a callback with the resulting load state. The issue
 * creation and edit paths build OpenData with return and cancel callbacks and pass it to the
 * markup editor, often after an asynchronous snapshot download or screenshot.
 */
#region

using System;
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using async;
using aux;
using collaboration;
using global::input2;
using iGUI;
using issue;
using markup.create;
using section;
using test;
using tips;
using ui.common.ActionsSaver;
using ui.navigation;
using ui5;
using UnityEngine;
using ralveto;
using vim;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;
using Screen = ui.common.Screen;
using Element = ui.common.Element;
using IMarkupsPack = markup.IMarkupsPack;

#endregion

namespace ui.screens
{
    /// <summary>
    /// Takes part in hotkey input through IConsumer, which forwards to a queue built in Start. It
    /// reports itself active as an IToggleConsumer only while Visible.
    /// </summary>
    public class SceneScreen : Screen, ITHandler, IToggleConsumer, IConsumer
    {
        /// <summary>
        /// Static helpers below reach the same object through
        /// Singleton&lt;SceneScreen&gt;.Instance, so both routes share one instance.
        /// </summary>
        public static SceneScreen Instance { get { return aux.Singleton<SceneScreen>.Instance; } }
        /// <summary>
        /// RefreshView enables this only when the screen is not minimized, the issue tracker is
        /// hidden, fullscreen is off and the markup editor is hidden.
        /// </summary>
        [SerializeField] private iGUIElement commonContent;
        /// <summary>
        /// RefreshView enables this toolbar only in markup mode, and the next one only in 3D mode.
        /// RefreshLayout gives both the same right margin.
        /// </summary>
        [SerializeField] private iGUIElement markupIssueTrackerToolbar;
        [SerializeField] private iGUIElement sceneIssueTrackerToolbar;
        /// <summary>
        /// Its Visible flag drives OpenedWithScreenshot, the zoom handlers and the double-click
        /// toggle between fullscreen and normal view.
        /// </summary>
        [SerializeField] private MarkerSnapshotPreview markerLargePreview;

        /// <summary>
        /// Its Visible flag is the single source of IsFullscreen.
        /// </summary>
        [SerializeField] private MarkerFullscreenToolbar fullscreenToolbar;

        //bottom element
        [SerializeField] private Element editSectionCube;
        /// <summary>
        /// RefreshEditIssueAccessability sets Interactable on this button and on editSectionCube
        /// together. Both need edit permission, a loaded scene and an issue that was not created on
        /// a sheet.
        /// </summary>
        [SerializeField] private Element edit3D;
        /// <summary>
        /// Interactable here depends only on edit permission. RefreshView also enables it only for
        /// an issue with a texture.
        /// </summary>
        [SerializeField] private Element editMarkup;

        /// <summary>
        /// These three buttons share their handlers with the fullscreen toolbar copies, and
        /// ToggleZoomPanels enables all six together.
        /// </summary>
        [SerializeField] private Element zoomIn;
        [SerializeField] private Element fitToScreen;
        [SerializeField] private Element zoomOut;

        /// <summary>
        /// In Awake, this blocker receives the super top toolbar blockers and the bottom toolbar
        /// container. It is also one of the blockers handed to the preview.
        /// </summary>
        [SerializeField] private GUIGesturesHandler guiGestureBlocker;
        [SerializeField] private MainToolbar mainToolbar;

        /// <summary>
        /// The cache is static so that static methods such as OpenSceneAndEditIssueMarkup and
        /// EditIssue3D can reach the tracker.
        /// </summary>
        private static IssueTrackerScreen _issueTracker;

        /// <summary>
        /// The tracker is fetched lazily on first use and fetched again if the cached reference
        /// compares equal to null.
        /// </summary>
        private static IssueTrackerScreen issueTracker
        {
            get
            {
                if (_issueTracker == null)
                    _issueTracker = Singleton<IssueTrackerScreen>.Instance;
                return _issueTracker;
            }
        }
        
        /// <summary>
        /// Holds the state pushed to MainBottomToolbar. The Minimized setter connects it only while
        /// the screen is not minimized. It is created at field initialisation so that Awake can
        /// attach handlers to it before any connect.
        /// </summary>
        private MainBottomToolbar.Connection toolbarConnection = new MainBottomToolbar.Connection();

        /// <summary>
        /// These three properties forward to the issue tracker, so they are only usable once the
        /// tracker singleton exists.
        /// </summary>
        public GUIMarkers guiMarkers => issueTracker.guiMarkers;

        public GUIMarkersList markersList => issueTracker.markersList;

        public ToggleIssueModes issueModes => issueTracker.issueModes;

        public IconButtonConnection ExportToPdfButtonConnection => null;


        /// <summary>
        /// UpdateBottomToolbarVisibility uses this to replace every scene button with an empty view
        /// block while the large preview is on screen.
        /// </summary>
        public bool OpenedWithScreenshot()
        {
            return !Minimized && markerLargePreview.Visible;
        }

        /// <summary>
        /// Created in InitHotkeys from Start. Input that arrives before then is dropped by Consume.
        /// </summary>
        private ConsumersQueueAll queue;

        /// <summary>
        /// Subscriptions made here are never removed in this class. The early
        /// UpdateBottomToolbarVisibility call gives the connection its first view block before any
        /// event fires.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            // The bottom toolbar's viewpoint button records a statistic with its initiator and
            // then creates a viewpoint.
            toolbarConnection.OnCreateViewpoint += () =>
            {
                Statistics.AddStat(StatActionType.OpenCreateViewpoint, "initiator", "bottom_toolbar");
                DocumentHelper.CreateNewViewpoint();
            };

            UpdateBottomToolbarVisibility();

            // Two handlers go on the same visibility event: one refreshes the enabled states, the
            // other rebuilds the bottom toolbar buttons.
            issueTracker.OnVisibilityChanged += b => RefreshView();
            issueTracker.OnVisibilityChanged += b => UpdateBottomToolbarVisibility();
            Singleton<GUIMarkersList>.Instance.OnStateChanged += b => UpdateBottomToolbarVisibility();
            SceneLoader.Instance.SceneLoaded += UpdateBottomToolbarVisibility;
            editMarkup.clickCallback += HandleOnEditMarkup;
            edit3D.clickCallback += Edit3D_clickCallback;
            editSectionCube.clickCallback += EditSectionCube_clickCallback;
            Singleton<ProjectManager>.Instance.Prj4_ChangedViewerScene += Instance_Prj4_ChangedViewerScene;
            fullscreenToolbar.close.clickCallback += CloseFullscreen;
            guiMarkers.OnSelectedMarkerPropsChanged += OnSelectedMarkerPropsChanged;

            // A null entry in the super top toolbar's blocker list is logged and skipped, so the
            // remaining blockers are still registered.
            foreach (var guiElement in Singleton<SuperTopToolbar>.Instance.gestureBlockers)
                if (guiElement != null)
                    guiGestureBlocker.runtimeblockContainers.Add(guiElement);
                else
                    Debug.LogError("one of supertop toolbar blockers is null");

            guiGestureBlocker.runtimeblockContainers.Add(Singleton<MainBottomToolbar>.Instance.container);

            //markerLargePreview
            markerLargePreview.doubleClick += HandleMarkerPreviewDoubleClick;
            // The preview is given the tracker's blocker, this screen's blocker and the message
            // box blocker. Gestures over any of these areas are meant to be kept from the preview.
            markerLargePreview.SetGuiBliockers(new List<IGestureHandler>
                {issueTracker.guiGestureBlocker, guiGestureBlocker, IGUIMessageGestureBlocker.Instance});

            zoomIn.clickCallback += ZoomInHandler;
            zoomOut.clickCallback += ZoomOutHandler;
            fitToScreen.clickCallback += FitToScreenHandler;
            // The fullscreen copies of the zoom buttons use the same handlers, so zoom behaves the
            // same in normal and fullscreen view.
            fullscreenToolbar.zoomIn.clickCallback += ZoomInHandler;
            fullscreenToolbar.zoomOut.clickCallback += ZoomOutHandler;
            fullscreenToolbar.fitToScreen.clickCallback += FitToScreenHandler;

            // A permission change re-evaluates whether the edit buttons are interactable. A marker
            // change may refresh the markups or the camera view.
            markers2.OnPermissionsChanged += RefreshEditIssueAccessability;
            markers2.OnMarkersChanged += markers2_OnMarkerChanged;
            LSingleton<MarkupEditor>.Instance.OnVisibilityChanged += RefreshView;
        }


        /// <summary>
        /// InitHotkeys runs in Start rather than Awake, so the panel singletons it reads have had
        /// their own Awake first.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            InitHotkeys();
        }

        /// <summary>
        /// Builds the hotkey queue in registration order: user list, phases, viewpoints tree,
        /// object tree, issue tracker, then main toolbar. Each navigation controller gets a log
        /// name before it is registered. Last, this screen registers as Input2's main logic, which
        /// makes it the entry point for input that then passes through the queue.
        /// </summary>
        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Scene", true);
            queue.Register(Singleton<CollaborationListOfUsers>.Instance);
            UINavigationController phasePanel = PhasesPanel.Instance.Controller.NavigationController;
            phasePanel.SetLogName("PhasesPanel");
            queue.Register(phasePanel);
            UINavigationController viewpointsPanel = ViewpointsTreePanel.Instance.Controller.NavigationController;
            viewpointsPanel.SetLogName("ViewpointsTreePanel");
            queue.Register(viewpointsPanel);
            UINavigationController objectTreePanel = SceneObjectTreePanel.Instance.Controller.NavigationController;
            objectTreePanel.SetLogName("SceneObjectTreePanel");
            queue.Register(objectTreePanel);
            queue.Register(issueTracker);
            queue.Register(mainToolbar);
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
        }

        /// <summary>
        /// Returns without doing anything until InitHotkeys has created the queue.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            if (queue == null) return;
            queue.Consume(inputData);
        }

        /// <summary>
        /// Unlike Consume, this does not check the queue, so it needs Start to have run first.
        /// </summary>
        void IConsumer.Fill(Input2Log log)
        {
            queue.Fill(log);
        }

        bool IToggleConsumer.IsActive => Visible;
        /// <summary>
        /// Set while Open runs. It makes nested Open calls return at once, and ProcessStateChanging
        /// skips its own Open while it is set.
        /// </summary>
        private bool opening;


        /// <summary>
        /// Starts from a fresh ViewBlock on every call. When the preview is open, that default
        /// block is pushed and the connection's walk, gyroscope, viewpoint and camera flags keep
        /// their previous values. Otherwise, with no scene loaded, only the issue bubble toggle and
        /// toolbar3d are set and the walk, gyroscope, viewpoint and camera flags become false. With
        /// a scene loaded, tracker visible and a selected issue that has clashes, the clash toolbar
        /// replaces the scene buttons and walk is hidden.
        /// </summary>
        private void UpdateBottomToolbarVisibility()
        {
            var viewBlock = new MainBottomToolbar.ViewBlock();

            if (!OpenedWithScreenshot())
            {
                bool sceneLoaded = SceneLoader.IsLoaded;

                // Walking is offered only with a loaded scene and the issue tracker closed.
                toolbarConnection.walkVisible = !issueTracker.Visible &&
                                                sceneLoaded;
                toolbarConnection.gyroscopeVisible = sceneLoaded;
                toolbarConnection.viewpointVisible = sceneLoaded;

                toolbarConnection.cameraButtonsVisible = sceneLoaded;

                var selectedIssue = Singleton<GUIMarkersList>.Instance.selectedIssue;
                // Clash mode needs all three: the tracker visible, a selected issue, and clash
                // data in that issue's selected data.
                bool isClashEnabled = issueTracker.Visible && selectedIssue != null &&
                                      MarkersHelper.HasClashes(selectedIssue.selectedData);

                if (sceneLoaded)
                {

                    // The clash toolbar and the normal scene buttons are mutually exclusive.
                    if (isClashEnabled)

                        viewBlock.clashToolbar = true;

                    else

                        viewBlock.SetSceneButtonsVisible();

                    // Selection buttons appear only when the selected issue holds at least one
                    // object selection. For example, a count of 0 leaves them hidden even when the
                    // tracker is open.
                    viewBlock.selectionBtnsVisible = issueTracker.Visible && selectedIssue != null &&
                                                     MarkersHelper.GetSelectionsCount(selectedIssue.selectedData) > 0;


                }
                // These two flags are set whether or not the scene is loaded, as long as no
                // screenshot preview is open.
                viewBlock.showIssueBubblesToggle3D = true;
                viewBlock.toolbar3d = true;


            }

            // The block is assigned before CallChange so that listeners read the new state.
            toolbarConnection.viewBlock = viewBlock;
            toolbarConnection.CallChange();
        }

        /// <summary>
        /// The setter connects the toolbar connection when the screen stops being minimized and
        /// disconnects it when the screen becomes minimized. When the value does not change,
        /// nothing is called, so the connection is never connected twice in a row. wasVisible holds
        /// the previous Minimized value, and the comparison reads base.Minimized again after the
        /// assignment.
        /// </summary>
        public override bool Minimized
        {
            get
            {
                return base.Minimized;
            }
            set
            {
                var wasVisible = base.Minimized;
                base.Minimized = value;
                if (wasVisible != base.Minimized)
                {
                    if (!base.Minimized)
                    {
                        MainBottomToolbar.Instance.ConnectHandler(toolbarConnection);
                    }
                    else
                    {
                        MainBottomToolbar.Instance.DisconnectHandler(toolbarConnection);
                    }
                }
            }
        }

        public void HandleCreateNewIssue()
        {
            CreateNewIssue();
        }

        public void HandleEnterStampMode()
        {
            HandleEnterStampMode(true);
        }

        /// <summary>
        /// When asked, the issue currently selected in the list is put into the stamp open data.
        /// The scene is then loaded if needed before stamps mode is entered.
        /// </summary>
        public void HandleEnterStampMode(bool trySelectCurrentIssue)
        {
            var specificData = new SelectStampMode3D.SpecificOpenData();

            if (trySelectCurrentIssue)
                specificData.stampIssueToSelect = markersList.selectedIssue;
            
            LoadSceneAndOpenStamps3D(specificData);
        }

        /// <summary>
        /// Export is never interactable here. The stamp button follows the observer that tracks
        /// whether the loaded project has a scene.
        /// </summary>
        public IGetEventedProperty<bool> IsExportButtonInteractable => TypeHelper.FALSE_PROP;

        public IGetEventedProperty<bool> IsStampButtonInteractable => GlobalObservers.isLoadedProjectHasScene;


        /// <summary>
        /// The tooltip is deactivated before the view switches back to normal. The issue tracker
        /// also leaves fullscreen.
        /// </summary>
        private void CloseFullscreen()
        {
            ToolTip.Instance.IsActive = false;
            ShowNormalView(true);
        }

        private void ToggleZoomPanels(bool enabled)
        {
            zoomIn.enabled = enabled;
            zoomOut.enabled = enabled;
            fitToScreen.enabled = enabled;
            fullscreenToolbar.zoomIn.enabled = enabled;
            fullscreenToolbar.zoomOut.enabled = enabled;
            fullscreenToolbar.fitToScreen.enabled = enabled;
        }

        /// <summary>
        /// UpdateBottomToolbarVisibility must run after the visibility change, because
        /// OpenedWithScreenshot reads the preview's Visible flag.
        /// </summary>
        private void ToggleMarkerPreviewVisible(bool enabled)
        {
            ToggleZoomPanels(enabled);
            markerLargePreview.Visible = enabled;
            UpdateBottomToolbarVisibility();
        }

        /// <summary>
        /// All three zoom handlers do nothing while the preview is hidden.
        /// </summary>
        private void ZoomInHandler()
        {
            if (markerLargePreview.Visible)
                markerLargePreview.ZoomIn();
        }

        private void ZoomOutHandler()
        {
            if (markerLargePreview.Visible)
                markerLargePreview.ZoomOut();
        }

        private void FitToScreenHandler()
        {
            if (markerLargePreview.Visible)
                markerLargePreview.Fit(GetFitRect());
        }

        /// <summary>
        /// Returns the area the preview fits into: 90 units are left free at the top, and 256 units
        /// per visible right panel when the tracker is shown outside fullscreen. For example, with
        /// two panels and a 1920 by 1080 ui3 screen, the result is Rect(0, 90, 1408, 990).
        /// </summary>
        private Rect GetFitRect()
        {
            var top = 90;
            var right = 0;
            if (issueTracker.Visible && !IsFullscreen)
            {
                right = guiMarkers.VisiblePanelsCount() * 256;
            }
            return new Rect(0, top, UnityHelpers.ui3ScreenWidth - right, UnityHelpers.ui3ScreenHeight - top);
        }

        /// <summary>
        /// The opening flag guards against re-entry. The steps run in this order: reset the sheet
        /// filter, open or close the tracker, switch the feature state, correct the issue mode,
        /// then refresh markups and layout. The flag is cleared before the fullscreen exit and the
        /// fit at the end.
        /// </summary>
        public void Open(bool openIssueTracker = false)
        {
            if (opening)
                return;
            opening = true;

            // The sheet filter is reset only when the scene is opened without the tracker.
            if (!openIssueTracker)
                ResetSheetFilterIfComingFromSheetView();

            if (openIssueTracker)
                OpenIssueTracker();
            else
                CloseIssueTracker();

            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;

            Marker selectedIssue = null;
            if (markersList.selectedIssue != null)
                selectedIssue = markersList.selectedIssue.selectedData;

            // In 3D mode, the screen falls back to markup mode when the selected issue has no
            // Camera or when SceneBuilder2 has no instance, because there is nothing to show in
            // 3D.
            if (issueTracker.Visible && issueModes.current == ToggleIssueModes.Mode.Mode3D)
            {
                bool switchToMarkup = false;
                if (selectedIssue != null && selectedIssue.Camera == null)
                {
                    Debug.LogWarning("issue doesn't have 3d, switching to markup mode");
                    switchToMarkup = true;
                }
                if (SceneBuilder2.Instance == null)
                {
                    Debug.LogWarning("scene not loaded");
                    switchToMarkup = true;
                }
                if (switchToMarkup)
                    issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            }


            RefreshMarkups();
            RefreshLayout();
            opening = false;
            // Fullscreen is left when the tracker is not visible, because the fullscreen layout is
            // driven together with the tracker.
            if (IsFullscreen && !issueTracker.Visible)
            {
                ShowNormalView(true);
            }
            // The preview is fitted only after the tracker has opened, because GetFitRect
            // subtracts the width of its visible panels.
            if (openIssueTracker)
                FitToScreenHandler();

            fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        }

        public void OpenWithIssueTracker()
        {
            Open(true);
        }

        public bool IsFullscreen { get { return fullscreenToolbar.Visible; } }

        /// <summary>
        /// A double click toggles fullscreen only while the preview is visible. From normal view,
        /// clicks over the right panels are ignored. For example, with a screen width of 1920 and
        /// two panels, any x above 1408 returns at once. This test uses UnityEngine.Screen.width,
        /// whereas GetFitRect uses the ui3 screen width.
        /// </summary>
        private void HandleMarkerPreviewDoubleClick(Vector2 mousePos)
        {
            if (markerLargePreview.Visible)
            {
                if (fullscreenToolbar.Visible)
                {
                    ShowNormalView(true);
                }
                else
                {
                    var rightPanelCount = guiMarkers.VisiblePanelsCount();
                    if (mousePos.x > UnityEngine.Screen.width - rightPanelCount * 256f)
                        return;

                    ShowFullScreenView(true);
                }
            }
        }

        /// <summary>
        /// The filter is cleared only when the sheet fullscreen view is showing and the filter
        /// panel is limited to exactly that sheet document.
        /// </summary>
        private void ResetSheetFilterIfComingFromSheetView()
        {
            var sheetFullscreenLogic = LSingleton<SheetFullscreenLogic>.Instance;
            if (sheetFullscreenLogic.IsVisible)
            {
                var sheetDocument = sheetFullscreenLogic.sheetDocument;
                var filtersPanel = Singleton<IssueFiltersPanel>.Instance;
                if (sheetDocument != null && filtersPanel.SelectedOnlyThisSheetFilter(sheetDocument))
                    filtersPanel.ResetSheetFilter();
            }
        }

        /// <summary>
        /// With the tracker visible, an issue selected and markup mode active, this chooses what
        /// the preview shows. A non-sheet issue with a texture gets its snapshot and selected
        /// markups. A sheet issue gets the nearest markups comment at or before the selected
        /// comment. Anything else gets the no-issue placeholder. In every other situation the
        /// preview is closed. RefreshView always runs at the end.
        /// </summary>
        private void RefreshMarkups(bool allowSyncCommentsRequest = true)
        {
            var issue = markersList.selectedIssue;
            if (issueTracker.Visible && issue != null &&
                issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                var vimMarker = issue.data;
                bool markups = false;

                if (!MarkersHelper.IsMarkerCreatedOnSheet(vimMarker) && MarkersHelper.IsOverTexture(issue))
                {
                    ShowMarkupOnSnapshot(issue, issue.selectedMarkups.markupsOverTexture, issue.selectedComment);
                    markups = true;
                }
                else if (MarkersHelper.IsMarkerCreatedOnSheet(vimMarker))
                {
                    var comments = MarkersHelper.notNullComments(vimMarker);

                    // The search starts from the last comment, or from the selected comment when
                    // it is found by reference. For example, with five comments and the third one
                    // selected, comments 2, 1 and 0 are searched backwards for a MarkupsComment.
                    // An empty list gives -1, which skips the search.
                    int selectedCommentIndex = comments.Count - 1;
                    if (issue.selectedComment != null)
                    {
                        // The object cast makes this a reference comparison, so an equal but
                        // different comment instance is not matched.
                        selectedCommentIndex = comments.FindLastIndex(c => (object) c == issue.selectedComment);
                        if (selectedCommentIndex < 0)
                            selectedCommentIndex = comments.Count - 1;
                    }

                    if (selectedCommentIndex >= 0)
                    {
                        int markupCommentIndex =
                            comments.FindLastIndex(selectedCommentIndex, c => c is Marker.MarkupsComment);
                        if (markupCommentIndex >= 0)
                        {
                            var sCommentWithMarkups = comments[markupCommentIndex] as Marker.MarkupsComment;

                            ToggleMarkerPreviewVisible(true);
                            markerLargePreview.ShowOnlySnapshot(issue, sCommentWithMarkups);
                            markups = true;
                        }

                    }

                    // When no markups were found, comments are synced once. The callback calls
                    // RefreshMarkups with sync turned off, so it cannot request again. The issue
                    // is captured here, so a reply that arrives after the selection changed is
                    // ignored.
                    if (!markups && allowSyncCommentsRequest)
                    {
                        var currentIssue = markersList.selectedIssue;
                        Singleton<Markers2>.Instance.SyncComments(vimMarker, () =>
                        {
                            HandleCommentsLoadedForSheetIssue(currentIssue, false);
                        });
                    }
                }

                // This also runs right after a sync request, so the placeholder is shown while the
                // comments load.
                if (!markups)
                {
                    ToggleMarkerPreviewVisible(true);
                    markerLargePreview.ShowNoIssueSnapshot();
                }
            }
            else
                CloseSnapshotMarkups();

            RefreshView();
        }

        /// <summary>
        /// The markups are refreshed only if the same issue is still selected and markup mode is
        /// still active.
        /// </summary>
        private void HandleCommentsLoadedForSheetIssue(MarkerComponent wasIssue, bool allowSyncCommentsRequest)
        {
            var nowIssue = markersList.selectedIssue;
            if (nowIssue != null && wasIssue == nowIssue && issueModes.current == ToggleIssueModes.Mode.ModeMarkup)
            {
                RefreshMarkups(allowSyncCommentsRequest);
            }
        }

        /// <summary>
        /// Uses ShowNormalView(false), so fullscreen is left without telling the tracker to toggle
        /// its own fullscreen. The tracker then closes.
        /// </summary>
        public void CloseIssueTracker()
        {
            ShowNormalView(false);
            issueTracker.ActualClose(this);
            CloseSnapshotMarkups();
        }

        /// <summary>
        /// Chooses the issue mode before opening. A sheet issue with a camera switches to 3D. A
        /// non-sheet issue moves from overview to markup and otherwise keeps its mode. A sheet
        /// issue without a camera has its selection cleared.
        /// </summary>
        public void HandleIssueTrackerBtn()
        {
            var selectedIssue = markersList.selectedIssue;
            bool selectMode = false;
            if (selectedIssue != null)
            {
                if (selectedIssue.selectedData.Camera != null && MarkersHelper.IsMarkerCreatedOnSheet(selectedIssue.data))
                {
                    if (issueModes.current != ToggleIssueModes.Mode.Mode3D)
                        issueModes.ToggleOn(ToggleIssueModes.Mode.Mode3D);
                    selectMode = true;
                }
                else if (!MarkersHelper.IsMarkerCreatedOnSheet(selectedIssue.data))
                {
                    if (issueModes.current == ToggleIssueModes.Mode.ModeOverview)
                        issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    selectMode = true;
                }
            }

            if (!selectMode)
                markersList.ClearSelectedMarker();

            OpenWithIssueTracker();
        }

        public void OpenIssueTracker()
        {
            issueTracker.Open(this);
        }

        /// <summary>
        /// Each call adds the handlers again, so it must be paired with UnsubscribeFromIssueTracker
        /// to avoid running RefreshLayout twice per event.
        /// </summary>
        public void SubscribeForIssueTracker()
        {
            guiMarkers.OnOpenedPanelsCountChanged += RefreshLayout;
            issueTracker.OnVisibilityChanged += RefreshLayout;
            RefreshLayout();
            RefreshEditIssueAccessability();
        }

        public void UnsubscribeFromIssueTracker()
        {
            guiMarkers.OnOpenedPanelsCountChanged -= RefreshLayout;
            issueTracker.OnVisibilityChanged -= RefreshLayout;
        }

        /// <summary>
        /// These overloads ignore their argument, which lets RefreshLayout be attached to events
        /// that carry a bool or an int.
        /// </summary>
        public void RefreshLayout(bool vis)
        {
            RefreshLayout();
        }

        public void RefreshLayout(int i)
        {
            RefreshLayout();
        }

        /// <summary>
        /// The preview is made visible before Refresh, and GetFitRect supplies the current fit
        /// area.
        /// </summary>
        public void ShowMarkupOnSnapshot(MarkerComponent issue, IMarkupsPack vimMarkups, Marker.Comment comment)
        {
            ToggleMarkerPreviewVisible(true);
            markerLargePreview.Refresh(issue, vimMarkups, comment, GetFitRect());
        }

        public void CloseSnapshotMarkups()
        {
            ToggleMarkerPreviewVisible(false);
            markerLargePreview.Clear();
        }

        /// <summary>
        /// Computes the same right offset as GetFitRect, 256 per visible panel, and applies it to
        /// both issue toolbars and the preview. For example, three panels give a right margin of
        /// 768.
        /// </summary>
        private void RefreshLayout()
        {
            var right = 0;
            if (issueTracker.Visible && !IsFullscreen)
            {
                right = guiMarkers.VisiblePanelsCount() * 256;
            }
            var margin = new RectOffset(0, right, 0, 0);
            markupIssueTrackerToolbar.setMargin(margin);
            sceneIssueTrackerToolbar.setMargin(margin);
            markerLargePreview.SetMarginFromRight(right);
        }

        protected override bool HideInOriginalState => true;


        /// <summary>
        /// Message and modal boxes leave this screen untouched. Any other target state minimizes
        /// the screen unless it is SCENE_SCREEN. When the screen becomes minimized, the preview and
        /// tracker close. When it is restored, Open runs with the tracker exactly when SceneBuilder
        /// has no instance, unless an Open is already in progress.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;
            bool wasMinimized = Minimized;
            Minimized = to != ScreensEnum.SCENE_SCREEN;

            if (wasMinimized != Minimized)
            {
                if (Minimized)
                {
                    CloseSnapshotMarkups();
                    issueTracker.ActualClose(this);
                }
                else if (!opening)
                {
                    bool issueTrackerMode = SceneBuilder.Instance == null;
                    Open(issueTrackerMode);
                }
                RefreshView();
            }
        }

        /// <summary>
        /// Recomputes which elements are enabled from current state. Edit markup needs selected
        /// non-history issue data with a texture and markers enabled. The scene issue toolbar also
        /// needs 3D mode, a loaded scene and a non-sheet issue with a texture. The issue title is
        /// refreshed only while the screen is visible.
        /// </summary>
        private void RefreshView()
        {
            var visible = !Minimized;
            var data = markersList.GetSelectedNotHistoryIssueData();
            editMarkup.setEnabled(visible && data != null && MarkersHelper.IsOverTexture(data) &&
                                  markers2.IsMarkersEnabled());
            markupIssueTrackerToolbar.setEnabled(visible && issueTracker.Visible &&
                                                 issueModes.current == ToggleIssueModes.Mode.ModeMarkup &&
                                                 !IsFullscreen);
            sceneIssueTrackerToolbar.setEnabled(visible && issueTracker.Visible &&
                                                issueModes.current == ToggleIssueModes.Mode.Mode3D && !IsFullscreen &&
                                                SceneLoader.IsLoaded && data != null &&
                                                !MarkersHelper.IsMarkerCreatedOnSheet(data) &&
                                                MarkersHelper.IsOverTexture(data));
            commonContent.setEnabled(visible && !issueTracker.Visible && !IsFullscreen &&
                                     !LSingleton<MarkupEditor>.Instance.Visible);
            if (visible) fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
        }

        /// <summary>
        /// After loading, the tracker's handler is closed and the screen opens without the tracker.
        /// If the load ended NotLoaded, the tracker reopens on the selected issue or an empty view.
        /// Other states do nothing.
        /// </summary>
        public static void Load3d()
        {
            LoadTheSceneIfNotLoaded(state =>
            {
                if (state == SceneLoader.StateEnum.Loaded)
                {
                    Singleton<IssueTrackerScreen>.Instance.CallCloseOnHandler();
                    Singleton<SceneScreen>.Instance.Open();
                }
                else if (state == SceneLoader.StateEnum.NotLoaded)
                {
                    Singleton<IssueTrackerScreen>.Instance.OpenOnSelectedIssueOrEmptyView();
                }
            }, true);
        }

        /// <summary>
        /// The load state is captured before loading, so isSceneJustLoaded is set only when this
        /// call did the loading.
        /// </summary>
        public static void LoadSceneAndOpenStamps3D(SelectStampMode3D.SpecificOpenData specificData)
        {
            var sceneWasLaoded = SceneLoader.IsLoaded;
            LoadTheSceneIfNotLoaded(state =>
            {
                if (state == SceneLoader.StateEnum.Loaded)
                {
                    if (!sceneWasLaoded) specificData.isSceneJustLoaded = true;
                    LSingleton<StampsMode3D>.Instance.Enter(specificData);
                }
            }, true);
        }

        /// <summary>
        /// externalAction receives SceneLoader.State as it is when the flow finishes, not a success
        /// flag. Only a NotLoaded state with a loaded project starts a load. If
        /// LoadedProject.Instance is null, the callback is never called. Any other state skips
        /// straight to the navigation step.
        /// </summary>
        public static void LoadTheSceneIfNotLoaded(Action<SceneLoader.StateEnum> externalAction,
            bool showNavigationIfNeeded = true)
        {
            // Null callbacks are allowed and are simply not invoked.
            Action callOnFinish = () =>
            {
                if (externalAction != null)
                    externalAction(SceneLoader.State);
            };

            // If the scene is still not loaded, the callback runs at once. Otherwise the
            // navigation mode screen is shown when requested, enabled in settings, not on a mobile
            // platform and VR is not forced. The callback then runs from that screen's onFinish.
            // Each pass adds a new onFinish handler.
            Action showNavigationModeScreen = () =>
            {
                if (SceneLoader.State == SceneLoader.StateEnum.NotLoaded)
                {
                    callOnFinish();
                    return;
                }
                if (showNavigationIfNeeded &&
                    Singleton<SettingsService>.Instance.CurrentSettings.ShowNavigationModeOn3D &&
                    !Application.isMobilePlatform && !VRManager.VRForced)
                {
                    Singleton<SelectNavigationModeScreen>.Instance.onFinish += () => { callOnFinish(); };
                    Singleton<FeaturesController>.Instance.CurrentState =
                        ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN;
                }
                else
                {
                    callOnFinish();
                }
            };

            
            if (SceneLoader.State == SceneLoader.StateEnum.NotLoaded)
            {
                var proj  = LoadedProject.Instance;
                if (proj != null)
                {
                    var cancelObject = null as object;
                    // The first callback given to ProgressScreen.Run sets cancelObject. From then
                    // on, the canceled func passed to LoadScene returns true.
                    Func<bool> canceled = () => { return cancelObject != null; };

                    var sceneLoadProcess = ProjectOpener.LoadScene(proj, canceled);
                    
                    ProgressScreen.OperationName = UserText.OpeningScene;
                    ProgressScreen.Information = string.Format(UserText.progressBarProjectLoading, "...");
                    ProgressScreen.Run(sceneLoadProcess,
                        result =>
                        {
                            if (cancelObject == null) cancelObject = new object();
                        },
                        proc =>
                        {
                            Debug.LogWarning("finish scene load");
                            // Any outcome other than Loaded is forced to NotLoaded before the
                            // feature state is reverted and the navigation step runs.
                            if (SceneLoader.Instance.SceneState != SceneLoader.StateEnum.Loaded)
                            {
                                SceneLoader.Instance.SceneState = SceneLoader.StateEnum.NotLoaded;
                            }
                            Singleton<FeaturesController>.Instance.RevertState();
                            showNavigationModeScreen();
                        }
                        , true
                        );
                }
            }
            else
            {
                showNavigationModeScreen();
            }
        }

        
        /// <summary>
        /// When the viewer scene changes, an existing scene has clipping turned off and is closed.
        /// It is reloaded only if the project still has a viewer scene and the project opener is
        /// not busy. If the project has no viewer scene while a 3D state is active, the app
        /// switches to the sheets gallery.
        /// </summary>
        private void Instance_Prj4_ChangedViewerScene()
        {
            if (SceneBuilder.Instance != null)
            {
                SceneBuilder.Instance.DisableClipping(false);
                SceneBuilder.Instance.Close();

                if (LoadedProject.Instance != null && 
                    LoadedProject.Instance.Prj4_IsExistViewerScene() &&
                    !Singleton<ProjectOpener>.Instance.Buzy)
                {
                    SceneScreen.LoadTheSceneIfNotLoaded(null);
                }
            }

            if (LoadedProject.Instance != null && !LoadedProject.Instance.Prj4_IsExistViewerScene() &&
                Singleton<FeaturesController>.Instance.Is3dState())
            {
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
            }
        }

        /// <summary>
        /// Cached static reference to Markers2, fetched lazily the same way as the issue tracker.
        /// </summary>
        private static Markers2 _markers2;

        private static Markers2 markers2
        {
            get
            {
                if (_markers2 == null)
                    _markers2 = Singleton<Markers2>.Instance;
                return _markers2;
            }
        }

        /// <summary>
        /// Ignored while minimized or when no issue is selected. Markups are refreshed only if the
        /// selected issue is among the changes that touched markups. The camera view is
        /// repositioned when Markers2 reports that the selected issue's scene view changed.
        /// </summary>
        void markers2_OnMarkerChanged(List<Markers2.IssueChange> changes)
        {
            if (Minimized)
                return;
            if (markersList.selectedIssue != null)
            {
                var issueWithChangedMarkups = changes.FindAll(change => Markers2.IssueChange.IsMarkupsChanged(change));
                var changedIssues = issueWithChangedMarkups.ConvertAll(ch => ch.issue);
                // A HashSet is used so that an issue listed in several changes is counted once and
                // the membership test is direct.
                var changedMarkupIssues = new HashSet<MarkerComponent>(changedIssues);
                if (changedMarkupIssues.Contains(markersList.selectedIssue))
                {
                    RefreshMarkups(true);
                }

                if (markers2.IsChangedSceneView(markersList.selectedIssue, changes))
                    markers2.SetCurrentMarkerView(Markers2.Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR);
            }
        }

        /// <summary>
        /// Acts on a new selection or on a repeat click of the same issue. With an issue in 3D mode
        /// that has a camera, only the enabled states refresh. Otherwise the issue's markup is
        /// opened. With no issue, RefreshMarkups re-evaluates from the list's current selection.
        /// </summary>
        public void HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change)
        {
            if (change.SelectedChanged || change.sameIssueClicked)
            {
                fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
                RefreshEditIssueAccessability();
                if (change.issue != null)
                {
                    var issueComp = change.issue.markerComponent;
                    if (issueModes.current == ToggleIssueModes.Mode.Mode3D && issueComp.selectedData.Camera != null)
                    {
                        RefreshView();
                    }
                    else
                    {
                        Markers2.OpenSelectedIssueMarkup();
                    }
                }
                else
                {
                    RefreshMarkups();
                }
            }
        }

        /// <summary>
        /// Edit markup needs MODIFY permission on the selected non-history issue. Edit 3D and the
        /// section cube also need a loaded scene and an issue not created on a sheet.
        /// </summary>
        private void RefreshEditIssueAccessability()
        {
            var issueData = markersList.GetSelectedNotHistoryIssueData();
            var editPermissionsCheck = issueData != null && MarkersHelper.IsEnabled(Marker.OP.MODIFY, issueData);
            editMarkup.Interactable = editPermissionsCheck;
            var isSceneAndEditPermissionOk = editPermissionsCheck && SceneLoader.IsLoaded && issueData != null &&
                                             !MarkersHelper.IsMarkerCreatedOnSheet(issueData);
            edit3D.Interactable = isSceneAndEditPermissionOk;
            editSectionCube.Interactable = isSceneAndEditPermissionOk;
        }

        /// <summary>
        /// Does nothing when no element is selected or the clicked mode is already current. Each
        /// mode dispatches to its Markers2 open call, and the 3D and overview calls pass the
        /// selected clash id.
        /// </summary>
        public void HandleIssueModeClicked(ToggleIssueModes.Mode mode)
        {
            var elem = markersList.selectedIssueElem;
            if (elem != null && mode != issueModes.current)
            {
                var issueComp = elem.markerComponent;
                if (mode == ToggleIssueModes.Mode.Mode3D)
                {
                    Markers2.OpenIn3D(issueComp, markersList.selectedClashId);
                }
                else if (mode == ToggleIssueModes.Mode.ModeOverview)
                {
                    Markers2.OpenMarkerSheet(issueComp, markersList.selectedClashId, true);
                }
                else if (mode == ToggleIssueModes.Mode.ModeMarkup)
                {
                    Markers2.OpenSelectedIssueMarkup();
                }
            }
        }

        public void CreateNewIssue()
        {
            // Reopens the screen with the tracker only when no scene is loaded at the moment the
            // handler runs.
            void finishHandler()
            {
                if (SceneLoader.State == SceneLoader.StateEnum.NotLoaded)
                    Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
            }
            ;
            CreateNewIssue(null, finishHandler);
        }

        /// <summary>
        /// The highlight selection, camera transform and highlighted objects are captured before
        /// Open, so they reflect the scene at the moment of the request. The texture is chosen as
        /// follows. With a scene and VR not forced, the external texture is used as given, even if
        /// null, and 3D positioning starts. Without a scene, the external texture or a blank 1024
        /// by 768 RGB24 texture is used. With a scene and VR forced, the external texture or a
        /// fresh screenshot is used.
        /// </summary>
        public static void CreateNewIssue(Action finishHandler = null,
            Action cancelHandler = null,
            TextureInfo? externalTexture = null)
        {
            Singleton<ObjectHighlighter>.Instance.SaveCurrentSelection();
            var camPos = Singleton<Markers2>.Instance.GetCameraTransformForIssue();
            var selections = Singleton<Markers2>.Instance.GetHighlghtedObjects();

            Singleton<SceneScreen>.Instance.Open();
            Action unuseTextures = () =>
            {
            };
            // On confirm, the screen switches to markup mode, reopens with the tracker, converts
            // the markups and hands everything to Markers2. The optional finish handler runs last.
            Action<ReturnData> returnActions = returnData =>
            {
                Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                Singleton<SceneScreen>.Instance.OpenWithIssueTracker();

                var issuePos = returnData.issuePosition3D;
                Vector3? issue3DHasChanged = null;
                // The position is taken whenever issuePosition3D is present, without checking its
                // changed flag, unlike the edit paths.
                if (issuePos != null)
                    issue3DHasChanged = issuePos.Value.data;

                var markups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);

                Singleton<Markers2>.Instance.UserFinishedMarkerCreation(returnData.createIssueTemplate,
                                                                        new SnapshotAndPreview(
                                                                            returnData.screenShotTexture),
                                                                        issue3DHasChanged, null,
                                                                        returnData.texture, null, null, markups,
                                                                        camPos,
                                                                        selections);
                unuseTextures();

                if (finishHandler != null)
                    finishHandler();
            };
            Action cancelActions = () =>
            {
                unuseTextures();

                if (cancelHandler != null)
                    cancelHandler();
            };


            var data = new OpenData(OpenData.Mode.eCREATION, returnActions, cancelActions);

            // The saved highlight selection is restored only after the editor has opened.
            Action<TextureInfo?> openEditUI = (textureInfo) =>
            {
                if (textureInfo != null)
                    data.SetTexturePart(textureInfo.Value, null, null, false);
                LSingleton<MarkupEditor>.Instance.Open(data);
                Singleton<ObjectHighlighter>.Instance.RestoreSavedSelection();
            };

            if (SceneBuilder.Instance != null && !VRManager.VRForced)
            {
                data.enabledPositioning = OpenData.PositionMode.Mode3D;
                data.enterSetPositionMode = true;

                openEditUI(externalTexture);

            }
            else
            {
                if (SceneBuilder.Instance == null)
                {
                    if (externalTexture != null)
                    {
                        openEditUI(externalTexture);
                    }
                    else
                    {
                        // Without a scene or an external texture, the editor opens on this blank
                        // canvas.
                        Texture2D emptyTexture = TextureHelper.CreateEmpty("CreateNewIssue blank texture", 1024, 768,
                                                                           TextureFormat.RGB24, false);
                        var textureInfo = new TextureInfo(new LocalTexture(emptyTexture), BackgroundType.UNKNOWN);
                        openEditUI(textureInfo);
                    }

                }
                else
                {
                    if (externalTexture != null)
                    {
                        openEditUI(externalTexture);
                    }
                    else
                    {
                        // The screenshot is scaled down if it is larger than the issue limit. The
                        // editor opens in the callback, so it opens later than in the other
                        // branches.
                        Action<Texture2D> setCaptorForMarkupEdit =
                            (texture) =>
                            {
                                texture = TextureOperations.Scale2FitIfLargerForIssue(texture);
                                var textureInfo = new TextureInfo(new LocalTexture(texture),
                                                                  BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN);
                                openEditUI(textureInfo);
                            }
                            ;
                        Singleton<ScreenBaker>.Instance.CreateScreenShot(setCaptorForMarkupEdit);
                    }

                }
            }
        }

        /// <summary>
        /// The section tool opens only when GeneralHelper.CreateNN yields a value for the selected
        /// issue.
        /// </summary>
        private void EditSectionCube_clickCallback()
        {
            var comp = GeneralHelper.CreateNN(markersList.selectedIssue);
            if (comp != null)
                LSingleton<Manager>.Instance.OpenForIssueEdit(comp.Value);
        }


        /// <summary>
        /// A null issue is logged and rejected. The issue's history mode, position, selected data,
        /// comment and markups are read before Open, so the callbacks use the values from when the
        /// edit was requested. The flow requests the snapshot for the selected comment, downloads
        /// it by path, wraps it as a cached texture, and then opens the editor. An issue without a
        /// texture only logs an error.
        /// </summary>
        public static void OpenSceneAndEditIssueMarkup(MarkerComponent issue,
            Action handleFinish, Action handleCancel,
            ImageGestureHandler.ImgProps screenshotProps,
            bool openEditPosition)
        {
            if (issue == null)
            {
                Debug.LogError("unsupported");
                return;
            }

            bool issueTrackerWasOpen = issueTracker.Visible;
            var markers2 = Singleton<Markers2>.Instance;
            var marker = issue.data;
            var isHistoryMode = issue.IsInHistoryMode();
            var issuePos = issue.issuePos;
            var selectedIssueData = issue.selectedData;
            var selectedComment = issue.selectedComment;
            var selectedMarkups = issue.selectedMarkups;

            Singleton<SceneScreen>.Instance.Open();
            Action<TextureInfo, string> OpenEditGui =
                (tex, backgroundName) =>
                {
                    // The editor does not open if the user left the scene screen during the
                    // download or if the editor is already visible.
                    if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
                        return;
                    if (LSingleton<MarkupEditor>.Instance.Visible)
                        return;

                    // The position is sent when the editor reports a changed position. In history
                    // mode, the stored issue position is resubmitted instead. The markups are then
                    // sent through Markers2, followed by the finish handler or, by default,
                    // reopening the tracker.
                    Action<ReturnData> returnActions = (returnData) =>
                        {
                            LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);

                            var posWasChanged = returnData.issuePosition3D;
                            Vector3? issue3DHasChanged = null;
                            if (posWasChanged != null && posWasChanged.Value.changed)
                                issue3DHasChanged = posWasChanged.Value.data;

                            if (issue3DHasChanged == null && isHistoryMode)
                                issue3DHasChanged = issuePos;

                            if (issue3DHasChanged != null)
                            {
                                markers2.UserChangedIssuePosition(issue, issue3DHasChanged.Value);
                            }


                            // A texture that differs from the original is sent as new. When it is
                            // the same and the background name is empty or is not the last markup
                            // background, the marker first tries to switch back to that earlier
                            // snapshot. It sends the original texture only if that switch fails.
                            // In all other cases no texture link is sent.
                            TextureInfo? linkToNewTexture = null;
                            if (!TextureInfo.IsTexturesEqual(tex, returnData.texture))
                            {
                                linkToNewTexture = returnData.texture;
                            }
                            else // revert back screenshot
                            if (string.IsNullOrEmpty(backgroundName) ||
                                       !MarkersHelper.IsLastMarkupBackground(marker, backgroundName))
                            {
                                if (!Marker.api.ChangeToPrevSnapshot(marker, backgroundName,
                                                                           SMarkerOperation.Src.USER_ACTION))
                                    linkToNewTexture = tex;
                            }
                            
                            var snapshot = new SnapshotAndPreview(returnData.screenShotTexture, true);
                            var markups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);

                            markers2.SendMarkup(marker, markups, linkToNewTexture, snapshot);

                            if (handleFinish != null)
                            {
                                handleFinish();
                            }
                            else
                            {
                                Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
                            }
                        }
                        ;
                    Action cancelActions = () =>
                        {
                            if (handleCancel != null)
                            {
                                handleCancel();
                            }
                            else
                            {
                                Singleton<SceneScreen>.Instance.OpenWithIssueTracker();
                            }
                        }
                        ;

                    var data = new OpenData(OpenData.Mode.eEDIT, returnActions, cancelActions);

                    data.SetTexturePart(tex, selectedMarkups.markupsOverTexture, screenshotProps, false);

                    data.issueWrapper = new OpenData.IssueObject(issue, selectedIssueData);
                   
                    data.setIssueViewOnOpenScene = true;
                    data.allowTakeSceneScreenshot = true;
                    data.enterSetPositionMode = openEditPosition;
                    data.enabledPositioning = OpenData.PositionMode.Mode3D;
                    // The tracker state captured before Open is passed on to the editor.
                    data.ApplyIsotateState = issueTrackerWasOpen;

                    LSingleton<MarkupEditor>.Instance.Open(data);
                }
                ;

            if (MarkersHelper.IsOverTexture(marker))
            {
                Action<ResultInfo, string, string, int> onFinish =
                    (result, path, backgroundName, backgroundType) =>
                        {
                            // An empty path, a null texture or a non-Texture2D result ends the
                            // flow without opening the editor.
                            if (!string.IsNullOrEmpty(path))
                            {
                                Action<Texture> onTextureLoaded = (texture) =>
                                    {
                                        if (texture != null)
                                        {
                                            var tex = texture as Texture2D;
                                            if (tex != null)
                                            {
                                                var textureInfo = new TextureInfo(new CacheTextre(tex),
                                                    MarkersHelper.ConvertToSnapshotBackgroundType(backgroundType));

                                                OpenEditGui(textureInfo, backgroundName);
                                            }
                                        }
                                    }
                                    ;

                                ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Point, onTextureLoaded);
                            }
                        }
                        ;
                MarkerSnapshotPreview.RequestSnapshot(issue, selectedComment, false, onFinish);
            }
            else
            {
                Debug.LogError("issue does not have a screenshot to show markups on");
            }
        }

        private void Edit3D_clickCallback()
        {
            EditIssue3d(markersList.selectedIssue);
        }

        /// <summary>
        /// A null issue does nothing. Unlike markup editing, a missing or failed snapshot still
        /// opens the editor, just with no original texture.
        /// </summary>
        public void EditIssue3d(MarkerComponent issue)
        {
            if (issue != null)
            {
                var selectedIssueData = issue.selectedData;
                var selectedComment = issue.selectedComment;
                var selectedMarkups = issue.selectedMarkups;

                Action<TextureInfo?> OpenEditGui =
                    (originalTexture) =>
                    {
                        if (Singleton<FeaturesController>.Instance.CurrentState != ScreensEnum.SCENE_SCREEN ||
                            LSingleton<MarkupEditor>.Instance.Visible)
                            return;

                        // The selected comment is compared by reference. If the user picked
                        // another comment while the snapshot loaded, the edit is dropped.
                        if (selectedComment != issue.selectedComment)
                            return;
                        EditIssue3D(issue, selectedIssueData, selectedMarkups.markupsOverTexture, originalTexture);
                    };


                if (MarkersHelper.IsOverTexture(issue))
                {
                    Action<ResultInfo, string, string, int> onFinish =
                        (result, path, backgroundName, backgroundType) =>
                            {
                                if (!string.IsNullOrEmpty(path))
                                {
                                    Action<Texture> onTextureLoaded = (texture) =>
                                        {
                                            if (texture != null)
                                            {
                                                var tex = texture as Texture2D;
                                                TextureInfo? originalTexture = null;
                                                if (tex != null)
                                                {
                                                    originalTexture = new TextureInfo(new CacheTextre(tex),
                                                        MarkersHelper.ConvertToSnapshotBackgroundType(backgroundType));
                                                }
                                                OpenEditGui(originalTexture);
                                            }
                                            else
                                            {
                                                OpenEditGui(null);
                                            }

                                        }
                                        ;

                                    ProjectHelper.RequestToDownloadImage(path, false, FilterMode.Point, onTextureLoaded);
                                }
                                else
                                {
                                    OpenEditGui(null);
                                }
                            }
                            ;
                    MarkerSnapshotPreview.RequestSnapshot(issue, selectedComment, false, onFinish);
                }
                else
                {
                    OpenEditGui(null);
                }
            }
        }

        /// <summary>
        /// The selection and camera are captured before the tracker closes. Confirming reopens the
        /// tracker in markup mode. Cancelling reopens it and refreshes markups only if it was open
        /// before. With VR forced and no original texture, a screenshot is taken and the editor
        /// opens from its callback. Otherwise the original texture, if any, is applied with the
        /// selected markups.
        /// </summary>
        private void EditIssue3D(MarkerComponent issue, Marker selectedData, IMarkupsPack selectedMarkups,
            TextureInfo? originalTexture = null)
        {
            Singleton<ObjectHighlighter>.Instance.SaveCurrentSelection();
            var camPos = Singleton<Markers2>.Instance.GetCameraTransformForIssue();
            var selections = Singleton<Markers2>.Instance.GetHighlghtedObjects();
            bool makeIssueTractAfterEditing = issueTracker.Visible;

            bool issueTrackerIsVisible = issueTracker.Visible;
            if (issueTrackerIsVisible)
                CloseIssueTracker();

            Action<ReturnData> returnActions = returnData =>
                {
                    OpenIssueTracker();
                    Singleton<ToggleIssueModes>.Instance.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    LSingleton<IssueInHistory>.Instance.PrepareForNewMarkup(issue);

                    // A texture that differs from the original is sent. Otherwise the original is
                    // kept. The 3D update runs only when the resulting link is not null.
                    TextureInfo? linkToNewTexture = null;
                    if (!TextureInfo.IsTexturesEqual(originalTexture, returnData.texture))
                        linkToNewTexture = returnData.texture;
                    else // revert back screenshot
                    {
                        linkToNewTexture = originalTexture;
                    }

                    if (linkToNewTexture != null)
                    {
                        var posWasChanged = returnData.issuePosition3D;
                        Vector3? issue3DHasChanged = null;
                        if (posWasChanged != null && posWasChanged.Value.changed)
                            issue3DHasChanged = posWasChanged.Value.data;
                        var markups = MarkupHelper.ConvertMarkupsForIssueSave(returnData.markupsOverImage);

                        Singleton<Markers2>.Instance.UserFinished3DMarkerUpdate(issue, camPos,
                                                                                issue3DHasChanged, selections,
                                                                                markups, linkToNewTexture,
                                                                                returnData.screenShotTexture);
                    }
                }
                ;
            Action cancelActions = () =>
                {
                    if (issueTrackerIsVisible)
                    {
                        OpenIssueTracker();
                        RefreshMarkups();
                    }
                }
                ;


            var data = new OpenData(OpenData.Mode.eEDIT, returnActions, cancelActions);
            data.ApplyIsotateState = makeIssueTractAfterEditing;
            data.issueWrapper = new OpenData.IssueObject(issue, selectedData);
            data.allowTakeSceneScreenshot = true;
            Singleton<SceneScreen>.Instance.Open();

            // The position editor is used only when VR is not forced, and it then starts in
            // set-position mode.
            if (!VRManager.VRForced)
            {
                data.enabledPositioning = OpenData.PositionMode.Mode3D;
                data.enterSetPositionMode = true;
            }

            if (VRManager.VRForced)
            {
                if (originalTexture == null)
                {
                    Action<Texture2D> setCaptorForMarkupEdit =
                        (texture) =>
                        {
                            texture = TextureOperations.Scale2FitIfLargerForIssue(texture);
                            data.SetTexturePart(new TextureInfo(new LocalTexture(texture),
                                                                BackgroundType.EVVIREL_SCENE_3D_NO_ISSUE_PIN),
                                                null, null, false);
                            LSingleton<MarkupEditor>.Instance.Open(data);
                            Singleton<ObjectHighlighter>.Instance.RestoreSavedSelection();
                        }
                        ;
                    Singleton<ScreenBaker>.Instance.CreateScreenShot(setCaptorForMarkupEdit);
                    return;
                }
            }

            if (originalTexture != null)
                data.SetTexturePart(originalTexture.Value, selectedMarkups, null, false);

            LSingleton<MarkupEditor>.Instance.Open(data);
            Singleton<ObjectHighlighter>.Instance.RestoreSavedSelection();
        }

        /// <summary>
        /// Does nothing without a selected issue. The current preview props are passed on when the
        /// preview is visible. With no finish or cancel handler, OpenSceneAndEditIssueMarkup
        /// reopens the tracker in both cases.
        /// </summary>
        public void HandleOnEditMarkup()
        {
            var issue = markersList.selectedIssue;
            if (issue == null)
                return;
            Action handleFinish = null;
            Action handleCancel = null;
            ImageGestureHandler.ImgProps props = null;
            if (markerLargePreview.Visible)
                props = markerLargePreview.GetProps();

            OpenSceneAndEditIssueMarkup(issue, handleFinish, handleCancel, props, false);
        }


        /// <summary>
        /// Runs only while the tracker is visible, an issue is selected and the pasted texture
        /// exists. The tracker closes for editing. Both confirm and cancel return to the issue chat
        /// in tracker mode.
        /// </summary>
        public void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData pasteData, ChatMessageController.Data inputData)
        {
            if (!issueTracker.Visible || markersList.selectedIssue == null || pasteData.texture == null) return;

            CloseIssueTracker();

            Action<ReturnData> returnActions = (returnData =>
             {
                 Markers2.CameBackFromEditionPasteTexture(pasteData, inputData, returnData, Markers2.eGoBackToChatModes.IssueTracker);
             });

            Action cancelActions = () => { Singleton<Markers2>.Instance.OpenIssueChat(pasteData.marker, inputData, Markers2.eGoBackToChatModes.IssueTracker); };
            
            var data = new OpenData(OpenData.Mode.eEDIT, returnActions, cancelActions);
            data.SetTexturePart(new TextureInfo(pasteData.texture, BackgroundType.UNKNOWN), null, null, true);            
            LSingleton<MarkupEditor>.Instance.Open(data);            
        }

        /// <summary>
        /// Follows the same pattern as the paste handler, for a texture already in the chat.
        /// Confirming goes through CameBackFromEditionTexture.
        /// </summary>
        public void HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
        {
            if (!issueTracker.Visible || markersList.selectedIssue == null || data.texture == null) return;

            CloseIssueTracker();

            Action<ReturnData> returnActions = (returnData =>
             {
                 Markers2.CameBackFromEditionTexture(data, inputData, returnData, Markers2.eGoBackToChatModes.IssueTracker);
             });

            Action cancelActions = () => { Singleton<Markers2>.Instance.OpenIssueChat(data.marker, inputData, Markers2.eGoBackToChatModes.IssueTracker); };

            var editnData = new OpenData(OpenData.Mode.eEDIT, returnActions, cancelActions);
            editnData.SetTexturePart(new TextureInfo(data.texture, BackgroundType.UNKNOWN), null, null, true);
            LSingleton<MarkupEditor>.Instance.Open(editnData);
        }

        /// <summary>
        /// Only switches when the tracker is visible, and the tracker's own fullscreen is toggled
        /// too.
        /// </summary>
        public void ToggleIssueTrackerFullScreen()
        {
            if (issueTracker.Visible)
            {
                if (IsFullscreen)
                {
                    ShowNormalView(true);
                }
                else
                {
                    ShowFullScreenView(true);
                }
            }


        }

        public void ShowFullScreenView(bool withIssueTracker)
        {
            ToggleFullscreen(true, withIssueTracker);
        }

        public void ShowNormalView(bool withIssueTracker)
        {
            ToggleFullscreen(false, withIssueTracker);
        }

        /// <summary>
        /// The toolbar's visibility is set first, because RefreshView and RefreshLayout both read
        /// IsFullscreen. The tracker is told to toggle its fullscreen only when withIssueTracker is
        /// true.
        /// </summary>
        private void ToggleFullscreen(bool fullscreen, bool withIssueTracker)
        {
            fullscreenToolbar.Visible = fullscreen;

            if (withIssueTracker)
                issueTracker.ToggleFullScreen(fullscreen);

            RefreshView();
            RefreshLayout();
        }

        private void OnSelectedMarkerPropsChanged(MarkerComponent arg1, Marker.Field arg2)
        {
            // The title is refreshed only when the NAME bit is set in the changed field flags.
            // Edit accessibility is re-evaluated on every property change.
            if ((arg2 & Marker.Field.NAME) != 0)
            {
                fullscreenToolbar.RefreshIssueTitle(markersList.selectedIssue);
            }
            RefreshEditIssueAccessability();
        }

    }
}
