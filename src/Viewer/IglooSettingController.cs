/*
 * Handles the Igloo options panel with the same dirty-flag pattern as the graphics panel. The
 * controller mode and follow-rotation flag live on ViewerIglooControllerBridge.Instance, and the
 * field-of-view choice lives on SettingsService's current settings. Start links clicks to writes
 * and change events to FireRepaintRequest, and Update redraws only while the panel is visible.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

using settings;

public sealed class IglooSettingController : MonoBehaviour
{
	public bool IsVisible => iGUIHelper.IsVisible(holder);
	private bool doesNeedRepaint;

	[SerializeField] private ExpandableComboBox controllerComboBox;

	[SerializeField] private ToggleButton followRotationElement;

	[SerializeField] private ExpandableComboBox fovComboBox;

	[NonSerialized] private Area holder;

	public void FireRepaintRequest()
	{
		doesNeedRepaint = true;
	}

	private void Repaint()
	{
		// Combo box ids are the integer values of the bridge's state enum and of IglooFOV
		// respectively.
		controllerComboBox.Items.SelectedItemId = (int)ViewerIglooControllerBridge.Instance.IglooController;
		followRotationElement.CurrentState = ViewerIglooControllerBridge.Instance.IglooFollowRotation ? 1 : 0;
		fovComboBox.Items.SelectedItemId = (int)SettingsService.Instance.CurrentSettings.IglooWide;
	}

	private void Start()
	{
		holder = GetComponent<Area>();

		controllerComboBox.Items.OnItemWasClicked += (id) =>
		{
			// ViewerControler here and Standard in the FOV box are passed to FromInt as the
			// defaults.
			ViewerIglooControllerBridge.Instance.IglooController = aux.EnumUtil.FromInt((int)id, ViewerIglooControllerBridge.state.ViewerControler);
		};

		followRotationElement.clickCallback += () =>
		{
			ViewerIglooControllerBridge.Instance.IglooFollowRotation = !ViewerIglooControllerBridge.Instance.IglooFollowRotation;

		};

		fovComboBox.Items.OnItemWasClicked += (id) =>
		{
			SettingsService.Instance.CurrentSettings.IglooWide = aux.EnumUtil.FromInt((int)id, settings.IglooFOV.Standard);
		};

		ViewerIglooControllerBridge.Instance.OnIglooControllerChanged += (ViewerIglooControllerBridge.state value) => { FireRepaintRequest(); };
		ViewerIglooControllerBridge.Instance.OnIglooFollowRotationChanged += (bool value) => { FireRepaintRequest(); };

		// This event takes a parameterless handler, so FireRepaintRequest is subscribed directly.
		SettingsService.Instance.CurrentSettings.OnIglooWideChanged += (FireRepaintRequest);

		FireRepaintRequest();
	}

	private void Update()
	{
		if (IsVisible == false) return;
		
		if (doesNeedRepaint)
		{
			Repaint();
			doesNeedRepaint = false;
		}
	}
}
