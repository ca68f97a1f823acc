/*
 * Shows the current FOV in the sibling label, set once in Start and again on every FOV change
 * event.
 */
using aux;
using iGUI;
using UnityEngine;

//update UILabel with the FOV value
[RequireComponent(typeof(iGUILabel))]
public class FOVUpdater : MonoBehaviour
{
	iGUILabel info;

	void Start () 
	{
		info = GetComponent<iGUILabel>();
		Singleton<SettingsService>.Instance.CurrentSettings.FOVChanged += this.UpdateValue;
        this.UpdateValue(Singleton<SettingsService>.Instance.CurrentSettings.FOV);
	}

	void UpdateValue(float value) 
	{
		// The "##0" format rounds to a whole number, e.g. 59.6 shows as "60".
		info.label.text = string.Format("{0:##0}", value);
	}
}
