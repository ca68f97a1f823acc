/*
 * Keeps the settings panel's navigation toggles and the settings' NavigationMode in step in both
 * directions, and supplies F5–F9 hotkey triggers to the input side. A toggle turned on writes its
 * mode to the settings. Any mode change raises NavigationModeChanged, which repaints the toggles,
 * and a flag stops that repaint from writing back. The hotkey triggers are built by whichever of
 * Start or Consume runs first.
 */
using System.Collections.Generic;
using application.logic;
using input2;
using settings;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The navigation part of the settings panel (uGUI): one toggle per navigation mode, in the order of
/// NavigationModeEnum, showing and setting the current mode; and the F5–F9 hotkeys choosing Game,
/// Revit, SketchUp, Hybrid and Navisworks navigation on the navigation screens.
/// </summary>
public class NavigationSettingController : MonoBehaviour, IToggleConsumer
{
    /// <summary>
    /// Toggle i stands for NavigationModeEnum value i; null slots are skipped.
    /// </summary>
    [SerializeField] private Toggle[] modes = new Toggle[0];

    /// <summary>
    /// Built on first need by Start or Consume, whichever runs first.
    /// </summary>
    private List<TriggerData> triggers;
    /// <summary>
    /// True while Repaint sets the toggles, so the change events this causes don't write the mode
    /// back.
    /// </summary>
    private bool repainting;

    bool IToggleConsumer.IsActive { get { return Active; } }

    /// <summary>The hotkeys work on the screens where the camera is navigated (and in the settings).</summary>
    public bool Active
    {
        get
        {
            var features = FeaturesController.Instance;
            // Without a FeaturesController no screen is known, so the hotkeys are off.
            if (features == null)
                return false;
            switch (features.CurrentState)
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

    void IConsumer.Consume(IReusableData inputData)
    {
        // Input can arrive before Start, so the triggers are made here if missing.
        if (triggers == null)
            InitHotkeys();
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Navigation settings");
        // Triggers are listed only once they are built.
        if (triggers != null)
            TriggerData.Fill(log, triggers, true);
    }

    private void Start()
    {
        for (int i = 0; i < modes.Length; i++)
        {
            // Cast inside the loop, so each listener captures its own mode rather than the loop
            // index.
            var mode = (NavigationModeEnum)i;
            if (modes[i] == null)
                continue;
            modes[i].onValueChanged.AddListener(isOn =>
            {
                // Only a toggle turning on sets the mode; the one turning off, and Repaint's own
                // changes, are ignored.
                if (isOn && !repainting)
                    SettingsService.Instance.CurrentSettings.NavigationMode = mode;
            });
        }
        if (triggers == null)
            InitHotkeys();
        // Shows the stored mode with the guard on, so nothing is written back.
        Repaint(SettingsService.Instance.CurrentSettings.NavigationMode);
    }

    private void OnEnable()
    {
        SettingsService.Instance.CurrentSettings.NavigationModeChanged += NavigationModeChangedHandler;
    }

    private void OnDisable()
    {
        // Skips the unsubscribe when no SettingsService instance is left.
        if (SettingsService.Instance != null)
            SettingsService.Instance.CurrentSettings.NavigationModeChanged -= NavigationModeChangedHandler;
    }

    private void NavigationModeChangedHandler(NavigationModeEnum from, NavigationModeEnum to)
    {
        Repaint(to);
    }

    private void Repaint(NavigationModeEnum mode)
    {
        repainting = true;
        for (int i = 0; i < modes.Length; i++)
            if (modes[i] != null)
                modes[i].isOn = i == (int)mode;
        repainting = false;
    }

    private void InitHotkeys()
    {
        var hotkeys = new Dictionary<KeyCode, NavigationModeEnum>
        {
            { KeyCode.F5, NavigationModeEnum.Game },
            { KeyCode.F6, NavigationModeEnum.Revit },
            { KeyCode.F7, NavigationModeEnum.SketchUp },
            { KeyCode.F8, NavigationModeEnum.Hybrid },
            { KeyCode.F9, NavigationModeEnum.Naviswork },
        };
        triggers = new List<TriggerData>();
        foreach (var pair in hotkeys)
        {
            var mode = pair.Value;
            // Trigger names read like "Navigation Game"; the lambda captures the per-pair mode, so
            // each key sets its own mode.
            triggers.Add(new TriggerData("Navigation " + mode, () => SettingsService.Instance.CurrentSettings.NavigationMode = mode,
                new HotKeyConfig(pair.Key, HotkeyOptions.ArrowLikeBlocker)));
        }
    }
}
