/*
 * Mirrors the SceneSheet state: the button is interactable only while the sheet is active and
 * shows state 1 while the sheet is visible. A click calls DisableScreenshot and then requests the
 * opposite of the button's current IsOn. The button redraws only when SceneSheet raises
 * visibleSheetChanged.
 */
using aux;
using iGUI;
using UnityEngine;

public class ShowCurrentSheet3DToggle
{
    private ui.common.ToggleButton toggleBtn;

    public ShowCurrentSheet3DToggle(ui.common.ToggleButton tgl)
    {
        toggleBtn = tgl;
    }

    public void Init()
    {
        toggleBtn.clickCallback += HandleClick;
        Singleton<SceneSheet>.Instance.visibleSheetChanged += HandleSheetChanged;

        UpdateToggleState();
    }

    private void HandleClick()
    {
        DisableScreenshot.Call();
        Singleton<SceneSheet>.Instance.SetSheetVisible(!toggleBtn.IsOn);
    }

    private void UpdateToggleState()
    {
        toggleBtn.Interactable = Singleton<SceneSheet>.Instance.IsActive();
        toggleBtn.CurrentState = Singleton<SceneSheet>.Instance.IsVisible() ? 1 : 0;
    }

    private void HandleSheetChanged(string arg1, string arg2, Vector3 arg3)
    {
        UpdateToggleState();
    }
}
