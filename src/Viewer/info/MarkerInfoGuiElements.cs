/*
 * Drives the marker information panel: a scrollable list of read-only fields plus a set of
 * editors, only one of which is shown at a time in place of the list. Awake wires every UI element
 * to a typed FieldController. View controllers get the element itself as their visibility changer.
 * Edit controllers get a notifier that reports to the nested ContextSwitcher, which hides the info
 * container while an editor is open and routes input to that editor. Callers fill fields through
 * the public controller properties and open editors through the Show*EditInfo methods. Height
 * changes from subscribed fields set a flag, and Update resizes the scroll area at most once per
 * frame.
 */
using input2;
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace info
{
    // This class handles the entire markerinfo part
	public class MarkerInfoGuiElements : MonoBehaviour, IToggleConsumer, IConsumer
    {
        #region Serialized variables

        /// <summary>
        /// Disabled by ContextSwitcher while an editor is visible and re-enabled when it returns to
        /// the info view.
        /// </summary>
        [SerializeField] private iGUIElement infoContainer;
        [SerializeField] public iGUIElement editInfoContainer;
        /// <summary>
        /// Its area height is rewritten from the summed child heights in RecalculateScrollAreaNow,
        /// and its scroll position is shifted by the same difference.
        /// </summary>
        [SerializeField] private iGUIScrollView scrollView;
        /// <summary>
        /// Start collects its direct children as the elements whose heights fill the scroll area;
        /// ContextSwitcher refreshes its rect after every switch.
        /// </summary>
        [SerializeField] private iGUIElement infoElementsContainer;
        [Header("Fields")]
        [SerializeField] private MarkerInfoId idInfo; // We also use this to show the selected markers
		/// <summary>
		/// Both single-button fields are wrapped by SingleButtonController in Awake.
		/// </summary>
		[SerializeField] private MarkerInfoSingleButton attachPhoto;
        [SerializeField] private MarkerInfoSingleButton duplicateTemplate;

        [SerializeField] private MarkerInfoStampColor stampColor;

        [SerializeField] private MarkerInfoStatus status;

        [SerializeField] private MarkerInfoPriority priority;

        [SerializeField]
		private MarkerInfoCommonField title;

		[SerializeField]
		private MarkerInfoCommonField stampTemplateAbr;

		[SerializeField]
		private MarkerInfoCommonField created;

		[SerializeField]
		private MarkerInfoCommonField deadline;

		[SerializeField]
		private MarkerInfoCommonField assignee;

		[SerializeField]
		private MarkerInfoCommonField reporter;

        [SerializeField]
        private RFIInfoResultedIn resultedInInfo;

        [SerializeField]
        private ProcoreInfoAttachment procoreAttachInfo;

        [SerializeField]
        private ProcoreInfoStatus procoreStatus;

        [Space]
        [SerializeField]
		private ToggleInfoSingleField publicToggleSingle;

		[SerializeField]
		private ToggleInfoSingleField iAmWatchingThisSingle;

		[Space]
		[SerializeField]
		private MarkerInfoCommonField iAmWatchingThisInfoText;

		[SerializeField]
		private MarkerInfoCommonField publicInfoText;

		[Space]
		[SerializeField]
		private MarkerEditInfoListField infoWatchersSingle;

		[SerializeField]
		private MarkerEditInfoListField infoWatchersAddMultiple;

		[SerializeField]
		private MarkerEditInfoListField infoWatchersRemoveMultiple;


		[Space]
		[SerializeField]
		private MarkerEditInfoListField infoTagsSingle;

		[SerializeField]
		private MarkerEditInfoListField infoTagsAddMultiple;

		[SerializeField]
		private MarkerEditInfoListField infoTagsRemoveMultiple;

        [Space]
        [SerializeField]
        private ProcoreInfoMultiAttachment procoreMultiAttachInfo;

        [Header("Clash info")]
        [SerializeField] private GUIClashInfo clashInfo;

        [Header("Edit Common")]
        [SerializeField]
        private GUIStampEditColor guiEditColor;

        [SerializeField]
        private GUIMarkerEditTitle guiEditTitle;

		[SerializeField]
		private GUIMarkerEditStatus guiEditStatus;

        [SerializeField]
        private GUIMarkerEditPriority guiEditPriority;

        [SerializeField]
        private GUIMarkerEditTags guiEditTags;

        [SerializeField]
		private GUIMarkerSelectUser guiEditSelectedUser;

        [SerializeField]
        private GUIMarkerSelectABR guiEditSelectedABR;

        [SerializeField]
        private GUIMarkerEditWatchers guiEditWatchers;

        [SerializeField]
        private GUIMarkerEditDate guiEditDate;

		[SerializeField]
		private GUIStampTemplateEditABR guiEditStampTemplateABR;

        /// <summary>
        /// Shares GUIMarkerEditBool with editBoolGui but has its own controller and notifier, so
        /// the two boolean editors open independently.
        /// </summary>
        [SerializeField]
        private GUIMarkerEditBool guiProcoreElevateRFIOptions;

        [Header("Edit Muliple")]
        [SerializeField]
        private GUIMarkerEditBool editBoolGui;

        #endregion

        #region Controller instances

        /// <summary>
        /// Edit controllers stay private and are reached only through the Show*EditInfo methods;
        /// the tags editor is the one exposed as a public property instead.
        /// </summary>
        TitleEditFieldController titleEditFieldController;
        StampTemplateABREditFieldController stampTemplateAbrEditFieldController;

        BoolEditFieldController boolEditFieldController;
        BoolEditFieldController procoreElevateRFIOptionsController;
        DateEditFieldController dateEditFieldController;
        SelectUserEditFieldController selectUserEditFieldController;
        SelectABREditFieldController selectABREditFieldController;
        WatchersEditFieldController guiEditWatchersController;
        StatusEditFieldController statusEditFieldController;
        PriorityEditFieldController priorityEditFieldController;
        StampColorEditFieldController stampColorEditFieldController;

        // The manager which handles switching between all the available editors and basic read-only info
        ContextSwitcher contextSwitcher;

        // For all the keyshortcuts which dont have to do with editing text or something.
        ConsumersQueueAll queue;

        #endregion

        #region Public api for controllers

        //Called when the gameobject first inited, doing quick classic unity stuff
        void Awake()
        {
			// We need a label within our list view to insert into the iTwinUserVisibleInformation panel.
			// Has to be done here because Instantiate get disabled-objects, but the iGUIElements will wake up as disabled
			// and because of their "require fonts"-script, those components will destroy themselves
			infoWatchersSingle.Init("Watchers");
			infoWatchersAddMultiple.Init("Add Watchers");
			infoWatchersRemoveMultiple.Init("Remove Watchers");
            SubscribeForHeightChange(infoWatchersSingle);
            SubscribeForHeightChange(infoWatchersAddMultiple);
            SubscribeForHeightChange(infoWatchersRemoveMultiple);

			infoTagsSingle.Init("Tags");
			infoTagsAddMultiple.Init("Add Tags");
			infoTagsRemoveMultiple.Init("Remove Tags");

            SubscribeForHeightChange(infoTagsSingle);
            SubscribeForHeightChange(infoTagsAddMultiple);
            SubscribeForHeightChange(infoTagsRemoveMultiple);

            SubscribeForHeightChange(title);
            SubscribeForHeightChange(created);
            SubscribeForHeightChange(deadline);
            SubscribeForHeightChange(assignee);
            SubscribeForHeightChange(reporter);
            SubscribeForHeightChange(clashInfo);
            SubscribeForHeightChange(procoreAttachInfo);

			// Handles toggling between the editmode and normal mode, as well as calculating new areaheight for the scrollview when changing
			contextSwitcher = new ContextSwitcher(infoElementsContainer, infoContainer);
            // The switcher has to exist before any CreateVisibilityNotifier call below, because
            // each notifier is registered with it.
            contextSwitcher.OnToggledEditGUI += HandleToggledEditGUI;

            // Init controllers
            idFieldController = AddViewController(new IdFieldController(idInfo, idInfo));
            photoFieldController = AddViewController(new SingleButtonController(attachPhoto, attachPhoto));
            duplicateTemplateFieldController = AddViewController(new SingleButtonController(duplicateTemplate, duplicateTemplate));
            clashFieldController = AddViewController(new ClashFieldController(clashInfo, clashInfo));

            titleFieldController = AddViewController(new TitleFieldController(title, title));
            // AddEditController stores the editor for log filling and the controller for
            // CloseEditInfo, then returns the controller so it can be assigned in the same
            // statement.
            titleEditFieldController = AddEditController(guiEditTitle, new TitleEditFieldController(guiEditTitle, CreateVisibilityNotifier(guiEditTitle)));

            // The template abbreviation reuses TitleFieldController because it is displayed by the
            // same MarkerInfoCommonField type as the title.
            stampABRFieldController = AddViewController(new TitleFieldController(stampTemplateAbr, stampTemplateAbr));
            stampTemplateAbrEditFieldController = AddEditController(guiEditStampTemplateABR, new StampTemplateABREditFieldController(guiEditStampTemplateABR, CreateVisibilityNotifier(guiEditStampTemplateABR)));

            rfiResultedInFieldController = AddViewController(new RFIResultedInFieldController(resultedInInfo, resultedInInfo));

            procoreAttachmentFieldController = AddViewController(new ProcoreAttachmentFieldController(procoreAttachInfo, procoreAttachInfo));
            procoreStatusFieldController = AddViewController(new ProcoreStatusFieldController(procoreStatus, procoreStatus));

            statusFieldController = AddViewController(new StatusFieldController(status, status));
            statusEditFieldController = AddEditController(guiEditStatus, new StatusEditFieldController(guiEditStatus, CreateVisibilityNotifier(guiEditStatus)));

            priorityFieldController = AddViewController(new PriorityFieldController(priority, priority));
            priorityEditFieldController = AddEditController(guiEditPriority, new PriorityEditFieldController(guiEditPriority, CreateVisibilityNotifier(guiEditPriority)));

            stampColorFieldController = AddViewController(new StampColorFieldController(stampColor, stampColor));
            stampColorEditFieldController = AddEditController(guiEditColor, new StampColorEditFieldController(guiEditColor, CreateVisibilityNotifier(guiEditColor)));

            createdFieldController = AddViewController(new CommonFieldController(created, created));
            deadlineFieldController = AddViewController(new CommonFieldController(deadline, deadline));
            // A single date edit controller exists, so every date shown for editing goes through
            // this one editor.
            dateEditFieldController = AddEditController(guiEditDate, new DateEditFieldController(guiEditDate, CreateVisibilityNotifier(guiEditDate)));

            assigneeFieldController = AddViewController(new CommonFieldController(assignee, assignee));
            reporterFieldController = AddViewController(new CommonFieldController(reporter, reporter));

            // The user and ABR selectors have no matching view controller; they are opened only by
            // callers through ShowUserEditInfo and ShowSelectABREditInfo.
            selectUserEditFieldController = AddEditController(guiEditSelectedUser, new SelectUserEditFieldController(guiEditSelectedUser, CreateVisibilityNotifier(guiEditSelectedUser)));
            selectABREditFieldController = AddEditController(guiEditSelectedABR, new SelectABREditFieldController(guiEditSelectedABR, CreateVisibilityNotifier(guiEditSelectedABR)));

            publicToggleSingleController = AddViewController(new ToggleFieldController(publicToggleSingle, publicToggleSingle));
            iAmWatchingThisSingleController = AddViewController(new ToggleFieldController(iAmWatchingThisSingle, iAmWatchingThisSingle));

            infoTagsSingleController = AddViewController(new ListFieldController(infoTagsSingle, infoTagsSingle));
            infoTagsAddMultipleController = AddViewController(new ListFieldController(infoTagsAddMultiple, infoTagsAddMultiple));
            infoTagsRemoveMultipleController = AddViewController(new ListFieldController(infoTagsRemoveMultiple, infoTagsRemoveMultiple));
            guiEditTagsController = AddEditController(guiEditTags, new TagsEditFieldController(guiEditTags, CreateVisibilityNotifier(guiEditTags)));

            infoWatchersSingleController = AddViewController(new ListFieldController(infoWatchersSingle, infoWatchersSingle));
            infoWatchersAddMultipleController = AddViewController(new ListFieldController(infoWatchersAddMultiple, infoWatchersAddMultiple));
            infoWatchersRemoveMultipleController = AddViewController(new ListFieldController(infoWatchersRemoveMultiple, infoWatchersRemoveMultiple));
            guiEditWatchersController = AddEditController(guiEditWatchers, new WatchersEditFieldController(guiEditWatchers, CreateVisibilityNotifier(guiEditWatchers)));

            iAmWatchingThisTextController = AddViewController(new CommonFieldController(iAmWatchingThisInfoText, iAmWatchingThisInfoText));
            publicTextController = AddViewController(new CommonFieldController(publicInfoText, publicInfoText));

            boolEditFieldController = AddEditController(editBoolGui, new BoolEditFieldController(editBoolGui, CreateVisibilityNotifier(editBoolGui)));
            procoreElevateRFIOptionsController = AddEditController(guiProcoreElevateRFIOptions, new BoolEditFieldController(guiProcoreElevateRFIOptions, CreateVisibilityNotifier(guiProcoreElevateRFIOptions)));

            procoreMultiAttachmentFieldController = AddViewController(new ProcoreMultiAttachmentFieldController(procoreMultiAttachInfo, procoreMultiAttachInfo));
            // Must run last: it registers the already created contextSwitcher with the input
            // queue.
            InitHotkeys();
        }

        /// <summary>
        /// Wraps an editor in a notifier, registers it so its visibility requests reach
        /// ContextSwitcher.HandleChange, and returns it as the controller's IChangeVisible.
        /// </summary>
        private IChangeVisible CreateVisibilityNotifier(iEditInfo ui)
        {
            VisiblityControllerNotifier notifier = new VisiblityControllerNotifier(ui);
            contextSwitcher.Add(notifier);
            return notifier;
        }

        /// <summary>
        /// Relays the switcher's event outward so outside code does not need access to the private
        /// ContextSwitcher.
        /// </summary>
        private void HandleToggledEditGUI(bool isEditMode) => OnToggledEditGUI?.Invoke(isEditMode);

        /// <summary>
        /// Raised with true when an editor replaces the info list and with false when the list
        /// comes back.
        /// </summary>
        public event Action<bool> OnToggledEditGUI;

        /// <summary>
        /// Controller properties are assigned once in Awake and are null before it runs.
        /// </summary>
        public IdFieldController idFieldController { get; private set; }

        public ClashFieldController clashFieldController { get; private set; }

        #region
        public TitleFieldController titleFieldController { get; private set; }

        /// <summary>
        /// Each Show*EditInfo method forwards its typed provider to the matching edit controller
        /// through ShowEditUI.
        /// </summary>
        public void ShowTitleEditInfo(IDataProvider<GUIMarkerEditTitle.RefreshData> provider) => ShowEditUI(provider, titleEditFieldController);

        public TitleFieldController stampABRFieldController { get; private set; }

        public void ShowStampTemplateABREditInfo(IDataProvider<GUIStampTemplateEditABR.RefreshData> provider) => ShowEditUI(provider, stampTemplateAbrEditFieldController);
        #endregion

        public ProcoreMultiAttachmentFieldController procoreMultiAttachmentFieldController { get; private set; }

        public ProcoreAttachmentFieldController procoreAttachmentFieldController { get; private set; }

        public ProcoreStatusFieldController procoreStatusFieldController { get; private set; }

        public RFIResultedInFieldController rfiResultedInFieldController { get; private set; }

        #region
        public ToggleFieldController publicToggleSingleController { get; private set; }

        public ToggleFieldController iAmWatchingThisSingleController { get; private set; }

        public CommonFieldController iAmWatchingThisTextController { get; private set; }

        public CommonFieldController publicTextController { get; private set; }

        /// <summary>
        /// This and ShowProcoreElevateRFIOptions take the same data type but target different
        /// editors, so picking the method picks which boolean editor opens.
        /// </summary>
        public void ShowBoolEditInfo(IDataProvider<GUIMarkerEditBool.RefreshData> provider) => ShowEditUI(provider, boolEditFieldController);

        public void ShowProcoreElevateRFIOptions(IDataProvider<GUIMarkerEditBool.RefreshData> provider) => ShowEditUI(provider, procoreElevateRFIOptionsController);

        #endregion

        #region

        public CommonFieldController createdFieldController { get; private set; }

        public CommonFieldController deadlineFieldController { get; private set; }

        public void ShowDateEditInfo(IDataProvider<GUIMarkerEditDate.RefreshData> provider) => ShowEditUI(provider, dateEditFieldController);

        public CommonFieldController assigneeFieldController { get; private set; }

        public CommonFieldController reporterFieldController { get; private set; }

        public void ShowUserEditInfo(IDataProvider<GUIMarkerSelectUser.RefreshData> provider) => ShowEditUI(provider, selectUserEditFieldController);

        public void ShowSelectABREditInfo(IDataProvider<GUIMarkerSelectABR.RefreshData> provider) => ShowEditUI(provider, selectABREditFieldController);
        #endregion

        #region
        public ListFieldController infoWatchersSingleController { get; private set; }

        public ListFieldController infoWatchersAddMultipleController { get; private set; }

        public ListFieldController infoWatchersRemoveMultipleController { get; private set; }

        public void ShowWatchersEditInfo(IDataProvider<GUIMarkerEditWatchers.RefreshData> provider) => ShowEditUI(provider, guiEditWatchersController);
        #endregion

        #region
        public ListFieldController infoTagsSingleController { get; private set; }

        public ListFieldController infoTagsAddMultipleController { get; private set; }

        public ListFieldController infoTagsRemoveMultipleController { get; private set; }

        public TagsEditFieldController guiEditTagsController { get; private set; }

        public void ShowTagsEditInfo(IDataProvider<GUIMarkerEditTags.RefreshData> provider) => ShowEditUI(provider, guiEditTagsController);
        #endregion

        #region
        public StatusFieldController statusFieldController { get; private set; }

        public void ShowStatusEditInfo(IDataProvider<GUIMarkerEditStatus.RefreshData> provider) => ShowEditUI(provider, statusEditFieldController);

        public SingleButtonController photoFieldController { get; private set; }

        public SingleButtonController duplicateTemplateFieldController { get; private set; }

        public PriorityFieldController priorityFieldController { get; private set; }

        public void ShowPriorityEditInfo(IDataProvider<GUIMarkerEditPriority.RefreshData> provider) => ShowEditUI(provider, priorityEditFieldController);

        public StampColorFieldController stampColorFieldController { get; private set; }

        public void ShowStampColorEditInfo(IDataProvider<GUIStampEditColor.RefreshData> provider) => ShowEditUI(provider, stampColorEditFieldController);


        #endregion

        /// <summary>
        /// The constraint ties the provider type to the controller, so a provider meant for one
        /// editor cannot be passed to another. Clearing all edit controllers first leaves only the
        /// one receiving the new provider with data.
        /// </summary>
        private void ShowEditUI<DATA_PROVIDER, CONTROLLER>(DATA_PROVIDER provider, CONTROLLER controller) where CONTROLLER : ISetProvider<DATA_PROVIDER>
        {
            CloseEditInfo();
            controller.SetProvider(provider);
		}

        public void CloseEditInfo()
        {
			// Touches only edit controllers; read-only fields keep their data until
			// ClearPresenters runs.
			EditControllers.ForEach(e => e.Clear());
		}

		internal void ClearPresenters()
		{
            // Clears every view controller registered with AddViewController, leaving editors
            // untouched.
            presenterControllers.ForEach(e => e.Clear());
		}

		/// <summary>
		/// Filled in Start from the direct children of infoElementsContainer; elements added after
		/// Start are not counted in the scroll height.
		/// </summary>
		List<iGUIElement> scrollElems = new List<iGUIElement>();

        /// <summary>
        /// Only sets a flag so that several height changes in one frame lead to one recalculation
        /// in Update; for example three list fields resizing together cause a single pass.
        /// </summary>
        public void RecalculateScrollArea() => heightChanged = true;

        /// <summary>
        /// True from the moment an editor is shown until ContextSwitcher returns to the info view.
        /// </summary>
        public bool IsEditing() => contextSwitcher.IsEditing();

        /// <summary>
        /// EditControllers is emptied by CloseEditInfo and presenterControllers by ClearPresenters;
        /// both are filled only during Awake.
        /// </summary>
        private List<IClearable> EditControllers = new List<IClearable>();
        private List<IClearable> presenterControllers = new List<IClearable>();
        private T AddViewController<T>(T controller) where T : IClearable
        {
            presenterControllers.Add(controller);
            return controller;
        }

        /// <summary>
        /// Keeps the editor and its controller in separate lists: editors are used for filling the
        /// input log, controllers for clearing.
        /// </summary>
        private T AddEditController<T>(iEditInfo editor, T controller) where T : IClearable
        {
            editors.Add(editor);
            EditControllers.Add(controller);
            return controller;
        }
        /// <summary>
        /// Implemented by fields whose height can change; SubscribeForHeightChange hooks their
        /// event to RecalculateScrollArea.
        /// </summary>
        public interface IHeightChanger
        {
            event Action OnHeightChanged;
        }

        /// <summary>
        /// Every registered editor, in Awake order; IConsumer.Fill walks all of them whether or not
        /// one is open.
        /// </summary>
        private List<iEditInfo> editors = new List<iEditInfo>();

        private void SubscribeForHeightChange(IHeightChanger changer) => changer.OnHeightChanged += RecalculateScrollArea;

        // Keep references to the UI in our GameObject that show what state we are in
        // There are two States:
        //      Default infoview: A list of elements in which information about markers can be seen
        //      ModifyGUI, a single UIElement that allows for editing. This only becomes visible when the user presses a hotkey which indicates he want to edit a specific thingamajig
        private class ContextSwitcher : IToggleConsumer, IConsumer
        {
            /// <summary>
            /// Its rect is refreshed after each switch so the layout follows the change.
            /// </summary>
            private iGUIElement infoElementsContainer;
            private iGUIElement infoContainer;
            /// <summary>
            /// Null while the info view is shown; IsEditing, input routing and IsActive all depend
            /// on it.
            /// </summary>
            private iEditInfo currentEditGui;

            public event Action<bool> OnToggledEditGUI;

            public bool IsEditing() => currentEditGui != null;

            /// <summary>
            /// Holds each notifier created through CreateVisibilityNotifier.
            /// </summary>
            List<VisiblityControllerNotifier> notifiers = new List<VisiblityControllerNotifier>();

            public ContextSwitcher(iGUIElement infoElementsContainer, iGUIElement infoContainer)
            {
                this.infoElementsContainer = infoElementsContainer;
                this.infoContainer = infoContainer;
            }

            /// <summary>
            /// Subscribing here is what gives the notifier's OnChange a handler; SetVisible invokes
            /// it without a null check.
            /// </summary>
            public VisiblityControllerNotifier Add(VisiblityControllerNotifier notif)
            {
                notif.OnChange += HandleChange;
                notifiers.Add(notif);
                return notif;
            }

            /// <summary>
            /// A request to show opens the requesting editor; a request to hide returns to the info
            /// view, closing whichever editor is current, not necessarily the one that asked.
            /// </summary>
            void HandleChange(iEditInfo arg1, bool arg2)
            {
                if (arg2)
                    ShowEditGui(arg1);
                else
                    ReturnToInfoView();
            }

            // Returns to infoview whether we were editing or if we were in default mode
            public void ReturnToInfoView()
            {
                // Does nothing when no editor is open, so repeated hide requests are harmless.
                if(currentEditGui != null)
                    ToggleBetweenInfoAndOtherGUI(true, currentEditGui);
            }

            void ShowEditGui(iEditInfo gui)
            {
                // A null editor is ignored and the current view stays as it is.
                if (gui != null)
                    ToggleBetweenInfoAndOtherGUI(false, gui);
            }

            /// <summary>
            /// With basicInfoVisible true the info container is enabled, the editor hidden and
            /// currentEditGui reset to null; with false the container is disabled, the editor shown
            /// and remembered. The event reports the editing state, the inverse of
            /// basicInfoVisible.
            /// </summary>
            private void ToggleBetweenInfoAndOtherGUI(bool basicInfoVisible, iEditInfo editGUI)
            {
                infoContainer.setEnabled(basicInfoVisible);
                editGUI.ToggleVisible(!basicInfoVisible);
                currentEditGui = basicInfoVisible ? null : editGUI;

                OnToggledEditGUI?.Invoke(!basicInfoVisible);
                infoElementsContainer.refreshRect();
            }

            // IToggleConsumer interface
            bool IToggleConsumer.IsActive => currentEditGui != null && currentEditGui.IsActive;
            
            /// <summary>
            /// Input goes only to the open editor; with no editor shown it is dropped here.
            /// </summary>
            void IConsumer.Consume(IReusableData inputData)
            {
                if(currentEditGui != null)
                    currentEditGui.Consume(inputData);
            }

            /// <summary>
            /// Logs only the open editor, unlike the outer Fill, which logs every editor.
            /// </summary>
            void IConsumer.Fill(Input2Log log)
            {
                if (currentEditGui != null)
                    currentEditGui.Fill(log);
            }
        }

        /// <summary>
        /// Turns an edit controller's visibility requests into ContextSwitcher changes instead of
        /// toggling the editor directly.
        /// </summary>
        class VisiblityControllerNotifier : IChangeVisible
        {
            private iEditInfo editGUI;

            /// <summary>
            /// Set by ContextSwitcher.Add; receives the wrapped editor and the requested
            /// visibility.
            /// </summary>
            public Action<iEditInfo, bool> OnChange;

            public VisiblityControllerNotifier(iEditInfo editGUI)
            {
                this.editGUI = editGUI;
            }

            /// <summary>
            /// Passes the wrapped editor along so the switcher knows which GUI to show.
            /// </summary>
            public void SetVisible(bool visible) => OnChange(editGUI, visible);
        }

        /// <summary>
        /// Each nested controller class only fixes the UI type and its RefreshData type for
        /// FieldController and passes both constructor arguments to the base.
        /// </summary>
        public class IdFieldController : FieldController<MarkerInfoId, MarkerInfoId.RefreshData>
        {
            public IdFieldController(MarkerInfoId previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class ClashFieldController : FieldController<GUIClashInfo, GUIClashInfo.RefreshData>
        {
            public ClashFieldController(GUIClashInfo previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class TitleFieldController : FieldController<MarkerInfoCommonField, MarkerInfoCommonField.RefreshData>
        {
            public TitleFieldController(MarkerInfoCommonField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        /// <summary>
        /// Edit controllers like this one get a VisiblityControllerNotifier as visibility changer,
        /// so showing them goes through the ContextSwitcher.
        /// </summary>
        public class TitleEditFieldController : FieldController<GUIMarkerEditTitle, GUIMarkerEditTitle.RefreshData>
        {
            public TitleEditFieldController(GUIMarkerEditTitle editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class StampTemplateABREditFieldController : FieldController<GUIStampTemplateEditABR, GUIStampTemplateEditABR.RefreshData>
        {
            public StampTemplateABREditFieldController(GUIStampTemplateEditABR editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class ProcoreMultiAttachmentFieldController : FieldController<ProcoreInfoMultiAttachment, ProcoreInfoMultiAttachment.RefreshData>
        {
            public ProcoreMultiAttachmentFieldController(ProcoreInfoMultiAttachment ui, IChangeVisible visibilityChanger) : base(ui, visibilityChanger) { }
        }

        public class ProcoreAttachmentFieldController : FieldController<ProcoreInfoAttachment, ProcoreInfoAttachment.RefreshData>
        {
            public ProcoreAttachmentFieldController(ProcoreInfoAttachment previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class ProcoreStatusFieldController : FieldController<ProcoreInfoStatus, ProcoreInfoStatus.RefreshData>
        {
            public ProcoreStatusFieldController(ProcoreInfoStatus previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class RFIResultedInFieldController : FieldController<RFIInfoResultedIn, RFIInfoResultedIn.RefreshData>
        {
            public RFIResultedInFieldController(RFIInfoResultedIn previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        /// <summary>
        /// Used for six list fields: the single, add and remove variants of both watchers and tags.
        /// </summary>
        public class ListFieldController : FieldController<MarkerEditInfoListField, MarkerEditInfoListField.RefreshData>
        {
            public ListFieldController(MarkerEditInfoListField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        /// <summary>
        /// Used for the public toggle and the watching toggle.
        /// </summary>
        public class ToggleFieldController : FieldController<ToggleInfoSingleField, ToggleInfoSingleField.RefreshData>
        {
            public ToggleFieldController(ToggleInfoSingleField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        /// <summary>
        /// Used for created, deadline, assignee, reporter and the two toggle text fields.
        /// </summary>
        public class CommonFieldController : FieldController<MarkerInfoCommonField, MarkerInfoCommonField.RefreshData>
        {
            public CommonFieldController(MarkerInfoCommonField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class TagsEditFieldController : FieldController<GUIMarkerEditTags, GUIMarkerEditTags.RefreshData>
        {
            public TagsEditFieldController(GUIMarkerEditTags editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class SelectUserEditFieldController : FieldController<GUIMarkerSelectUser, GUIMarkerSelectUser.RefreshData>
        {
            public SelectUserEditFieldController(GUIMarkerSelectUser editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class SelectABREditFieldController : FieldController<GUIMarkerSelectABR, GUIMarkerSelectABR.RefreshData>
        {
            public SelectABREditFieldController(GUIMarkerSelectABR editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class DateEditFieldController : FieldController<GUIMarkerEditDate, GUIMarkerEditDate.RefreshData>
        {
            public DateEditFieldController(GUIMarkerEditDate editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class WatchersEditFieldController : FieldController<GUIMarkerEditWatchers, GUIMarkerEditWatchers.RefreshData>
        {
            public WatchersEditFieldController(GUIMarkerEditWatchers editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        /// <summary>
        /// Instantiated twice in Awake, for the multiple-edit boolean editor and for the elevate
        /// options editor.
        /// </summary>
        public class BoolEditFieldController : FieldController<GUIMarkerEditBool, GUIMarkerEditBool.RefreshData>
        {
            public BoolEditFieldController(GUIMarkerEditBool editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class StatusFieldController : FieldController<MarkerInfoStatus, MarkerInfoStatus.RefreshData>
        {
            public StatusFieldController(MarkerInfoStatus previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class StatusEditFieldController : FieldController<GUIMarkerEditStatus, GUIMarkerEditStatus.RefreshData>
        {
            public StatusEditFieldController(GUIMarkerEditStatus editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        /// <summary>
        /// Backs both the photo button and the duplicate template button.
        /// </summary>
        public class SingleButtonController : FieldController<MarkerInfoSingleButton, MarkerInfoSingleButton.RefreshData>
        {
            public SingleButtonController(MarkerInfoSingleButton previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class PriorityFieldController : FieldController<MarkerInfoPriority, MarkerInfoPriority.RefreshData>
        {
            public PriorityFieldController(MarkerInfoPriority previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class PriorityEditFieldController : FieldController<GUIMarkerEditPriority, GUIMarkerEditPriority.RefreshData>
        {
            public PriorityEditFieldController(GUIMarkerEditPriority editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        public class StampColorFieldController : FieldController<MarkerInfoStampColor, MarkerInfoStampColor.RefreshData>
        {
            public StampColorFieldController(MarkerInfoStampColor previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger) { }
        }

        public class StampColorEditFieldController : FieldController<GUIStampEditColor, GUIStampEditColor.RefreshData>
        {
            public StampColorEditFieldController(GUIStampEditColor editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger) { }
        }

        /// <summary>
        /// Runs after every Awake, so the child elements are set up before they are gathered.
        /// </summary>
        private void Start()
        {
            // Emptied first so the list holds only the current children if Start runs again.
            scrollElems.Clear();
            // Fill scrollElements with all MarkerInfoFields in container
            foreach (Transform t in infoElementsContainer.transform)
            {
                // Children without an iGUIElement are skipped and add nothing to the scroll
                // height.
                iGUIElement element = t.gameObject.GetComponent<iGUIElement>();
                if (element != null)
                    scrollElems.Add(element);
            }

            // Defers the first sizing to the next Update rather than computing it in Start.
            RecalculateScrollArea();
        }
        
        #region Managing various parts of info
        //Manage the registering of hotkeys and managing what to do when we have to Consume input and fill the log

        bool IToggleConsumer.IsActive => true;

        /// <summary>
        /// The queue gets the ContextSwitcher as its only consumer, so hotkeys reach an editor only
        /// while one is open.
        /// </summary>
        private void InitHotkeys()
        {
            queue = new ConsumersQueueAll("Info Elements", true);

            queue.Register(contextSwitcher);
        }

        // The one who selects whether we can use certain buttons or not
        void IConsumer.Consume(IReusableData inputData)
        {
            // Delegates to the queue, which passes input to the ContextSwitcher and from there to
            // the open editor.
            queue.Consume(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
            // Iterates every registered editor, not only the visible one.
            foreach(iEditInfo e in editors)
            {
                e.Fill(log);
            }
        }
        #endregion

        /// <summary>
        /// Set by RecalculateScrollArea and cleared in Update before the actual recalculation.
        /// </summary>
        bool heightChanged = false;

        /// <summary>
        /// Handles at most one recalculation per frame no matter how many height changes were
        /// reported.
        /// </summary>
        private void Update()
        {
            if (heightChanged)
            {
                // Cleared before recalculating, so a height change raised during the recalculation
                // schedules another pass next frame.
                heightChanged = false;
                RecalculateScrollAreaNow();
            }
        }

        //This one's important too
        void RecalculateScrollAreaNow()
        {
            // Kept so the scroll position can be shifted by exactly the amount the content height
            // changed.
            float previousAreaHeight = scrollView.areaHeight;
            // Loop through children to get their rect sizes and sum them up.
            float fullHeight = 0;

            foreach (var scrollElem in scrollElems)
            {
                // Disabled or destroyed elements add no height; for example enabled heights 40, 60
                // and 100 give an area of 200.
                if (scrollElem != null && scrollElem.enabled)
                    fullHeight += scrollElem.getAbsoluteRectNonScaled().height;
            }
            // Make the scrollcontainer fit all UI elements in the info-view
            scrollView.setAreaHeight(fullHeight);

            // At the top of the list the position stays at zero and new content simply extends
            // below.
            if(scrollView.scrollPosition.y > 0)
            {
                // If we only heighten exactly the amount we need to scroll down, the window
                // will visually stay in the same place and thus scroll along.
                float diff = scrollView.areaHeight - previousAreaHeight;
                // With the area growing from 200 to 260 and the position at 30, diff is 60 and the
                // position becomes 90; a shrinking area gives a negative diff and moves it up.
                scrollView.setVerticalScrollPosition(scrollView.scrollPosition.y + diff);
            }
            
        }
        #endregion
    }
}
