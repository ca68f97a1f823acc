/*
 * Shows a help panel with the controller bindings for one input device at a time. ShowForHTCVive
 * and ShowForOculus pick the starting tab, enable the tab buttons that fit that headset and make
 * the panel visible. ToggleView keeps the tab buttons and their content containers in step.
 * Whether the panel should open on scene load is saved in PlayerPrefs and edited through the
 * startup toggle. Closing the panel raises OnClosed.
 */
using aux;
using iGUI;
using System;
using ui.common;
using UnityEngine;

public class VRControllersHelpGUI : MonoBehaviour
{
    [SerializeField]
    private iGUIContainer container;

    [SerializeField]
    private ui.common.Area area;

    [Space(10)]
    [SerializeField]
    private iGUIContainer containerXbox;

    [SerializeField]
    private iGUIContainer containerVive;

    [SerializeField]
    private iGUIContainer containerOculusTouch;

    [SerializeField]
    private iGUIContainer containerKeyboard;

    [Space(10)]
    [SerializeField]
    private ToggleButton2 xboxBtn;

    [SerializeField]
    private ToggleButton2 viveBtn;

    [SerializeField]
    private ToggleButton2 oculusTouchBtn;

    [SerializeField]
    private ToggleButton2 keyboardBtn;

    [Space(10)]
    [SerializeField]
    private ToggleButton showOnStartupToggle;

    [Space(10)]
    [SerializeField]
    private Element closeBtn;

    /// <summary>
    /// Two keys let sessions with Oculus VR forced keep a startup preference separate from other
    /// sessions.
    /// </summary>
    private const string showOnstartupSaveString = "ShowControllersOnstartup2";
    private const string showOnstartupOculusSaveString = "ShowOculusControllersOnstartup";

    private string currentSaveStartupKey => VRManager.OculusVRForced ? showOnstartupOculusSaveString : showOnstartupSaveString;

    public event System.Action OnClosed;

    public bool Visible
    {
        get => container.enabled;
        private set
        {
            // Returning early when the state is unchanged stops OnClosed from firing again when
            // the panel is already hidden.
            if (Visible == value)
            {
                return;
            }
            container.setEnabled(value);

            if (!value)
            {
                OnClosed?.Invoke();                
            }
        }
    }

    /// <summary>
    /// With no saved value the default of 1 applies, so the panel shows on first launch.
    /// </summary>
    public bool showOnSceneLoad => PlayerPrefs.GetInt(currentSaveStartupKey, 1) == 1;

    private void Awake()
    {
        xboxBtn.clickCallback += XboxBtn_clickCallback;
        viveBtn.clickCallback += ViveBtn_clickCallback;
        oculusTouchBtn.clickCallback += OculusTouchBtn_clickCallback;
        keyboardBtn.clickCallback += KeyboardBtn_clickCallback;
        // Reads with the same key and default as showOnSceneLoad, so the toggle starts out
        // matching that property.
        showOnStartupToggle.CurrentState = PlayerPrefs.GetInt(currentSaveStartupKey, 1);
        showOnStartupToggle.clickCallback += ShowOnStartupToggle_clickCallback;
        closeBtn.clickCallback += Close;
        area.clickCallback += () =>{};
    }

    

    private void ShowOnStartupToggle_clickCallback()
    {
        // The toggle flips first so that the new state, not the old one, is the one saved.
        showOnStartupToggle.Toggle();
        PlayerPrefs.SetInt(currentSaveStartupKey, showOnStartupToggle.CurrentState);
    }

    private void ViveBtn_clickCallback()
    {
        ToggleView(Mode.VIVE);
    }

    private void OculusTouchBtn_clickCallback()
    {
        ToggleView(Mode.OCULUS_TOUCH);
    }

    private void XboxBtn_clickCallback()
    {
        ToggleView(Mode.XBOX);
    }

    private void KeyboardBtn_clickCallback()
    {
        ToggleView(Mode.KEYBOARD);
    }

    public void Close()
    {
        Visible = false;
    }

    public void ShowForHTCVive()
    {
        ToggleView(Mode.VIVE);
        viveBtn.SetEnabled(true);
        oculusTouchBtn.SetEnabled(false);
        xboxBtn.SetEnabled(true);
        keyboardBtn.SetEnabled(true);
        Visible = true;
    }

    public void ShowForOculus()
    {
		// Picks the starting tab: Oculus Touch when both controllers are active, otherwise Xbox
		// when that gamepad profile is active, otherwise keyboard.
		if (Singleton<OculusControllersInput>.Instance.BothControllersIsActive())
		{
			ToggleView(Mode.OCULUS_TOUCH);
		}
		else if (GamepadRightAnalog.xbox360ProfileIsActive)
		{
			ToggleView(Mode.XBOX);
		}
		else
		{
			ToggleView(Mode.KEYBOARD);
		}
        // The Vive tab cannot be chosen on Oculus, just as ShowForHTCVive turns off the Oculus
        // Touch tab.
        viveBtn.SetEnabled(false);
        oculusTouchBtn.SetEnabled(true);
        xboxBtn.SetEnabled(true);
        keyboardBtn.SetEnabled(true);
        Visible = true;
    }

    private enum Mode
    {
        XBOX = 1,
        VIVE,
        KEYBOARD,
        OCULUS_TOUCH
    }

    /// <summary>
    /// Only the button and container that match the mode are switched on, so picking a tab turns
    /// off every other one.
    /// </summary>
    private void ToggleView(Mode mode)
    {
        xboxBtn.SetState(mode == Mode.XBOX);
        viveBtn.SetState(mode == Mode.VIVE);
        oculusTouchBtn.SetState(mode == Mode.OCULUS_TOUCH);
        keyboardBtn.SetState(mode == Mode.KEYBOARD);
        containerXbox.setEnabled(mode == Mode.XBOX);
        containerVive.setEnabled(mode == Mode.VIVE);
        containerOculusTouch.setEnabled(mode == Mode.OCULUS_TOUCH);
        containerKeyboard.setEnabled(mode == Mode.KEYBOARD);
    }
}
