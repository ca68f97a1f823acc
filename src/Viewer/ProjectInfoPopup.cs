/*
 * Displays details of one project, taken from a VisualStateAdapter, and offers open, download for
 * field, delete or clear data, and archive or unsubscribe actions through callbacks passed to
 * Show. Show replaces the adapter, which resets the data size and requests it asynchronously, and
 * then unminimizes the popup. State changes only set doesNeedRefresh; Update then calls Repaint at
 * most once per frame while the popup is Visible. Repaint recomputes every label and group from
 * the adapter. Escape, the close element and leaving the projects gallery minimize the popup.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using amazon.lib;
using aux;
using iGUI;
using input2;
using ui.common;
using ralveto;
using vib.core.zenrovex;


using application.logic;
using ui.screens.gallery.mvc;

public sealed class ProjectInfoPopup : ui.common.Screen, IToggleConsumer {

    [SerializeField]
    private Area blockerElement;

    [SerializeField]
    private Area panelElement;

    [SerializeField]
    private Element closeElement;

    [Header("Preview")]
    [SerializeField]
    private iGUIImage previewElement;

    [SerializeField]
    private Texture defaultPreview;

    [SerializeField]
    private Color defaultPreviewColor = Color.white;

    [SerializeField]
    private Element openProjectElement;

    [Header("Info")]

    [SerializeField]
    private Element titleElement;

    [SerializeField]
    private Element typeElement;

    [SerializeField]
    private Area cloudVersionGroup;

    [SerializeField]
    private Element cloudVersionElement;

    [SerializeField]
    private Area lastSyncedGroup;

    [SerializeField]
    private Element lastSyncedElement;

    [SerializeField]
    private Area lastModifiredGroup;

    [SerializeField]
    private Element lastModifiredElement;

    [SerializeField]
    private Area offlineGroup;

    [Header("Update for field")]
    [SerializeField]
    private Area updateForFieldGroup;

    [SerializeField]
    private Element lastUpdateForFieldElement;

    [SerializeField]
    private Element messageElement;

    [SerializeField]
    private Area updateForFieldElement;

    [Header("Data on device")]

    [SerializeField]
    private Area deviceGroup;

    [SerializeField]
    private Element dataSizeTitleElement;

    [SerializeField]
    private Element dataSizeElement;

    [SerializeField]
    private Area sizeProgressElement;

    [SerializeField]
    private Element deleteDataElement;
   

    [Header("Archive")]

    [SerializeField]
    private Area archiveGroup;

    [SerializeField]
    private Element archiveElement;

    [Header("Spaces")]

    [SerializeField]
    private Area offlineSpace;

    [SerializeField]
    private Area localSpace;

    [SerializeField]
    private Area bottomSpace;

    private bool doesNeedRefresh;

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    void Repaint()
    {
        // True for a cloud project whose cloud entry is invalid, or while Web.LastConnected is
        // false; it hides the cloud version and sync rows and shows the offline group and space
        // instead.
        bool wasDownloadedButNotAvailable = Adapter.IsCloudProject && (!Adapter.item.IsValidCloud || !Web.LastConnected);

        titleElement.Title = Adapter.item.Title;

        // The first matching condition wins: not cloud gives Local, then invalid cloud or not
        // connected gives Offline, then Archived, then Suspended, then a local-storage reference
        // gives SharedLocation, and otherwise Cloud. For example, an archived cloud project viewed
        // while offline shows Offline.
        typeElement.Title = !Adapter.IsCloudProject ? aux.UserText.Local : 
                            !Adapter.item.IsValidCloud || !Web.LastConnected ? aux.UserText.Offline :
                            Adapter.item.CloudArchived ? aux.UserText.Archived :
                            Adapter.item.CloudSuspended ? aux.UserText.Suspended :
                            Adapter.item.Reference.IsLocalStorage ? aux.UserText.SharedLocation : aux.UserText.Cloud;


        // Without a project preview the default texture is drawn with defaultPreviewColor as its
        // background color; a real preview gets white.
        previewElement.image = Adapter.preview != null ? Adapter.preview : defaultPreview;
        previewElement.backgroundColor = (Adapter.preview != null) ? Color.white : defaultPreviewColor;

        cloudVersionGroup.enabled = Adapter.IsCloudProject && !wasDownloadedButNotAvailable;
        cloudVersionElement.Title = Adapter.item.IsValidCloud ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CloudModified) : string.Empty;

        lastSyncedGroup.enabled = Adapter.IsCloudProject && !wasDownloadedButNotAvailable;
        // A date equal to DateTime.MinValue counts as never set and gives an empty label rather
        // than a formatted minimum date.
        lastSyncedElement.Title = Adapter.item.CacheLastUpdateDB != DateTime.MinValue ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CacheLastUpdateDB) : string.Empty;

        lastModifiredGroup.enabled = !Adapter.IsCloudProject && !wasDownloadedButNotAvailable;
        lastModifiredElement.Title = _adapter.item.HasCache ? Markers2.GetDateStringNoLocalConvert(Adapter.item.CacheModified) : string.Empty;

        offlineGroup.enabled = wasDownloadedButNotAvailable;


        updateForFieldGroup.enabled = Adapter.IsCacheLoadable;

        // A CacheLastLoadFull of DateTime.MinValue means the project was never downloaded for
        // field. A day before today is stale and shows the date in red, and a load made today
        // shows only the time in green. For example, a load at 09:30 today gives the green time
        // and the ready-to-go-offline message. One from yesterday gives the red date and a prompt
        // to download for field.
        var lastForField = Adapter.item.CacheLastLoadFull;
        var hasLastForField = lastForField != DateTime.MinValue;

        messageElement.Title = !hasLastForField ? UserText.UpdateForFieldDescription :
            lastForField < DateTime.Today ? string.Format(UserText.ProjectBeforeGoOffilineFormat, UserText.DownloadForField) :
            UserText.ReadyToGoOffline;

        lastUpdateForFieldElement.Title = !hasLastForField ?
            string.Empty :
            lastForField < DateTime.Today ?
                string.Format("<color=#CC2929>{0}</color>", string.Format(CultureInfo.InvariantCulture, UserText.LastUpdateForFieldFormat, Markers2.GetDateStringNoLocalConvert(lastForField))) :
                string.Format("<color=#2CB92C>{0}</color>", string.Format(CultureInfo.InvariantCulture, UserText.TodayUpdateForFieldFormat, Markers2.GetTimeStringNoLocalConvert(lastForField)));

        // The device group appears for every local project and for cloud projects whose cache can
        // be cleared; the same cloud or local split picks the size title and delete label.
        deviceGroup.enabled = Adapter.IsCacheClearable || !Adapter.IsCloudProject;

        dataSizeTitleElement.Title = Adapter.IsCloudProject ? UserText.GetLocalizedString("Project cache size:") : UserText.GetLocalizedString("Project size:");
        // While the size request is running, the progress element takes the place of the size
        // text.
        dataSizeElement.enabled = !IsGettingSizeProcessActive;
        sizeProgressElement.enabled = IsGettingSizeProcessActive;
        dataSizeElement.Title = TypeHelper.size2string(DataSize);

        deleteDataElement.Title = Adapter.IsCloudProject ? UserText.GetLocalizedString("Clear cache") : UserText.GetLocalizedString("Delete from device");

        // The archive group appears only for cloud projects that can be deleted or unsubscribed;
        // when both hold, the label reads Unsubscribe.
        archiveGroup.enabled = Adapter.IsCloudProject && (Adapter.IsProjectDeletable || Adapter.IsProjectUnsubscribable);

        archiveElement.Title = Adapter.IsProjectUnsubscribable ? UserText.GetLocalizedString("Unsubscribe") : UserText.GetLocalizedString("Archive project");

        offlineSpace.enabled = wasDownloadedButNotAvailable;
        localSpace.enabled = !Adapter.IsCloudProject;
        bottomSpace.enabled = wasDownloadedButNotAvailable || !Adapter.IsCloudProject;

        panelElement.refreshRect();
        panelElement.container.refreshRect();
    }



    void FireRepaintRequest()
    {
        doesNeedRefresh = true;
    }

    VisualStateAdapter _adapter;

    public VisualStateAdapter Adapter
    {
        get { return _adapter; }

        // An adapter equal to the current one is ignored, so no new size request starts; a
        // different one refreshes the data and requests a repaint.
        set
        {
            if (_adapter.Equals (value))
                return;
            
            _adapter = value;

            UpdateData();

            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Resets the size to 0. When an item is set, it marks a size request as active and asks for
    /// the project cache size asynchronously.
    /// </summary>
    public void UpdateData()
    {
        DataSize = 0;
        IsGettingSizeProcessActive = false;

        if (_adapter.item != null)
        {
            Action<ProjectReference, long> getDataSizeCallback = (reference, size) =>
            {
                // A reply is dropped if the item has since been cleared or refers to another
                // project, so a late answer for a previously shown project cannot overwrite the
                // current size.
                if (_adapter.item == null || _adapter.item.Reference != reference)
                    return;

                IsGettingSizeProcessActive = false;
                DataSize = size;
            };

            IsGettingSizeProcessActive = true;

            ralveto.Utils.RequestProjectCacheSize(_adapter.item.Reference, getDataSizeCallback);
        }

        // Same offline test as wasDownloadedButNotAvailable in Repaint; when there is also no
        // cache to clear, the popup is minimized.
        if (Adapter.IsCloudProject && (!Adapter.item.IsValidCloud || !Web.LastConnected) && !Adapter.IsCacheClearable)
            Minimized = true;

    }


    long _dataSize;

    /// <summary>
    /// This setter and the IsGettingSizeProcessActive setter request a repaint only when the value
    /// actually changes.
    /// </summary>
    public long DataSize
    {
        get { return _dataSize; }

        set
        {
            if (_dataSize == value)
                return;

            _dataSize = value;

            FireRepaintRequest();
        }
    }


    bool _isGettingSizeProcessActive;

    public bool IsGettingSizeProcessActive
    {
        get { return _isGettingSizeProcessActive; }

        set
        {
            if (_isGettingSizeProcessActive == value)
                return;

            _isGettingSizeProcessActive = value;

            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Set by Show. Each click handler checks its callback for null, so an action not passed to
    /// Show only requests a repaint; open requests none.
    /// </summary>
    Action _openCallback;
    Action _downloadCacheCallback;
    Action _deleteDataCallback;
    Action _removeCallback;


    protected override void Start()
    {
        base.Start();

        // VisibleProp tracks the inverse of the minimized state. It is seeded from Visible and
        // then registered with both visibility observers at the end of Start.
        OriginalStateChanged += (miniized) => {
            VisibleProp.Value = !miniized;
            FireRepaintRequest();
        };

        VisibleProp.Value = Visible;


        closeElement.clickCallback += () => Minimized = true;
        blockerElement.clickCallback += () => { };

        openProjectElement.clickCallback += () =>
        {
            if (_openCallback != null)
                _openCallback();
        };

        updateForFieldElement.clickCallback += () => {
            if (_downloadCacheCallback != null)
                _downloadCacheCallback();
            FireRepaintRequest();
        };

        deleteDataElement.clickCallback += () => {
            if (_deleteDataCallback != null)
                _deleteDataCallback();
            FireRepaintRequest();
        };

        archiveElement.clickCallback += () =>
        {
            if (_removeCallback != null)
                _removeCallback();
            FireRepaintRequest();
        };

        InitializeHotkeys();
        IGUIMsg_VisibilityObserver.RegisterS(VisibleProp);
        IGUIMsgWithScroll_VisibilityObserver.RegisterS(VisibleProp);
    }

    /// <summary>
    /// A repaint request made while the popup is hidden waits for the next visible frame.
    /// </summary>
    void Update()
    {
        if (!Visible)
            return;

        if (doesNeedRefresh)
        {
            Repaint();
            doesNeedRefresh = false;
        }
    }

    public static ProjectInfoPopup Instance
    {
        get { return Singleton<ProjectInfoPopup>.Instance; }
    }
        

    /// <summary>
    /// Adapter is set first, so its data update and size request start before the popup is
    /// unminimized. Each call replaces all four callbacks, and any that are omitted become null.
    /// </summary>
    public void Show(VisualStateAdapter adapter, Action openCallback = null, Action downloadCacheCallback = null, Action clearDataCallback = null, Action removeCallback = null)
    {
        Adapter = adapter;
        Minimized = false;
        _openCallback = openCallback;
        _downloadCacheCallback = downloadCacheCallback;
        _deleteDataCallback = clearDataCallback;
        _removeCallback = removeCallback;
    }

    List<TriggerData> hotkeys = new List<TriggerData>();

    /// <summary>
    /// Escape is bound to the close element, and the popup registers itself with Input2 as main
    /// logic.
    /// </summary>
    void InitializeHotkeys()
    {
        hotkeys.Add(TriggerData.Generate(
            (Area)closeElement,
            new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
        ));

        LSingleton<Input2>.Instance.RegisterMainLogic(this);
    }

    /// <summary>
    /// After the hotkeys are matched, all input data is consumed, including anything no hotkey
    /// matched.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add(UnityHelpers.FullName(this));

        TriggerData.Fill(log, hotkeys);
    }

    /// <summary>
    /// A switch to the message box never changes the popup; leaving the projects gallery for any
    /// other screen minimizes it.
    /// </summary>
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX)
            return;

        if (from == ScreensEnum.PROJECTS_GALLERY_SCREEN)
            Minimized = true;
    }

    public bool IsActive
    {
        get { return !Minimized; }
    }
}
