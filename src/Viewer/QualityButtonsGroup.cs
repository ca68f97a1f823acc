/*
 * Presents six radio buttons for the overall quality level, where button i stands for
 * (QualityLevel)i. A click does not change the setting; it only raises confirmQualityChange so a
 * listener can ask for confirmation. Selection is redrawn from OverallQualityChanged, so the
 * highlighted button follows the applied level rather than the last click.
 */
using input2;
using settings;
using System;
using System.Collections.Generic;
using UnityEngine;

public class QualityButtonsGroup : MonoBehaviour
{
    [SerializeField]
    List<iGUIToggleButtonController> qualityRadioButtons            = new List<iGUIToggleButtonController>();

	public event Action<QualityLevel> confirmQualityChange;

	private void Start()
	{
		// A wrong count is only logged; both loops still run over whatever buttons are present.
		if (qualityRadioButtons.Count != 6)
		{
			Debug.LogError("wrong number of quality buttons");
		}

		for (int i = 0; i < qualityRadioButtons.Count; i++)
		{
			// Loop-local copy so each closure reports its own level.
			var t = i;

			qualityRadioButtons[i].clickCallback += (arg) =>
			{
				SetQualityConfirmation((QualityLevel) t);
			};
		}

		SettingsService.Instance.CurrentSettings.OverallQualityChanged += OnQualityChanged;
		OnQualityChanged(SettingsService.Instance.CurrentSettings.OverallQuality);
	}

	private void OnDestroy()
	{
		SettingsService.Instance.CurrentSettings.OverallQualityChanged -= OnQualityChanged;
	}

	private void OnQualityChanged(QualityLevel q)
	{
		int index = (int)q;

		for (int i = 0; i < qualityRadioButtons.Count; i++)
		{
			qualityRadioButtons[i].SetState(i == index);
		}
	}

	private void SetQualityConfirmation(QualityLevel q)
	{
		// Nothing happens when no listener is attached.
		if (confirmQualityChange != null)
		{
			confirmQualityChange.Invoke(q);
		}
	}
}
