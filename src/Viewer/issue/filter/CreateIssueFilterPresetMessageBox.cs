/*
 * A save dialog for filter presets, plus two small filters-panel widgets that only pass state to
 * their serialized elements. Open stores the candidate list and the three callbacks, then
 * SelectPreset and SetOverwrite set up the label, arrows and toggles before the container is
 * shown. Ok and Cancel hide the container before calling back, so a callback that opens the dialog
 * again is not undone by the hide. Both widgets check for an unassigned element before touching
 * it.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;

/// <summary>
/// "Save filters as preset": either a new preset under the typed name, or an update of one of the
/// presets the user may overwrite (picked with the arrows). OK reports the choice, Cancel the
/// cancel; both close the dialog. While open it takes all input.
/// </summary>
public class CreateIssueFilterPresetMessageBox : MonoBehaviour, IToggleConsumer
{
    [SerializeField] public iGUI.iGUIElement container;
    [SerializeField] ui.common.ToggleButton createNewTgl;
    [SerializeField] ui.common.ToggleButton overwriteTgl;
    [SerializeField] iGUI.iGUITextfield nameField;
    [SerializeField] iGUI.iGUIElement overwriteContainer;
    [SerializeField] ui.common.Element overwriteNameLbl;
    [SerializeField] ui.common.Element previousBtn;
    [SerializeField] ui.common.Element nextBtn;
    [SerializeField] ui.common.Element cancelBtn;
    [SerializeField] ui.common.Element okBtn;

    List<issue.PresetCore> presetsToOverwrite = new List<issue.PresetCore>();
    /// <summary>
    /// Holds -1 when there is nothing to overwrite. Otherwise SelectPreset clamps it to 0..Count-1.
    /// </summary>
    int selectedIndex;
    bool overwrite;
    Action onCancel;
    Action<issue.PresetCore> onUpdate;
    Action<string> onCreate;

    /// <summary>
    /// Awake hands this property to iGUIHelper.RegisterMsg. The IsVisible setter is its only writer
    /// here, so it stays in step with the container's enabled state.
    /// </summary>
    readonly EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    public bool IsActive { get { return container != null && container.enabled; } }
    public bool IsOverwriteMode { get { return overwrite; } }
    public issue.PresetCore SelectedPreset
    {
        // The bounds check also covers -1, so an empty list yields null.
        get { return selectedIndex >= 0 && selectedIndex < presetsToOverwrite.Count ? presetsToOverwrite[selectedIndex] : null; }
    }

    bool IsVisible
    {
        set
        {
            if (container != null)
                container.setEnabled(value);
            VisibleProp.Value = value;
        }
    }

    void Awake()
    {
        createNewTgl.clickCallback += () => SetOverwrite(false);
        overwriteTgl.clickCallback += () => SetOverwrite(true);
        previousBtn.clickCallback += () => SelectPreset(selectedIndex - 1);
        nextBtn.clickCallback += () => SelectPreset(selectedIndex + 1);
        cancelBtn.clickCallback += Cancel;
        okBtn.clickCallback += Ok;
        iGUIHelper.RegisterMsg(VisibleProp, false, this);
    }

    /// <summary>
    /// Opens in "new preset" mode with an empty name; presetsToOverwrite (may be empty) are offered
    /// for an update, selectedIndex preselected.
    /// </summary>
    public void Open(List<issue.PresetCore> presetsToOverwrite, int selectedIndex, Action onCancel, Action<issue.PresetCore> onUpdate, Action<string> onCreate)
    {
        this.presetsToOverwrite = presetsToOverwrite ?? new List<issue.PresetCore>();
        this.onCancel = onCancel;
        this.onUpdate = onUpdate;
        this.onCreate = onCreate;
        nameField.value = string.Empty;
        // The overwrite toggle is disabled for an empty list. SetOverwrite also refuses overwrite
        // mode then, so Ok cannot reach the update path without a preset.
        overwriteTgl.setEnabled(this.presetsToOverwrite.Count > 0);
        SelectPreset(selectedIndex);
        SetOverwrite(false);
        IsVisible = true;
    }

    void SetOverwrite(bool overwrite)
    {
        // Even if the toggle is clicked, overwrite stays false when the list is empty.
        this.overwrite = overwrite && presetsToOverwrite.Count > 0;
        createNewTgl.SetState(!this.overwrite);
        overwriteTgl.SetState(this.overwrite);
        nameField.setEnabled(!this.overwrite);
        if (overwriteContainer != null)
            overwriteContainer.setEnabled(this.overwrite);
    }

    void SelectPreset(int index)
    {
        // With no presets, only the index and the label are reset. The arrows' enabled state is
        // left as it was.
        if (presetsToOverwrite.Count == 0)
        {
            selectedIndex = -1;
            overwriteNameLbl.Title = string.Empty;
            return;
        }
        // Arrow clicks pass selectedIndex ± 1 and the clamp stops them at the ends. Example: index
        // 5 with 3 presets becomes 2, which disables next and enables previous.
        selectedIndex = Mathf.Clamp(index, 0, presetsToOverwrite.Count - 1);
        overwriteNameLbl.Title = presetsToOverwrite[selectedIndex].nameStr;
        previousBtn.setEnabled(selectedIndex > 0);
        nextBtn.setEnabled(selectedIndex < presetsToOverwrite.Count - 1);
    }

    void Ok()
    {
        if (overwrite)
        {
            var preset = SelectedPreset;
            if (preset == null)
                return;
            // Hiding comes first, so onUpdate runs with the dialog already closed.
            IsVisible = false;
            if (onUpdate != null)
                onUpdate(preset);
            return;
        }
        // Example: "  Q3  " is sent as "Q3". A blank name keeps the dialog open and calls nothing.
        var name = (nameField.value ?? string.Empty).Trim();
        if (name.Length == 0)
            return;
        IsVisible = false;
        if (onCreate != null)
            onCreate(name);
    }

    void Cancel()
    {
        IsVisible = false;
        if (onCancel != null)
            onCancel();
    }

    public void Consume(IReusableData inputData)
    {
        // No triggers are checked here. Every item is consumed, whatever it holds.
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("CreateIssueFilterPresetMessageBox");
    }
}

/// <summary>The "Filters" button of the issues panel: its background is full while filters differ from the preset.</summary>
public class FiltersButton : MonoBehaviour
{
    [SerializeField] iGUI.iGUIElement fullBackground;

    public bool IsFullBackground { get; private set; }

    public void ShowFullBackground(bool full)
    {
        // The state is recorded even when no background element is assigned, so IsFullBackground
        // reports what was asked for.
        IsFullBackground = full;
        if (fullBackground != null)
            fullBackground.setEnabled(full);
    }
}

/// <summary>The header row of the sorting options in the filters panel: a caption and an on/off state.</summary>
public class IssueSortingHeader : MonoBehaviour
{
    [SerializeField] ui.common.ToggleButton toggle;

    public event Action OnClick;

    void Awake()
    {
        // Clicks are forwarded only when a toggle is assigned. With no subscribers the click is
        // ignored.
        if (toggle != null)
            toggle.clickCallback += () => { if (OnClick != null) OnClick(); };
    }

    public void SetCaption(string caption)
    {
        if (toggle != null)
            toggle.Title = caption;
    }

    public bool IsOn()
    {
        // Reports false when no toggle is assigned.
        return toggle != null && toggle.IsOn;
    }

    public void SetState(bool on)
    {
        if (toggle != null)
            toggle.SetState(on);
    }
}
