/*
 * Switches between settings tabs with a sliding animation and remembers the last tab in
 * PlayerPrefs. Start shows the Igloo tab only in igloo mode and the BCF tab only on Windows when
 * not binary-consolidated. It then spreads the visible tab buttons across 768 units, picks the
 * starting tab and snaps to it through ResetOn. AnimateTo places the target screen one screen
 * width to the side and slides the container and selection border for 0.3 seconds. ResetOn then
 * puts everything back at x=0 with only the current screen enabled. The reset button asks for
 * confirmation and then resets the current tab's settings.
 */
using aux;
using iGUI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(iGUIContainer))]
public class SettingsScreenAnimation : MonoBehaviour
{
	// List should conform to Settings enum
	[SerializeField]
	List<iGUIContainer> settingScreens;

    [SerializeField]    List<iGUIElementController>          switchButtons;

    [SerializeField]
    iGUIElement                                             selectionBorder;

    [SerializeField]    ui.common.Area                      resetButton;

    iGUIContainer   container;

	/// <summary>
	/// Values index both settingScreens and switchButtons, so both lists must follow this order.
	/// </summary>
	public enum Settings
	{
		GENERAL = 0,
		NAVIGATION,
		GRAPHICS,
		CAMERA,
		BCF,
        IGLOO,
	}

    const string ActiveSettingsTabKey = "ActiveSettingsTabKey";

	/// <summary>
	/// Start assigns the field directly, bypassing the setter, so choosing the startup tab writes
	/// nothing to PlayerPrefs.
	/// </summary>
	Settings _current = Settings.CAMERA;
	Settings Current
	{
		get { return _current; }
		set
		{
			// An unchanged value returns early, so the preference is written only on a real
			// change.
			if (_current == value)
			{
				return;
			}
			_current = value;

			PlayerPrefs.SetInt(ActiveSettingsTabKey, icurrent);
		}
	}

	int icurrent { get { return (int)Current; } }

	void Awake()
	{
		resetButton.clickCallback += HandleResetClick;
	}

	void HandleResetClick()
	{
		// The closure reads Current when the user answers, so it resets whichever tab is current
		// at that moment.
		Action<bool> call = (ok) =>
		{
			if (ok)
			{
				switch (Current)
				{
					case Settings.CAMERA: Singleton<SettingsService>.Instance.ResetCamera(); break;
					case Settings.GRAPHICS: Singleton<SettingsService>.Instance.ResetGraphics(); break;
					case Settings.NAVIGATION: Singleton<SettingsService>.Instance.ResetInput(); break;
                    case Settings.IGLOO: Singleton<SettingsIgloo>.Instance.Reset(); break;
					case Settings.BCF: Singleton<SettingsService>.Instance.ResetIssueTracker(); break;
					case Settings.GENERAL: Singleton<SettingsService>.Instance.ResetGeneral(); break;
				}
			}
		};

		// Stays "Current" if the tab matches none of the cases below.
		var title = "Current";

		switch (Current)
		{
			case Settings.CAMERA: title = "Camera"; break;
			case Settings.GRAPHICS: title = "Graphics"; break;
			case Settings.NAVIGATION: title = "Navigation"; break;
			case Settings.GENERAL: title = "General"; break;
			case Settings.BCF: title = "BCF"; break;
			case Settings.IGLOO: title = "Igloo"; break;
		}

        var localization    = Singleton<Daltalia.Localization.LocalizationImpl>.Instance;
        var localizedTitle  = localization.Localize(title);

        string question     = string.Format(UserText.resetSettingsConfirmation, localizedTitle);

		Singleton<MessageBoxWindow>.Instance.ShowConfirmation(question, call);
	}

	void Start()
	{
		container = GetComponent<iGUIContainer>();

		Settings defaultSetting;

        bool igloo          = Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive;
        switchButtons[(int)Settings.IGLOO].container.enabled       = igloo;
        switchButtons[(int)Settings.BCF].container.enabled         = (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer) && !config.StartupSettings.IsBinaryConsolidated;

        // Igloo mode forces the IGLOO tab; otherwise the saved tab is used, with GRAPHICS when
        // nothing is saved.
        defaultSetting = igloo ? Settings.IGLOO : (Settings) PlayerPrefs.GetInt(ActiveSettingsTabKey, (int) Settings.GRAPHICS);

        // Falls back to GRAPHICS when the saved index is out of range or its button is hidden, for
        // example a saved BCF tab on a non-Windows platform.
        if (defaultSetting < 0 || 
            (int) defaultSetting >= switchButtons.Count ||
            !switchButtons[(int)defaultSetting].container.enabled)
        {
            _current = Settings.GRAPHICS;
        }
        else
        {
            _current = defaultSetting;
        }

        int count       = 0;
        for (int i = 0; i < switchButtons.Count; i++)
        {
            if (switchButtons[i].container.enabled)
            {
                count++;
            }
        }

        // Integer width per visible tab; for example, five visible tabs give 768/5 = 153.
        int tabWidth    = 768 / count;

        selectionBorder.setWidth(tabWidth);

        // With a single visible tab the buttons keep their layout and get no click handler.
        if (count > 1)
        {
            int modifiedAmount = count - 1;
            int visible = 0;

            for (int i = 0; i < switchButtons.Count; i++)
            {
                int t = i;
                var element = switchButtons[i];

                if (element.container.enabled)
                {
                    element.container.setWidth(tabWidth);
                    // X is the fraction v/(count-1) of the visible button index. For example, v=2
                    // with three visible tabs gives 1.0.
                    element.container.setX(visible++ / (float) modifiedAmount);

                    // t is a loop-local copy, so each button animates to its own tab.
                    element.clickCallback += (x) => AnimateTo((Settings)t);
                }
            }
        }

		ResetOn(Current);
	}

	bool animationIsRunning = false;

	/// <summary>
	/// timeVal moves from 0 towards 1 but may stop short of 1 on the last frame; the ResetOn after
	/// the loop snaps the final positions.
	/// </summary>
	IEnumerator Animate(float time, float containerToX, float selectionBorderToX)
	{
		animationIsRunning = true;

		var timeLeft		= time;
        var containerFromX  = container.positionAndSize.x;
        var selectionBorderfromX = selectionBorder.positionAndSize.x;

        while(timeLeft > 0)
        {
            var timeVal = 1.0f - timeLeft / time;

			container.setX(Mathf.Lerp(containerFromX, containerToX, timeVal));
            selectionBorder.setX(Mathf.Lerp(selectionBorderfromX, selectionBorderToX, timeVal));

			timeLeft -= Time.deltaTime;

			yield return null;
		}

		ResetOn(Current);

		animationIsRunning = false;
	}

	void ResetOn(Settings gui)
	{
		// After a slide, the container and all screens return to x=0, and only the current screen
		// stays enabled, so the next slide starts from a clean layout.
		container.setX(0);
		for (int i = 0; i < settingScreens.Count; i++)
		{
			settingScreens[i].setX(0);
			settingScreens[i].enabled = i == (int)gui;
		}

		selectionBorder.setX(GetBorderX(gui));
	}

	float GetBorderX(Settings gui)
	{
        // The border target is the tab button's x as laid out in Start.
        return switchButtons[(int)gui].container.positionAndSize.x;
	}

	public void AnimateTo(Settings gui)
	{
		// Calls are ignored while a slide runs or when the tab is already current.
		if (animationIsRunning)
		{
			return;
		}

		if (gui == Current)
		{
			return;
		}

		int destination = (int)gui;
		// Example: going from GRAPHICS (2) to BCF (4) gives step 1, so BCF starts at +Screen.width
		// and the container slides to −Screen.width to bring it into view; going back gives −1.
		int step = destination <= icurrent ? -1 : 1;

		// Set position for the new active object
		settingScreens[destination].setX(step * Screen.width);
		settingScreens[destination].enabled = true;

		float time = 0.30f;
		// Current changes before the coroutine starts, so the ResetOn at the end of Animate lands
		// on the new tab, and the choice is saved.
		Current = gui;
		StartCoroutine(Animate(time, -step * Screen.width, GetBorderX(gui)));
	}
}
