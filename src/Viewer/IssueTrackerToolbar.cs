/*
 * Toolbar of the issue tracker. Each button click raises an event. Create issue and create stamp
 * go through Markers2.CallActionOrShowUnavaliableMessage, while reporting, tag editing and stamp
 * management are handled here. Every button's Interactable is bound in InitProps to a combination
 * of local evented properties and GlobalObservers flags. The screen sets the local properties
 * through the toggle methods, and list state changes set notClashGroupMode. The PDF export
 * connection is deferred until Start through CallIfStarted.
 */
using amazon.lib;
using application;
using application.logic;
using aux;
using input2;
using System;
using System.Collections.Generic;
using ui.common;
using ui.screens;
using UnityEngine;

public class IssueTrackerToolbar : MonoBehaviour, IToggleConsumer, IConsumer
{
    /// <summary>
    /// The events start with empty delegates, so the click lambdas can invoke them without a null
    /// check.
    /// </summary>
    public event Action OnCreateIssue = () => { };
    public event Action OnCreateStamp = () => { };
    public event Action OnExportClicked = () => { };

    public event Action OnDeleteClicked = () => { };

    public event Action OnMultiSelectClicked = () => { };
    public event Action OnImportClicked = () => { };
    public event Action OnUpdateBCFClicked = () => { };
    
    [SerializeField]
    Element createIssueButton;
    [SerializeField]
    Element stampsModeButton;
    [SerializeField]
    Element exportPDFButton;
    [SerializeField]
    Element importButton;
    [SerializeField]
    ui.common.ToggleButton exportButton;
    [SerializeField]
    ui.common.ToggleButton updateBCFButton;
    [SerializeField]
    ui.common.ToggleButton multiSelectButton;
    [SerializeField]
    ui.common.ToggleButton deleteButton;
    [SerializeField]
    Element reportingButton;
    [SerializeField]
    Element editTagsButton;
    [SerializeField]
    Element manageStampsButton;
    
    const string evvirelExt = "vimmrk";
    const string bcfExt = "bcfzip";
    

#region ButtonInteractable

    /// <summary>
    /// These local inputs are combined with global flags below. Every button except reporting also
    /// requires isButtonsStateActive, which is set by ToggleOperationsActive.
    /// </summary>
    EventedProperty<bool> isButtonsStateActive = new EventedProperty<bool>();
    EventedProperty<bool> stampButtonInteractableProp = new EventedProperty<bool>();
    EventedProperty<bool> notClashGroupMode = new EventedProperty<bool>();
    EventedProperty<bool> isExportPDFCanBeInteractable = new EventedProperty<bool>();

    AllTrueProps createIssueButtonInteractableFlags;
    AllTrueProps createStampButtonInteractableFlags;
    AllTrueProps exportPDFButtonInteractableFlags;
    AllTrueProps importButtonInteractableFlags;
    AllTrueProps commonButtonsInteractableFlags;
    AllTrueProps exportButtonsInteractableFlags;
    AllTrueProps editTagsButtonInteractableFlags;
    AllTrueProps manageStampsButtonInteractableFlags;

    IGUIConnection.IconBtnPresenter exportPDFButtonPS;
    /// <summary>
    /// Becomes true in Start. Until then, CallIfStarted queues its work in delayedUntilStart.
    /// </summary>
    bool started;
    IconButtonConnectionWrapper2 currentExport2PdfConnection;

    void Awake()
    {
        InitProps();
        this.exportPDFButtonPS = new IGUIConnection.IconBtnPresenter(this.exportPDFButton);

        this.createIssueButton.clickCallback += () => Markers2.CallActionOrShowUnavaliableMessage(OnCreateIssue);
        this.stampsModeButton.clickCallback += () => Markers2.CallActionOrShowUnavaliableMessage(OnCreateStamp);
        this.importButton.clickCallback += () => OnImportClicked();
        this.exportButton.clickCallback += () => OnExportClicked();
        this.updateBCFButton.clickCallback += () => OnUpdateBCFClicked();
        this.multiSelectButton.clickCallback += () => OnMultiSelectClicked();
        this.deleteButton.clickCallback += () => OnDeleteClicked();
        this.reportingButton.clickCallback += OnReportingClicked;
        this.editTagsButton.clickCallback += ShowTagsEdit;
        this.manageStampsButton.clickCallback += ShowManageStamps;

        GUIMarkersList.Instance.OnStateChanged += (change) => HandleListStateChanged(change);
    }

    /// <summary>
    /// Before Start, actions are queued and run once, in order, when Start runs; after Start they
    /// run immediately. If several PDF refreshes are queued, each replaces the previous connection,
    /// so the last one wins.
    /// </summary>
    void CallIfStarted(Action act)
    {
        if(started)
        {
            act?.Invoke();
        }
        else
        {
            delayedUntilStart += act;
        }
    }

    event Action delayedUntilStart;

    protected void Start()
    {
        started = true;
        delayedUntilStart?.Invoke();
        delayedUntilStart = null;
    }

    private void InitProps()
    {
        commonButtonsInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { this.isButtonsStateActive,
            GlobalObservers.isChangeOperationsEnabled, notClashGroupMode });
        importButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, GlobalObservers.Is_Standalone,
            GlobalObservers.isChangeOperationsEnabled, GlobalObservers.isCreateIssueOperationEnabled, notClashGroupMode });
        exportButtonsInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, GlobalObservers.Is_Standalone, notClashGroupMode });
        exportPDFButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, isExportPDFCanBeInteractable });
        createIssueButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, GlobalObservers.createIssueInteractableFlags });
        // The stamp button includes the whole create issue combination, so it needs everything
        // issue creation needs plus stampButtonInteractableProp.
        createStampButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, stampButtonInteractableProp,
            createIssueButtonInteractableFlags });
        editTagsButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, GlobalObservers.isChangeOperationsEnabled,
            GlobalObservers.isLoadedCloudProject, GlobalObservers.isEverythingConnected,
            GlobalObservers.isManageIssueTagsAcrossProjectOperationEnabled, GlobalObservers.isCreateTagOperationEnabled });
        manageStampsButtonInteractableFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { isButtonsStateActive, GlobalObservers.manageStampsInteractableFlags });
        // Delete and multiselect share one combination, and export and BCF update share another.
        // Reporting depends only on a cloud project being loaded.
        var buttonsDict = new Dictionary<ui6.IInteractable, IGetEventedProperty<bool>>()
        {
            { createIssueButton, createIssueButtonInteractableFlags },
            { stampsModeButton, createStampButtonInteractableFlags },
            { deleteButton, commonButtonsInteractableFlags },
            { multiSelectButton, commonButtonsInteractableFlags },
            { importButton, importButtonInteractableFlags },
            { exportButton, exportButtonsInteractableFlags },
            { updateBCFButton, exportButtonsInteractableFlags },
            { editTagsButton, editTagsButtonInteractableFlags },
            { reportingButton, GlobalObservers.isLoadedCloudProject },
            { manageStampsButton, manageStampsButtonInteractableFlags }
        };
        foreach (var kv in buttonsDict)
        {
            var btn = kv.Key;
            var prop = kv.Value;
            // The current value is applied first, then changes are tracked. Each iteration's btn
            // is a separate captured variable, so each lambda updates its own button.
            btn.Interactable = prop.Value;
            prop.OnChanged += (state) => btn.Interactable = state;
        }
        // Called from Awake through InitProps, before the PDF presenter is created.
        InitHotkeys();
    }

    public void RefreshExportToPdfButton(IconButtonConnection connection)
    {
        CallIfStarted(() =>
        {
            // The previous wrapper is cleared before a new one is connected, so the old connection
            // stops driving the button. The screen passes null when no handler is linked.
            currentExport2PdfConnection?.Clear();
            this.currentExport2PdfConnection = new IconButtonConnectionWrapper2(
                connection,
                null,
                exportPDFButtonInteractableFlags);
            this.exportPDFButtonPS.Connect(this.currentExport2PdfConnection);
        });
    }

    #endregion

    List<TriggerData> triggers;

    /// <summary>
    /// Only create issue and create stamp have hotkeys; each trigger is tied to its button and
    /// input config.
    /// </summary>
    void InitHotkeys()
    {
        triggers = new List<TriggerData>();
        triggers.Add(TriggerData.Generate(this.createIssueButton, Input2.createIssueConfig));
        triggers.Add(TriggerData.Generate(this.stampsModeButton, Input2.createStampConfig));
    }

    #region IToggleConsumer implementation

    bool IToggleConsumer.IsActive
    {
        get
        {
            // The toolbar always accepts input; the screen's queue decides whether it is reached.
            return true;
        }
    }

    #endregion

    #region IConsumer implementation

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, this.triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        // Logs a "Toolbar" label before its triggers, so the trigger entries are grouped under it.
        log.Add("Toolbar");
        TriggerData.Fill(log, this.triggers, true);
    }

    #endregion

    #region IStateToggles

    public void ToggleOperationsActive(bool active)
    {
        isButtonsStateActive.Value = active;
    }

    public void ToggleExportPDFButtonInteractable(bool interactable)
    {
        isExportPDFCanBeInteractable.Value = interactable;
    }

    public void RefreshStampButtonInteractable(bool interactable)
    {
        stampButtonInteractableProp.Value = interactable;
    }

    public void ToggleMultiselect(bool state)
    {
        // The toggle buttons use state index 1 for on and 0 for off.
        multiSelectButton.CurrentState = state ? 1 : 0;
    }

    public void ToggleUpdateBFF(bool state)
    {
        updateBCFButton.CurrentState = state ? 1 : 0;
    }

    public void ToggleExport(bool state)
    {
        exportButton.CurrentState = state ? 1 : 0;
    }

    public void ToggleDelete(bool state)
    {
        deleteButton.CurrentState = state ? 1 : 0;
    }

    #endregion

    /// <summary>
    /// The change data is ignored; the flag is read from the list singleton. In clash group mode,
    /// delete, multiselect, import, export and BCF update are disabled.
    /// </summary>
    private void HandleListStateChanged(GUIMarkersList.ChangeData change)
    {
        var list = aux.Singleton<GUIMarkersList>.Instance;
        notClashGroupMode.Value = list.isClashGroupMode == false;
    }

    private NetworkControl net { get { return Singleton<NetworkControl>.Instance; } }

    void OnReportingClicked()
    {
        // Records the statistic before opening the reporting page for the loaded project's id.
        Statistics.AddStat(vim.StatActionType.OPEN_REPORTING);
        UnityHelpers.OpenURL(amazon.lib.Web.GetProjectPageUrl(ProjectHelper.Id(LoadedProject.Instance), amazon.lib.Web.ProjectPage.REPORTING));
    }
    void ShowTagsEdit()
    {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.EDIT_ISSUES_TAGS_SCREEN;
    }
    void ShowManageStamps()
    {
        ManageStampsUI.ReturnMode back2Mode;
        // Manage stamps returns to the sheets tracker when the sheet fullscreen view is visible,
        // and to the scene tracker otherwise.
        if (LSingleton<SheetFullscreenLogic>.Instance.IsVisible)
            back2Mode = ManageStampsUI.ReturnMode.SHEETS_ISSUE_TRACKER;
        else
            back2Mode = ManageStampsUI.ReturnMode.SCENE_ISSUE_TRACKER;

        LSingleton<ManageStampsLogic>.Instance.Open(back2Mode);
    }
}
