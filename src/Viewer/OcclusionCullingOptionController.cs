/*
 * Drives an occlusion culling toggle that is live only in the Windows editor and player. On other
 * platforms Start disables the element and this component and returns. On Windows, Refresh copies
 * the effective setting into the button state and greys the button out when the viewer may not
 * change it. A click writes the viewer-level setting as the inverse of the effective value.
 */
using iGUI;
using settings;
using UnityEngine;

[RequireComponent(typeof(iGUIToggleButtonController))]
internal sealed class OcclusionCullingOptionController : iGUIAction
{
	iGUIToggleButtonController owner;

    void Start()
    {
        owner = GetComponent<iGUIToggleButtonController>();

        bool enabled = Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer;

        iGUIElement element = GetComponent<iGUIElement>();
        element.setEnabled(enabled);

        this.enabled = enabled;

        if (!this.enabled)
            return;

        // Refresh is tied to the total-realtime-shadows change event; the lambda ignores the value
        // passed in.
        SettingsService.Instance.CurrentSettings.OnAreTotalRealtimeShadowsEnabledWasChanged += value => Refresh();
        Refresh();
    }

    void Refresh()
    {
        owner.CurrentState = !SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled ? 0 : 1;
        owner.Passive = !SettingsService.Instance.CurrentSettings.IsOcclusionCullingForViewerChangable;
    }

	public override void act(iGUIElement caller)
    {
        // Reads IsOcclusionCullingEnabled but writes IsOcclusionCullingForViewerEnabled.
        SettingsService.Instance.CurrentSettings.IsOcclusionCullingForViewerEnabled = !SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled;
    }
}
