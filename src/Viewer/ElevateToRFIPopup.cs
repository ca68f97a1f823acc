/*
 * A singleton popup that lets the user pick an RFI from a searchable list and elevate one or more
 * markers to it. Show builds an ElevateToRFIModel for the markers, keeps the finalizer and makes
 * the popup visible, which sends the model's rights request. Model changes only mark the popup
 * dirty, and Update repaints at most once per frame while the popup is visible. Elevate closes
 * with true once the model's elevate request calls back. Cancel, the Escape hotkey, or any screen
 * change not to or from the message box closes with false, and the finalizer receives that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using input2;
using UnityEngine;
using vim;

using ui.common;
using ui.text;
using ui6;
using iGUI;
using rfi.elevating;
// ReSharper disable InconsistentNaming

public sealed class ElevateToRFIPopup :
    MonoBehaviour,
    IToggleConsumer,
    IConsumer
{
    public static ElevateToRFIPopup Instance => Singleton<ElevateToRFIPopup>.Instance;

    [Header("common")]
    [SerializeField]
    private Area contentHolder;

    [SerializeField]
    private Area elevateElement;

    [SerializeField]
    private Area cancelElement;

    [Header("Search")]
    [SerializeField]
    private Area searchGroup;

    [SerializeField]
    private TextControl searchInputField;

    [SerializeField]
    private Area searchElement;

    [Header("List")]
    [SerializeField]
    private Area scrollGroup;

    [SerializeField]
    private CustomHeightListBuilderIGUI scrollController;

    [SerializeField]
    private RFIView itemListPrefab;

    [Header("Info")]
    [SerializeField]
    private Area extaSpace12;

    [SerializeField]
    [Space]
    private Area indicatorElement;

    [SerializeField]
    private Color regularColor = Color.gray;

    [SerializeField]
    private Color errorColor = Color.red;

    [SerializeField]
    private Element messageElement;

    public Area Holder => holder;

    public bool IsVisible
    {
        get => holder.enabled;
        // Does nothing when the value is unchanged. Hiding first resets the model and search text,
        // and showing asks the model for rights. Both paths then update the holder, publish to
        // VisibleProp, switch the scroll list and request a repaint.
        set
        {
            if (IsVisible == value)
                return;

            if (!value)
                Reset();
            else
                Model?.SendRightRequest();

            holder.enabled = value;
            
            VisibleProp.Value = IsVisible;

            scrollController.IsActive = IsVisible;

            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Only sets a flag and marks the list dirty. The actual Repaint runs in Update, so several
    /// model changes in one frame lead to a single repaint.
    /// </summary>
    private void FireRepaintRequest()
    {
        _doesNeedRepaint = true;
        scrollController.SetDirty();
    }

    private void Reset()
    {
        Model = null;

        searchInputField.Value = string.Empty;
    }

    /// <summary>
    /// Derives every element's state from the model's flags, treating a null model as no access.
    /// The diff flags chain from callFocus to scrollGroupDiff to indicatorElementDiff to
    /// extaSpace12Diff. Any visibility change among these elements therefore forces the content
    /// height refresh at the end.
    /// </summary>
    private void Repaint()
    {
        var hasAccess = Model?.IsAccessAllowed.Value ?? false;
            
        // True when the search group's visibility is about to change. Focus is given only when the
        // group becomes visible.
        var callFocus = !(hasAccess == searchGroup.enabled);
        searchGroup.enabled = hasAccess;
        
        if (callFocus && hasAccess)
            searchInputField.focus();
        
        searchGroup.passive = Model?.IsElevationRequestActive.Value ?? false;

        // The search button is passive while the text is empty or a search or elevation request is
        // running.
        searchElement.Passive = string.IsNullOrEmpty(searchInputField.Value) ||
                                (Model?.IsSearchRequestActive.Value ?? false) || (Model?.IsElevationRequestActive.Value ?? false);

        // hasAccess is false when Model is null, so Model.RFIs is read only when a model exists.
        var aenabled = hasAccess && (Model.RFIs.Count > 0);
        
        var scrollGroupDiff = callFocus || !(scrollGroup.enabled == aenabled);
        scrollGroup.enabled = aenabled;

        scrollGroup.passive = Model?.IsElevationRequestActive.Value ?? false;

        
        var isBgProcessActive = Model?.IsBackgroundProcessActive.Value ?? false;
        
        var indicatorElementDiff = scrollGroupDiff || !(indicatorElement.enabled == isBgProcessActive);
        indicatorElement.enabled = isBgProcessActive;
        
        
        // ?? binds tighter than ?:, so the error color is used only when the model exists and
        // reports an error.
        messageElement.labelColor =  Model?.IsAnErrorOccured.Value ?? false ? errorColor : regularColor;
        messageElement.Title = Model?.Message.Value;

        
        var enabled = !hasAccess;
        var extaSpace12Diff = indicatorElementDiff || !(extaSpace12.enabled == enabled);
        extaSpace12.enabled = enabled;
        
        // The first operand short-circuits when there is no access, which also covers a null
        // Model. Otherwise elevation needs a selected RFI and no running elevation request.
        elevateElement.Passive = !hasAccess || (Model.SelectedRFI == null) || Model.IsElevationRequestActive.Value;
        
        
        // The height is the screen height minus 201. For example, a 1080 screen gives 879.
        var newSize = UnityHelpers.ui3ScreenHeight - 128 - 88 + 15;
        
        // The rect is rebuilt only when a visibility change above affected layout or the current
        // height differs from the target.
        if (extaSpace12Diff || !Mathf.Approximately(contentHolder.rect.height, newSize))
        {
            contentHolder.positionAndSize.height = newSize;
            contentHolder.refreshRect();
        }
    }

    
    
    /// <summary>
    /// The popup owns its model. Replacing or clearing it unsubscribes and releases the old one.
    /// The setter then subscribes the new model, rebuilds the list holder over its RFIs (or null
    /// when there is no model), relinks the scroll list and requests a repaint.
    /// </summary>
    private ElevateToRFIModel Model
    {
        get { return _model; }
        set
        {
            if (_model == value)
                return;

            if (_model != null)
            {
                _model.OnChanged -= FireRepaintRequest;
                _model.Release();
            }

            _model = value;

            
            if (_model != null)
            {
                _model.OnChanged += FireRepaintRequest;
            }

            elementsHolder = (_model != null) ? new ElementsHolderCustom<RFIPresenter>(_model.RFIs) : null;

            scrollController.LinkList(elementsHolder);

            FireRepaintRequest();
        }
    }

    
    
    public void Show(Marker issue, Action<bool> finilizer)
    {
        // A null marker is ignored. Otherwise the marker is wrapped into a one-item list for the
        // list overload.
        if (issue == null)
            return;

        var issues = new List<Marker>() { issue };
        
        Show(issues, finilizer);
    }

    public void Show(List<Marker> issues, Action<bool> finalizer)
    {
        // Ignored while already visible, so a second Show keeps the current model and finalizer
        // until the popup closes.
        if (issues == null || IsVisible)
            return;
        
        Model = new ElevateToRFIModel(issues, itemListPrefab);

        this.finalizer = finalizer;

        IsVisible = true;
    }

    
    

    private Action<bool> finalizer;

    private void Awake()
    {
        holder = GetComponent<Area>();
        // The holder is the Area on this GameObject, and IsVisible reads and writes its enabled
        // flag.
        holder.clickCallback += () => { };

        // The Enter key and the search button both start a search. Text edits only request a
        // repaint, which updates the search button's passive state.
        searchInputField.enterKeyCallback += (control) =>
        {
            SerachRFIs();
        };

        searchInputField.valueChangeCallback += (control) =>
        {
            FireRepaintRequest();
        };

        searchElement.clickCallback += SerachRFIs;
        
        elevateElement.clickCallback += EleavateToRFI;
        cancelElement.clickCallback  += CancelHandler;

        // Any screen state change closes a visible popup with false, except a change to or from
        // the message box.
        Singleton<application.logic.FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (to == application.logic.ScreensEnum.MEASSAGE_BOX || from == application.logic.ScreensEnum.MEASSAGE_BOX) return;

            if (IsVisible)
                CancelHandler();
        };

        
        InitHotkeys();
    }

    private void Start()
    {
        
        
        // Publishes the initial visibility before registering VisibleProp with iGUIHelper.
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterMsg(VisibleProp, true, this);

        // adding to cache
        ObjectPoolExtensions.CreatePool(itemListPrefab, 10);
        
        
        // Requests a repaint, but it stays pending until the popup is visible, because Update
        // returns early while hidden.
        FireRepaintRequest();
    }

    private void Update()
    {
        if ( ! IsVisible )
            return;

        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }

    private void EleavateToRFI()
    {
        // Close(true) runs only if the model invokes the callback. Without a model nothing
        // happens.
        Model?.SendElevateRFIRequest(() => Close(true));
    }
    
    private void CancelHandler()
    {
        Close(false);
    }

    private void Close(bool success)
    {
        // The finalizer runs only when the popup was visible before this call. A later Close
        // therefore reports nothing, because IsVisible is already false.
        var oldValue = IsVisible;
        IsVisible = false;

        if (oldValue && finalizer != null)
            finalizer(success);

    }

    private void SerachRFIs()
    {
        Model?.SendSearchRequest(searchInputField.Value);
    }

    private readonly EventedProperty<bool> VisibleProp = new EventedProperty<bool>();


    bool IToggleConsumer.IsActive => IsVisible;

    /// <summary>
    /// After Strategy handles the triggers, all input data is consumed, so this consumer passes
    /// nothing on.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Elevate to RFI popup");
        
        TriggerData.Fill(log, triggers, true);
    }

    
    
    /// <summary>
    /// Return maps to the elevate element and Escape to the cancel element.
    /// </summary>
    private void InitHotkeys()
    {
        triggers = new List<TriggerData>();

        triggers.Add(GetTrigger_Ok());
        triggers.Add(GetTrigger_Cancel());
    }
    
    private TriggerData GetTrigger_Ok()
    {
        return TriggerData.Generate(elevateElement, new HotKeyConfig(KeyCode.Return));
    }
    
    private TriggerData GetTrigger_Cancel()
    {
        return TriggerData.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape));
    }

    
    private bool _doesNeedRepaint;
    private List<input2.TriggerData> triggers;
    private ElevateToRFIModel _model;
    private ElementsHolderCustom<RFIPresenter> elementsHolder;
    private ui.common.Area holder;
}
