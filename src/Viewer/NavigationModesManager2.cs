/*
 * Keeps a row of navigation-mode toggle buttons in step with the NavigationMode setting, and lets
 * the buttons and the F5–F9 hotkeys change that setting. Start wires each button's click to write
 * its mode, sets each button's first state and builds the hotkey trigger list. Input data reaches
 * those triggers through Consume. The settings change event, subscribed in OnEnable, redraws the
 * toggles. Button position doubles as the enum value, so the order of the modes array must match
 * NavigationModeEnum.
 */
using System.Collections.Generic;
using aux;
using iGUI;
using input2;
using settings;
using UnityEngine;
using UnityEngine.Extensions;
using KeyCode2 = UnityEngine.KeyCode;
using application.logic;

public class NavigationModesManager2 : MonoBehaviour, IToggleConsumer, IConsumer
{
    /// <summary>
    /// Position i in this array stands for mode (NavigationModeEnum)i, both when a click writes the
    /// setting and when the state is redrawn.
    /// </summary>
    [SerializeField]
    iGUIToggleButtonController[]    modes;

    [SerializeField]    iGUIElement     gameModeAdditionalSettingPanel;

    /// <summary>
    /// Built by InitHotkeys from Start and null before then; the same list is handed to
    /// Strategy.Consume and TriggerData.Fill.
    /// </summary>
    List<TriggerData> triggers;

    #region IToggleConsumer implementation
    bool IToggleConsumer.IsActive
    {
        // Reported to the input system through this property, so hotkeys count only on the screens
        // listed in Active.
        get { return Active; }
    }
    #endregion

    #region IConsumer implementation
    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, this.triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Navigations");

        TriggerData.Fill(log, this.triggers, true);
    }
    #endregion

    public bool Active
    {
        get
        {
            // True only for the six listed screens; every other screen gives false.
            switch (FeaturesController.Instance.CurrentState)
            {
                case ScreensEnum.SCENE_SCREEN:
                case ScreensEnum.TRACK_RECORDER_SCREEN:
                case ScreensEnum.SETTINGS_SCREEN:
                case ScreensEnum.SECTION_CUT:
                case ScreensEnum.RULER_SCREEN:
                case ScreensEnum.STAMPS_3D_SCREEN:
                    return true;
                default:
                    return false;
            }
        }
    }
	void Start()
    {
        for (int i = 0; i < modes.Length; i++)
        {
            var toggle = modes[i];
            // Buttons become passive when this component is disabled at Start.
            toggle.Passive = !enabled;

            // Copied into a loop-local so each click closure keeps its own mode instead of the
            // shared loop counter.
            var buttonMode = (NavigationModeEnum)i;

            toggle.clickCallback += (iGUIElement element) =>
            {
                SettingsService.Instance.CurrentSettings.NavigationMode = buttonMode;
            };

            toggle.CurrentState =
                buttonMode == SettingsService.Instance.CurrentSettings.NavigationMode
                    ? 1
                    : 0;
        }

        InitHotkeys();
    }

    void InitHotkeys()
    {
        var preferableDefaultHotkebys = new Dictionary<KeyCode2, NavigationModeEnum>
        {
            { KeyCode2.F5, NavigationModeEnum.Game },
            { KeyCode2.F6, NavigationModeEnum.Revit },
            { KeyCode2.F7, NavigationModeEnum.SketchUp },
            { KeyCode2.F8, NavigationModeEnum.Hybrid },
            { KeyCode2.F9, NavigationModeEnum.Naviswork },
        };

        // The settings object is captured once here, and every hotkey lambda writes to this
        // instance.
        var param = SettingsService.Instance.CurrentSettings;

        triggers = new List<TriggerData>();
		foreach(var pair in preferableDefaultHotkebys)
		{
			// Local copy so each trigger's lambda keeps its own key and mode pair.
			var values = pair;

			triggers.Add(
				new TriggerData(
					"Navigation " + values.Value.ToString(), 
					()=>{ param.NavigationMode = values.Value;}, 
					new HotKeyConfig(values.Key, HotkeyOptions.ArrowLikeBlocker)
				)
			);
		}
    }

    void OnEnable()
    {
        SettingsService.Instance.CurrentSettings.NavigationModeChanged += NavigationModeChangedHandler;
    }

    void OnDisable()
    {
		// Skips unsubscribing when SettingsService.Instance is already null.
		if (SettingsService.Instance != null)
		{
			SettingsService.Instance.CurrentSettings.NavigationModeChanged -= NavigationModeChangedHandler;
		}
	}

    /// <summary>
    /// Only the new mode is used. A toggle is on only when its index equals it; for example, to =
    /// Hybrid lights the button at index (int)Hybrid.
    /// </summary>
    void NavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
    {
		for (int i = 0; i < modes.Length; i++)
        {
            var toggle = modes[i];
            var buttonMode = (NavigationModeEnum)i;
            toggle.CurrentState = buttonMode == to ? 1 : 0;
        }
    }
}
