/*
 * Switches an effect component on or off to follow the tone-mapping setting. Init stores the
 * effect and passes Refresh to the setting's SetHandlerAndRefresh, and OnDestoy removes Refresh
 * from OnChanged.
 */
using aux;
using settings;
using UnityEngine;

public class ToneMappingController : MonoBehaviour
{
    [System.NonSerialized]
    private MonoBehaviour effect;

    public void Init(MonoBehaviour effect)
    {
        this.effect = effect;
        Singleton<SettingsService>.Instance.CurrentSettings.IsToneMappingActivated.SetHandlerAndRefresh(Refresh);
    }

    private void Refresh(bool value)
    {
        // Skips the change once the effect object has been destroyed.
        if (effect != null && effect.transform != null)
        {
            effect.enabled = value;
        }
    }

    private void OnDestoy()
    {
        Paramerters currentSettings = Singleton<SettingsService>.Instance.CurrentSettings;
        if (currentSettings != null)
        {
            currentSettings.IsToneMappingActivated.OnChanged -= Refresh;
        }
    }
}
