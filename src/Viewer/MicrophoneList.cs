/*
 * Builds the microphone picker with one MicrophoneItem per device under itemHolder, and
 * pre-selects the one matching the stored setting. Choosing a row writes its name to the shared
 * settings and closes the list. Show swaps visibility between this list and micController.
 */
using System;
using System.Linq;

using iGUI;

using UnityEngine;

public class MicrophoneList : MonoBehaviour
{
	public UnityEngine.GameObject microphoneItem;
	public ui.common.Element leaveDialogBtn;
	public MicrophoneController micController;
	
	public iGUIContainer itemHolder;
	
	private iGUIPanel holder;
	
	private MicrophoneItem selectedItem  = null;

	void OnLeave()
	{
		Show(false);
	}

	void Awake()
	{
		holder = GetComponent<iGUIPanel>();
		if (leaveDialogBtn)
		{
			leaveDialogBtn.clickCallback += OnLeave;
		}
	}

	void Start()
	{
		AddMicrophones(Microphone.devices);
		int count = Microphone.devices.Count();
		int listItemHeight = 30;

		if (itemHolder)
		{
			// Each row gets 30 units plus 12 of spacing, so three devices give a holder height of
			// 126.
			itemHolder.setHeight((listItemHeight + 12)*count);
		}
	}

	void AddMicrophones(string[] devices)
	{
		var chosenDevice = aux.Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice;
		
		foreach (var device in devices)
		{			
			Debug.Log(device);
			var obj = Instantiate(microphoneItem) as GameObject;

			if (obj)
			{
				obj.transform.parent = itemHolder.transform;
				
				var microItem = obj.GetComponent<MicrophoneItem>();
				microItem.SetName(device);
				microItem.OnSelect += OnSelectionChange;

				// Only the device equal to the stored setting starts selected; if none matches,
				// selectedItem stays null.
				if (device == chosenDevice)
				{
					microItem.Select(true);
					selectedItem = microItem;
				}
			}
		}
	}

	void OnSelectionChange(MicrophoneItem item, string selectedName)
	{
		// Clicking the row that is already selected only closes the list; the setting is not
		// rewritten.
		if (selectedItem == item)
		{
			Show(false);
			return;
		}
		
		if (selectedItem != null)
		{
		 	selectedItem.Select(false);
		}
		
		selectedItem = item;
		aux.Singleton<SettingsService>.Instance.CurrentSettings.SoundDevice = selectedName;
		Show(false);
	}

	public  void Show(bool state)
	{
		if (holder)
		{
			holder.setEnabled(state);
		}

		if (leaveDialogBtn)
			leaveDialogBtn.setEnabled(state);
		
		// micController is assigned by MicrophoneController.Start. The controller is hidden while
		// the list shows and returns when the list closes.
		micController.Show(!state);
	}
}
