/*
 * Editor-time tool: when one of its inspector toggles is set, it walks every descendant transform,
 * logs each hotkey string found on three kinds of components, and can optionally strip those
 * hotkeys. The ExecuteInEditMode attribute makes Update run outside play mode. The toggles are
 * cleared before the walk, so each tick of a checkbox runs one scan. The combined log is written
 * as a single error entry, and with runAndRemoveSelf the component then destroys itself.
 */
using UnityEngine;
using aux;

[ExecuteInEditMode]
public class GetAllHotkeys : MonoBehaviour {

	[SerializeField]
	private bool run;
	[SerializeField]
	private bool runAndRemoveSelf;
	[SerializeField]
	private bool removeHotkeysOnRun;

	void Update () 
	{
		if (run || runAndRemoveSelf)
		{
			// Captured here because both flags are reset on the next lines.
			var autoRemove = runAndRemoveSelf;
			run = false;
			runAndRemoveSelf = false;
			var log = "";
			TraverseHierarchy(transform, ref log);
			Debug.LogError(log);
			if (autoRemove)
			{
				DestroyImmediate(this);
			}
		}
	}

	private void TraverseHierarchy(Transform t, ref string log)
	{	
		// Only children are inspected, recursively; the object carrying this component is never
		// scanned.
		foreach (Transform child in t.transform)
		{	
			ui3GetHotKeys(child, ref log);
			ui3GetHotKeys2(child, ref log);
			ui5GetHotKeys(child, ref log);
			TraverseHierarchy(child, ref log);
		}
	}

	private bool ui3GetHotKeys(Transform t, ref string log)
	{
		var area = t.GetComponent<ui.common.Area>();
		if (area == null) return false;

		string keys = area.GetHotKeysString();
		if (string.IsNullOrEmpty(keys)) return false;

		// Area hotkeys are removed in place, whereas the provider components below are destroyed
		// outright.
		if (removeHotkeysOnRun)
		{
			area.RemoveHotkeys();
		}
		log += string.Format("{0}: {1}", area.FullName, keys) + "\n ";
		return true;
	}

	private bool ui5GetHotKeys(Transform t, ref string log)
	{
		var providers = t.GetComponents<ui5.HotkeyProvider>();
		if (providers == null || providers.Length == 0) return false;

		foreach (var provider in providers)
		{
			var keys = provider.GetHotKeys();
			if (!string.IsNullOrEmpty(keys))
			{
				log += string.Format("{0}: {1}", provider.FullName(), keys) + "\n ";
			}
			// Providers are destroyed even when they reported an empty hotkey string.
			if (removeHotkeysOnRun)
			{
				DestroyImmediate(provider);
			}
		}
		
		return true;
	}

	private bool ui3GetHotKeys2(Transform t, ref string log)
	{
		var providers = t.GetComponents<ui5.Area5HotkeyProvider>();
		if (providers == null || providers.Length == 0) return false;

		foreach (var provider in providers)
		{
			var keys = provider.GetHotKeys();
			if (!string.IsNullOrEmpty(keys))
			{
				log += string.Format("{0}: {1}", provider.FullName(), keys) + "\n ";
			}
			if (removeHotkeysOnRun)
			{
				DestroyImmediate(provider);
			}
		}
		
		return true;
	}	
}
