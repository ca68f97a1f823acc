/*
 * Shows one line explaining why shadows or related effects are unavailable, and hides the text
 * when there is nothing to explain. Each change in realtime-shadow modifiability recomputes the
 * message in priority order: section cut mode first, then, while shadows can't be changed, the
 * project setting, baked light maps, double-sided materials and occlusion culling. When the text's
 * visibility flips, the shared SettingsLayout is asked to refresh.
 */
using aux;
using showcaseUGUI;
using settings;
using ui.common;
using UnityEngine;

public sealed class SettingsInformationTextController : MonoBehaviour
{
    [SerializeField]
    Element                 text;

    private void Start()
    {
        // Refresh runs only from this event, so nothing sets the text until modifiability first
        // changes.
        SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged += HandleModifiabilityWasChanged;
    }

    private void OnDestroy()
    {
        SettingsService.Instance.CurrentSettings.RealtimeShadowsModifiabilityWasChanged -= HandleModifiabilityWasChanged;
    }

    void HandleModifiabilityWasChanged(bool value)
    {
        Refresh();
    }

    void Refresh()
    {
        // Visibility before the update, compared afterwards to detect a show or hide.
        bool wasVisible = text.enabled;

        string infoMessage = GetInfoMessage();
        // A non-empty message shows the text. An empty message hides it again.
        if (!string.IsNullOrEmpty(infoMessage))
        {
            text.Title          = infoMessage;
            text.enabled        = true;
        }
        else
        {
            text.enabled        = false;
        }

        // The layout is refreshed only on a visibility flip, not on a title change, and is skipped
        // when no SettingsLayout instance exists.
        if(wasVisible != text.enabled && Singleton<SettingsLayout>.Instance != null)
        {
            Singleton<SettingsLayout>.Instance.Refresh();
        }
    }

    string GetInfoMessage()
    {
        // With no settings service the message is empty, which hides the text.
        if (SettingsService.Instance == null)
            return string.Empty;

        // Section cut mode wins even when shadows are changeable.
        if(SettingsService.Instance.CurrentSettings.IsClippingActivated)
        {
            return UserText.GetLocalizedString("Viewer is in section cut mode (SSAO and Shadows are disabled, Double Sided Materials are locked)");
        }

        // The remaining reasons are checked only while shadows are locked; if none of them
        // matches, the message is empty.
        if (!SettingsService.Instance.CurrentSettings.AreRealtimeShadowsChangable)
        {
            if (LoadedProject.Instance != null && !LoadedProject.Instance.Prj4_EditorSceneSettings_RealtimeShadows())
            {
                return UserText.GetLocalizedString("Shadows are currently disabled for this project (see Visual Effects on PC)");
            }

			// Batched lighting type gets the light maps message.
			if (Scene.vimRoot != null && Scene.vimRoot.LightingType == vim.EnvironmentDef.LightingType.Batched)
			{
				return UserText.GetLocalizedString("Shadows are currently disabled because of the light maps");
			}

            if (SettingsService.Instance.CurrentSettings.AreTotalDobleSidedMaterialsEnabled)
            {
                return UserText.GetLocalizedString("Shadows are currently disabled because of the Double Sided Materials");
            }

            if (SettingsService.Instance.CurrentSettings.IsOcclusionCullingEnabled)
            {
                return UserText.GetLocalizedString("Shadows are currently disabled because of the Occlusion Culling");
            }
        }

        return string.Empty;
    }
}
