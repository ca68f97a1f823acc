/*
 * Shows the selected sound device in a label and opens the microphone picker from the expand
 * button. Start reads the device from the shared settings and follows later changes through
 * SoundDeviceChanged. It also gives the picker a reference back, so the picker and this control
 * can hide each other.
 */
using System.Linq;
using application.ui.settings;
using iGUI;
using UnityEngine;

public class MicrophoneController : MonoBehaviour
{	
	public ui.text.TextControl soundDeviceLabel;
	public ui.common.Element expandButton;
	public MicrophoneList MicrophoneList;

	private iGUIContainer holder;

	// Use this for initialization
	private void Start()
	{
		holder = GetComponent<iGUIContainer>();
		
		if (soundDeviceLabel)
			soundDeviceLabel.Value = aux.Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;

		aux.Singleton<SettingsService>.Instance.CurrentSettings.SoundDeviceChanged += OnMicrophoneChanged;

		if (expandButton)
		{
			expandButton.clickCallback += OnExpand; 			
		}

		if (MicrophoneList)
		{
			MicrophoneList.micController = this;
		}

		// The control is enabled only when more than one microphone exists, because with a single
		// device there is nothing to choose.
		Activate();
		
		// When no device is stored yet and at least one is present, the first reported device
		// becomes the setting.
		if (string.IsNullOrEmpty(aux.Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice) && Microphone.devices.Count() > 0)
			aux.Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = Microphone.devices[0];

	}

	public void Show(bool state)
	{
		holder.setEnabled(state);
	}

	public void Activate()
	{
		if(holder)
			holder.setEnabled((Microphone.devices.Count() > 1));
	}

	public void SetPassive(bool state)
	{
		if(holder.enabled)
			holder.passive = state;
	}
	
	private void OnExpand()
	{
		if (MicrophoneList)
		{
			MicrophoneList.Show(true);
		}
	}

	private void OnMicrophoneChanged(string newSoundDevice)
	{
		if (soundDeviceLabel)
		{
			soundDeviceLabel.Value = newSoundDevice;
		}
	}
}
