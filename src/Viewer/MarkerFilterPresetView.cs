/*
 * Draws one filter preset row from a MarkerFilterPresetModel and turns its widgets' input into
 * plain events for the model to subscribe to. Awake wires the main toggle, the rename field, the
 * three mode toggles and the broken-preset button to their handlers. Refresh reads everything from
 * the model in a fixed order: label text and margin, label color, broken button, header selection,
 * rename field, mode toggles, drag bars and share icon, and then it refreshes the container rect.
 * lastTwoButtonsOffset remembers the last margin choice, so the label margin is rewritten only
 * when that choice changes.
 */
using UnityEngine;
using System;
using ui.icons;

[RequireComponent(typeof(iGUI.iGUIElement))]
public class MarkerFilterPresetView : MonoBehaviour, IView
{
    [SerializeField]
    public iGUI.iGUIElement container;

    [SerializeField]
    ui.common.ToggleButton toggle;

    [SerializeField]
    ui.common.Element labelElem;
    [SerializeField]
    ui.common.Element passiveLabelElem;

    [SerializeField]
    public iGUI.iGUIElement containerInputName;
    [SerializeField]
    ui.text.OnelineField inputName;

    [SerializeField]
    ui.common.ToggleButton toggleDelete;

    [SerializeField]
    ui.common.ToggleButton toggleSelect;

    [SerializeField]
    ui.common.ToggleButton toggleShare;

    [SerializeField]
    ui.common.Element brokenBtn;

    [SerializeField]
    iGUI.iGUIElement topDragHighlight;
    [SerializeField]
    iGUI.iGUIElement bottomDragHighlight;

    [SerializeField]
    iGUI.iGUIElement shareButtonRightSlot;
    [SerializeField]
    iGUI.iGUIElement shareButtonLeftSlot;

    /// <summary>
    /// Right label margins: 52 normally, and 87 (52 + 35) when mode buttons or the broken button
    /// take up space on the right.
    /// </summary>
    [SerializeField]
    int textRightOffsetNormal = 52;
    [SerializeField]
    int textRightOffsetInMode = 52 + 35;

    /// <summary>
    /// Starts false, so the first refresh that needs room for buttons switches the margin to
    /// textRightOffsetInMode.
    /// </summary>
    bool lastTwoButtonsOffset;

    public event Action OnClick;
    public event Action OnBrokenClick;
    public event Action OnDoubleClick;
    public event Action OnInputFinish;

    public event Action<string> OnInputChanged;
    public event Action OnSomeModeToggleClicked;
    public event Action OnSomeModeToggleShiftClicked;

    /// <summary>
    /// Drops every subscriber of all seven events, unlike the model's ForgetView, which removes
    /// only its own handlers.
    /// </summary>
    public void ResetEvents()
    {
        OnClick = null;
        OnBrokenClick = null;
        OnDoubleClick = null;
        OnInputFinish = null;
        OnInputChanged = null;
        OnSomeModeToggleClicked = null;
        OnSomeModeToggleShiftClicked = null;
    }

    public GameObject gObject
    {
        get
        {
            return gameObject;
        }
    }

    void Awake()
    {
        toggle.clickCallback += HandleClick;
        toggle.doubleClickCallback += HandleDoubleClick;
        inputName.OnExternalClick += HandleInputExternalClick;
        inputName.valueChangeCallback += HandleInputValueChanged;
        // Enter and a click outside the field both end input the same way, by raising
        // OnInputFinish.
        inputName.enterKeyCallback += (t) => HandleInputExternalClick();

        // Each mode toggle gets both overloads of SomeModeToggleClickCallback: the plain one
        // raises OnSomeModeToggleClicked, and the detailed one raises OnSomeModeToggleShiftClicked
        // only while Shift is held.
        toggleDelete.clickCallbackWithDetails += SomeModeToggleClickCallback;
        toggleSelect.clickCallbackWithDetails += SomeModeToggleClickCallback;
        toggleShare.clickCallbackWithDetails += SomeModeToggleClickCallback;
        toggleDelete.clickCallback += SomeModeToggleClickCallback;
        toggleSelect.clickCallback += SomeModeToggleClickCallback;
        toggleShare.clickCallback += SomeModeToggleClickCallback;

        brokenBtn.clickCallback += BrokenBtn_clickCallback;
    }

    /// <summary>
    /// The passive label is shown only outside NORMAL state, so it always uses the in-mode margin.
    /// </summary>
    void Start()
    {
        var margin = passiveLabelElem.margin;
        margin.right = textRightOffsetInMode;
        passiveLabelElem.setMargin(margin);
    }

    public void SetY(float y)
    {
        container.positionAndSize.y = y;
    }

    public void Refresh(MarkerFilterPresetModel model)
    {
        // The broken glyph appears only for a broken preset in NORMAL state; in other states a
        // broken preset is marked by a warning-yellow label instead.
        var showBrokenglyph = model.isBroken && model.CurrentState == MarkerFilterPresetModel.State.NORMAL;

        RefreshText(model, showBrokenglyph);

        if (model.isBroken && model.CurrentState != MarkerFilterPresetModel.State.NORMAL)
            labelElem.labelColor = ColorsDef.warningYellow;
        else
            labelElem.labelColor = model.headerSelected ? Color.white : ColorsDef.gb_def;

        brokenBtn.setEnabled(showBrokenglyph);

        SetState(model.headerSelected);
        RefreshRenameState(model);
        RefreshModeButtons(model);
        RefreshDragHover(model.dragHighlight);
        RefreshShareIconVisibility(model);

        container.refreshRect();
    }

    /// <summary>
    /// Personal presets can always be removed and shared ones only with rights; any other type,
    /// such as HARDCODED, never can.
    /// </summary>
    public static bool CanRemovePreset(MarkerFilterPresetModel model, bool hasRights)
    {
        return model.type == issue.PresetCore.pType.PERSONAL || (model.type == issue.PresetCore.pType.SHARED && hasRights) ;
    }

    /// <summary>
    /// The input field is enabled only in RENAME, and only then is it filled from the model.
    /// </summary>
    void RefreshRenameState(MarkerFilterPresetModel model)
    {
        containerInputName.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.RENAME);
        if (model.CurrentState == MarkerFilterPresetModel.State.RENAME)
        {
            SetRenameStringSilent(model.currentRenameString);
        }
    }

    void RefreshText(MarkerFilterPresetModel model, bool brokenButtonEnabled)
    {
        labelElem.Title = model.nameStr;
        passiveLabelElem.Title = model.nameStr;

        // We must show labelElem where there is rename mode and NOT hardcoded IMPORTANT
        bool passiveLabelVisible = model.CurrentState != MarkerFilterPresetModel.State.NORMAL && model.type == issue.PresetCore.pType.HARDCODED;
        // Exactly one of the two labels is enabled: the passive label for a HARDCODED preset
        // outside NORMAL, and labelElem in every other case.
        passiveLabelElem.setEnabled(passiveLabelVisible);
        labelElem.setEnabled(!passiveLabelVisible);

        var last = lastTwoButtonsOffset;
        // Buttons take the right side in every non-NORMAL state or while the broken glyph shows.
        // Example: going from NORMAL to DELETE flips false to true, so the margin becomes 87 and
        // the visible text is recomputed; a second DELETE refresh changes nothing.
        lastTwoButtonsOffset = (model.CurrentState != MarkerFilterPresetModel.State.NORMAL) || brokenButtonEnabled;

        if (last != lastTwoButtonsOffset)
        {
            var margin = labelElem.margin;
            margin.right = lastTwoButtonsOffset ? textRightOffsetInMode : textRightOffsetNormal;
            labelElem.setMargin(margin);

            labelElem.RefreshVisibleText();
        }

        // The full name becomes the tooltip only when the label text is clipped; otherwise the
        // tooltip is cleared.
        if (labelElem.IsClipped)
        {
            labelElem.Tooltip = labelElem.Title;
        }
        else
        {
            labelElem.Tooltip = "";
        }
    }

    void RefreshShareIconVisibility(MarkerFilterPresetModel model)
    {
        // Shared presets show the share icon in NORMAL, DELETE and EXPORT but not in RENAME or
        // SHARE; NORMAL uses the right slot, and DELETE and EXPORT use the left one.
        bool shareIconEnabled = model.type == issue.PresetCore.pType.SHARED && (
            model.CurrentState == MarkerFilterPresetModel.State.DELETE ||
            model.CurrentState == MarkerFilterPresetModel.State.EXPORT ||
            model.CurrentState == MarkerFilterPresetModel.State.NORMAL
        );
        var normalMode = model.CurrentState == MarkerFilterPresetModel.State.NORMAL;
        shareButtonRightSlot.setEnabled(shareIconEnabled && normalMode);
        shareButtonLeftSlot.setEnabled(shareIconEnabled && !normalMode);
    }

    void RefreshModeButtons(MarkerFilterPresetModel model)
    {
        // Only the current mode's toggle can be enabled, and HARDCODED presets never get the
        // select or share toggle.
        toggleDelete.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.DELETE && CanRemovePreset(model, model.hasRightsToDeleteShared));
        toggleSelect.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.EXPORT && model.type != issue.PresetCore.pType.HARDCODED);
        toggleShare.setEnabled(model.CurrentState == MarkerFilterPresetModel.State.SHARE && model.type != issue.PresetCore.pType.HARDCODED);

        // Only the current mode's toggle takes its state from selectedForCurrentMode; the other
        // two keep their previous state while hidden.
        if (model.CurrentState == MarkerFilterPresetModel.State.DELETE)
        {
            toggleDelete.CurrentState = model.selectedForCurrentMode ? 1 : 0;
        }
        else if (model.CurrentState == MarkerFilterPresetModel.State.EXPORT)
        {
            toggleSelect.CurrentState = model.selectedForCurrentMode ? 1 : 0;
        }
        else if (model.CurrentState == MarkerFilterPresetModel.State.SHARE)
        {
            toggleShare.CurrentState = model.selectedForCurrentMode ? 1 : 0;
        }
    }

    public void FocusRenameField()
    {
        inputName.focus();

    }

    /// <summary>
    /// Compares first, so a value that already matches is not rewritten.
    /// </summary>
    public void SetRenameStringSilent(string text)
    {
        if (inputName.Value != text)
        {
            inputName.ValueSilent = text;
        }
    }

    void SetState(bool selected)
    {
        toggle.CurrentState = selected ? 1 : 0;
    }

    private void HandleClick()
    {
        if (OnClick != null)
        {
            OnClick();
        }
    }

    private void HandleDoubleClick()
    {
        if (OnDoubleClick != null)
        {
            OnDoubleClick();
        }
    }

    private void HandleInputValueChanged(ui.text.TextControl txc)
    {
        if (OnInputChanged != null)
        {
            OnInputChanged(txc.Value);
        }
    }

    private void HandleInputExternalClick()
    {
        if (OnInputFinish != null)
        {
            OnInputFinish();
        }
    }


    private void SomeModeToggleClickCallback()
    {
        if (OnSomeModeToggleClicked != null)
        {
            OnSomeModeToggleClicked();
        }
    }

    private void BrokenBtn_clickCallback()
    {
        if (OnBrokenClick != null)
        {
            OnBrokenClick();
        }
    }

    private void SomeModeToggleClickCallback(ui.common.EventWrapper evt)
    {
        if (evt.Modifiers.Has(EventModifiers.Shift))
        {
            if (OnSomeModeToggleShiftClicked != null)
            {
                OnSomeModeToggleShiftClicked();
            }
        }
    }

    /// <summary>
    /// At most one bar is enabled; NONE disables both.
    /// </summary>
    public void RefreshDragHover(MarkerFilterPresetModel.DragHighlight dargHover)
    {
        topDragHighlight.setEnabled(dargHover == MarkerFilterPresetModel.DragHighlight.TOP);
        bottomDragHighlight.setEnabled(dargHover == MarkerFilterPresetModel.DragHighlight.BOTTOM);
    }
}
