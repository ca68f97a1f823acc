/*
 * Tone-mapping toggle that redraws lazily. The change event and Start only set a dirty flag.
 * Update repaints when the flag is set and the button's area is visible, then clears the flag. A
 * click writes the settings-screen value as the inverse of the effective IsToneMappingActivated
 * value.
 */
using iGUI;
using settings;
using aux;
using aux.Unity;
using application.logic;
using RV.CrossService;
using ui.extensions;
using RV.VR;
using UnityEngine;

[RequireComponent (typeof (iGUIToggleButtonController))]
public class iGUIActionToneMappingButtonClick2 : iGUIAction
{
    iGUIToggleButtonController owner;

    /// <summary>
    /// Dirty flag set by FireRepaintRequest and cleared only after a visible repaint.
    /// </summary>
    bool doesNeedRepaint;

    void Awake()
    {
        owner = GetComponent <iGUIToggleButtonController>();

        if (owner == null)
        {
            DebugConsole.LogError("Invalid owner: {0}", caller);
        }
    }

    void Start()
    {
        Singleton<SettingsService>.Instance.CurrentSettings.IsToneMappingActivated.OnChanged +=
            (value) => FireRepaintRequest();

        FireRepaintRequest();
    }

    void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }


    void Update()
    {
        // While hidden the flag stays set, so the repaint happens on the first visible frame.
        if (!iGUIHelper.IsVisible(owner.area))
        {
            return;
        }

        if (!doesNeedRepaint)
        {
            return;
        }

        Repaint();

        doesNeedRepaint = false;
    }

    void Repaint()
    {
        owner.CurrentState = !SettingsService.Instance.CurrentSettings.IsToneMappingActivated.Value ? 0 : 1;
    }

    public override void act(iGUIElement caller)
    {
        // Reads IsToneMappingActivated but writes IsToneMappingActivetedInSettingsScreen.
        Singleton<SettingsService>.Instance.CurrentSettings.IsToneMappingActivetedInSettingsScreen.Value = !Singleton<SettingsService>.Instance.CurrentSettings.IsToneMappingActivated.Value;
    }
}
