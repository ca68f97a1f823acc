/*
 * Lets keys adjust the shared FOV setting on every frame one is held: Minus adds a step, Equals
 * subtracts one, and 0 restores the default FOV. The result is clamped to the slider's range. Keys
 * are ignored while an input field has had focus, while Ctrl, Alt or Shift is held, and on any
 * screen other than the scene, track recorder and settings screens.
 */
using application.logic;
using iGUI;
using UnityEngine;
using aux;

[RequireComponent(typeof(iGUIFloatHorizontalSlider))]
public class FOVKeyboardModifier : MonoBehaviour
{
	float deltaFOV = 0.1f;
	KeyCode increaseFOV = KeyCode.Minus;
	KeyCode decreaseFOV = KeyCode.Equals;
	KeyCode defaultFOV = KeyCode.Alpha0;

	iGUIFloatHorizontalSlider slider;

	void Start()
	{
		slider = GetComponent<iGUIFloatHorizontalSlider>();
		// Each step is one hundredth of the slider range, applied once per frame; a range of 30 to
		// 90 gives 0.6 per frame.
		deltaFOV = (slider.max - slider.min) / 100f;
	}

    public bool Active
    {
        get
        {
            if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
            {
                return false;
            }

            // Prevent interrupting using a shift, control or alt key.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) 
            {
                return false;
            }

            return Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SCENE_SCREEN 
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.TRACK_RECORDER_SCREEN
                || Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.SETTINGS_SCREEN;
        }
    }


	void Update()
	{
		if (!this.Active)
		{
			return;
		}

        float fov = Singleton<SettingsService>.Instance.CurrentSettings.FOV;
        // Only one key acts per frame, checked in the order Minus, Equals, 0.
        if (Input.GetKey(this.increaseFOV))
        {
            fov += this.deltaFOV;
        }
        else if (Input.GetKey(this.decreaseFOV))
        {
            fov -= this.deltaFOV;
        }
        else if (Input.GetKey(this.defaultFOV))
        {
            fov = Singleton<SettingsService>.Instance.DefaultSettings.FOV;
        }

        // The setting is written on every active frame, even with no key down. Clamping keeps
        // keyboard changes inside the slider's range.
        Singleton<SettingsService>.Instance.CurrentSettings.FOV = Mathf.Clamp(fov, this.slider.min, this.slider.max);
	}
}
