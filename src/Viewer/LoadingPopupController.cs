/*
 * Shows a loading popup for a single LoadingProcess, built from a comment attachment, a link or a
 * file. Assigning the process shows the holder Area, subscribes to the process and starts its
 * Load. The process's OnFinished clears it again, which hides the popup. Process changes only set
 * a flag, and Update turns that flag into a repaint of the document name. Escape or the cancel
 * element terminate the process.
 */
using System;
using System.Collections.Generic;
using application.logic;
using aux;
using input2;
using ui.common;
using UnityEngine;

[RequireComponent(typeof(ui.common.Area))]
public sealed class LoadingPopupController : MonoBehaviour, IToggleConsumer
{
    #region UI Elements

    [SerializeField]
    private Area cancelElement;

    [SerializeField]
    private TextureAnimation indicatorElement;

    [SerializeField]
    private Element informationElement;

    #endregion

    EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    #region IToggleConsumer

    /// <summary>
    /// Visibility is the enabled state of the holder Area, which is only assigned in Start, so
    /// reading or setting it relies on Start having run. Setting the current value again is a
    /// no-op, and a real change also updates VisibleProp and requests a repaint.
    /// </summary>
    public bool IsVisible
    {
        get
        {
            return holder.enabled;
        }
        set
        {
            if (holder.enabled == value)
                return;

            holder.enabled = value;
            VisibleProp.Value = value;
            FireRepaintRequest();
        }
    }

    Area holder;
    //It is same as isActive, it is required to identification
    public Area Holder
    {
        get
        {
            return holder;
        }
    }

    /// <summary>
    /// Set by process changes and visibility changes and cleared by Update after Repaint, so
    /// several changes in one frame cost one repaint.
    /// </summary>
    bool _doesNeedRefresh = false;

    void FireRepaintRequest()
    {
        _doesNeedRefresh = true;
    }

    #endregion

    void Repaint()
    {
        informationElement.Title = CurrentProcess != null ? CurrentProcess.DocumentName : string.Empty;
    }

    LoadingProcess _currentProcess;

    /// <summary>
    /// A different non-null process shows the popup, and null hides it. A new process is subscribed
    /// before Load is called, so events it raises while loading are already handled.
    /// </summary>
    public LoadingProcess CurrentProcess
    {
        get
        {
            return _currentProcess;
        }
        private set
        {
            if (_currentProcess == value)
                return;

            _currentProcess = value;
            IsVisible = _currentProcess != null;

            if (_currentProcess != null)
            {
                Subscribe(_currentProcess);
                _currentProcess.Load();
            }
        }
    }

    /// <summary>
    /// The finished handler sets CurrentProcess to null, which hides the popup and lets the next
    /// Load be accepted.
    /// </summary>
    private void Subscribe(LoadingProcess process)
    {
        process.OnChanged += FireRepaintRequest;
        process.OnFinished += () => {
            CurrentProcess = null;
        };
    }

    public bool IsActive
    {
        get
        {
            return holder.enabled;
        }
    }

    /// <summary>
    /// After the Escape hotkey is matched, all input data is consumed, including anything no hotkey
    /// matched.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("Progress Screen");
        TriggerData.Fill(log, hotkeys);
    }

    List<TriggerData> hotkeys = new List<TriggerData>();

    void InitializeHotkeys()
    {
        hotkeys.Add(TriggerData.Generate(
            cancelElement,
            new HotKeyConfig(KeyCode.Escape)
        ));
    }

    public static LoadingPopupController Instance
    {
        get { return Singleton<LoadingPopupController>.Instance; }
    }

    void Start()
    {
        holder = GetComponent<Area>();
        holder.clickCallback += () => { };
        cancelElement.clickCallback += AbortCurrentProcess;

        holder.enableCallback += e => {
            Repaint();
        };

        indicatorElement.Play();

        Singleton<FeaturesController>.Instance.CurrentStateChanged += ScreenWasChanged;

        InitializeHotkeys();
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterMsg(VisibleProp, onlyEnable:true, observer: this);
        FireRepaintRequest();
    }

    /// <summary>
    /// With a process running, a switch to the message box hides the popup and the switch back from
    /// it shows it again; with no process, the way back leaves it hidden.
    /// </summary>
    private void ScreenWasChanged(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX)
            IsVisible = false;

        if (from == ScreensEnum.MEASSAGE_BOX && CurrentProcess != null)
            IsVisible = true;
    }

    /// <summary>
    /// Each Load overload refuses to start while a process is active and logs a warning instead of
    /// queuing; the other two overloads also reject null input.
    /// </summary>
    public void Load(vim.Marker.AttachmentComment comment)
    {
        if (CurrentProcess != null)
        {
            Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
            return;
        }

        CurrentProcess = new LoadingProcess(comment);
    }

    public void Load(vim.Marker.ZENROVEXLink rawData)
    {
        if (CurrentProcess != null)
        {
            Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
            return;
        }

        if (rawData == null)
        {
            Debug.LogWarning("zenrovexLink is null");
            return;
        }

        CurrentProcess = new LoadingProcess(rawData);
    }

    public void Load(IZenrovexFile zenrovexFile)
    {
        if (CurrentProcess != null)
        {
            Debug.LogWarningFormat("Currently executed process: {0}", CurrentProcess);
            return;
        }

        if (zenrovexFile == null)
        {
            Debug.LogWarning("zenrovexFile is null");
            return;
        }

        CurrentProcess = new LoadingProcess(zenrovexFile);
    }

    void AbortCurrentProcess()
    {
        CurrentProcess?.Terminate();
    }

    /// <summary>
    /// While the popup is hidden the flag stays set, so a pending change is drawn on the first
    /// visible frame.
    /// </summary>
    void Update()
    {
        if (!IsVisible)
            return;

        if (_doesNeedRefresh)
        {
            Repaint();
            _doesNeedRefresh = false;
        }
    }
}
