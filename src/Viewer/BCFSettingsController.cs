/*
 * Binds a settings panel to the shared current settings: a slider for the BCF section box size
 * multiplier and a toggle for using the camera position from BCF. UI edits write into the settings
 * object, and the settings' change events call Repaint, which pushes the stored values back into
 * the controls, keeping both sides in step. The size label follows every slider movement, but the
 * setting is written only when a drag ends.
 */
using System.Collections.Generic;
using iGUI;
using application.logic;
using UnityEngine;
using aux;
using ui.common;

public sealed class BCFSettingsController : MonoBehaviour
{
    [SerializeField]
    iGUILabel sectionBoxSizeElement;
    [SerializeField]
    iGUIFloatHorizontalSlider sliderElement;
    [SerializeField]
    ToggleButton useCameraPositionInBCFElement;
    [SerializeField]
    List<iGUIElement> BCFElements;

    void Start() 
    {
        this.sliderElement.restrictValue = true;
        // The visible range and the allowed range are both set to 0.25 to 3.
        this.sliderElement.allowedMin = this.sliderElement.min = 0.25f;
        this.sliderElement.allowedMax = this.sliderElement.max = 3f;
        this.sliderElement.valueChangeCallback += (caller) => // callback for changing section box size label
        {
            // Two decimals are shown, e.g. 1.5 becomes "1.50".
            this.sectionBoxSizeElement.label.text = string.Format("{0:0.00}", this.sliderElement.value);
        };
        this.sliderElement.dragEndCallback += (caller) => // callback for manually changing a slider's value
        {
            this.UpdateSectionBoxSizeData();
        };

        Singleton<SettingsService>.Instance.CurrentSettings.OnBCFSectionBoxSizeMultiplicatorWasChamged += this.Repaint;
        useCameraPositionInBCFElement.clickCallback += UpdateUseCameraPositionState;
        SettingsService.Instance.CurrentSettings.OnIsUseCameraPosiontFromBCFEnabledWasChanged += Repaint;

        // Because && binds tighter than ||, the BCF elements are hidden on any platform other than
        // the Windows player or editor, and also on Windows when the binary is consolidated.
        if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor || config.StartupSettings.IsBinaryConsolidated)
        {
            // hides elements for working with BCF due to Linux server does not support IssueExtensionId
            this.BCFElements.ForEach((e) => { e.setEnabled(false); });
        }

        // The first Repaint loads the stored values into the controls before any change event has
        // fired.
        this.Repaint();
    }

    // Update services with data from the UI elements
    void UpdateSectionBoxSizeData()
    {
        var currentSettingsOJ = Singleton<SettingsService>.Instance.CurrentSettings;

        currentSettingsOJ.BCFSectionBoxSizeMultiplicator = this.sliderElement.value;
    }

    void UpdateUseCameraPositionState()
    {
       // This only flips the stored flag; Repaint, subscribed to the change event, is what updates
       // the button's shown state.
       SettingsService.Instance.CurrentSettings.IsUseCameraPosiontFromBCFEnabled =  !SettingsService.Instance.CurrentSettings.IsUseCameraPosiontFromBCFEnabled;
    }

    // Refresh our panel
    void Repaint()
    {
        // setValue moves the slider without a drag, so dragEndCallback does not run and the value
        // is not written back.
        var sectionBoxSizeMultiplicator = Singleton<SettingsService>.Instance.CurrentSettings.BCFSectionBoxSizeMultiplicator;
        this.sliderElement.setValue(sectionBoxSizeMultiplicator);

        useCameraPositionInBCFElement.CurrentState = Singleton<SettingsService>.Instance.CurrentSettings.IsUseCameraPosiontFromBCFEnabled ? ToggleButton.ToggleState.On : ToggleButton.ToggleState.Off;
    } 
}
