/*
 * Collects every iGUILabel below this object at Start, keeps those with non-empty text and no
 * DontLocalizeThisLabel component, and records each label's current text as its localization key.
 * It then subscribes to the language-change event and applies translations at once. keys and
 * labels are index-aligned, so keys[i] always belongs to labels[i].
 */
using UnityEngine;
using iGUI;
using aux;
using System.Collections.Generic;
using Daltalia.Localization;

public class AllLabelsLocalizier : MonoBehaviour {

	public iGUILabel[] labels;
	private string[] keys;

	void Start()
	{
		labels = GetComponentsInChildren<iGUILabel>();
		List<iGUILabel> tmp = new List<iGUILabel>();
		foreach (var label in labels)
		{
			if (!string.IsNullOrEmpty(label.label.text) && label.gameObject.GetComponent<DontLocalizeThisLabel>() == null)
			{
				tmp.Add(label);
			}
		}
		labels = tmp.ToArray();
		// With nothing to localize, keys stays null, and OnDestroy uses that to tell that no
		// subscription was made.
		if (labels == null || labels.Length == 0) return;

		keys = new string[labels.Length];
		for (int i = 0; i < labels.Length; i++)
		{
			// Keys are captured before any translation, so each later language change translates
			// from the original text rather than from already translated text.
			keys[i] = labels[i].label.text;
		}
		Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged += InstanceOnLanguageChanged;

		InstanceOnLanguageChanged();
	}

	void OnDestroy()
	{
		if (keys != null)
		{
			Singleton<LocalizationImpl>.Instance.OnLanguageWasChanged -= InstanceOnLanguageChanged;
		}
	}

	void InstanceOnLanguageChanged ()
	{
		for (int i = 0; i < labels.Length; i++)
		{
			// A key the localization cannot handle leaves that label's current text as it is.
			if (Singleton<LocalizationImpl>.Instance.CanLocalize(keys[i]))
			{
				labels[i].label.text = Singleton<LocalizationImpl>.Instance.Localize(keys[i]);
			}
		}
	}
}
