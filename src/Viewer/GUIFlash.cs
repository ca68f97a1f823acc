/*
 * Flashes the iGUIPanel on this object: it is enabled, its background alpha stepped 0.7, 0.9 and
 * 0.6 one frame apart, then set to 0.3 and the panel disabled again; Show is ignored while this
 * component is disabled.
 */
using UnityEngine;
using System.Collections;
using iGUI;

[RequireComponent(typeof(iGUIPanel))]
public class GUIFlash : MonoBehaviour {

	[System.NonSerialized]
	private iGUIPanel flash;

	void Awake(){
		flash = GetComponent<iGUIPanel>();
	}

	public void Show(){
		if (!this.enabled)
			return;
		
		StartCoroutine(FlashCoroutine());
	}

	private IEnumerator FlashCoroutine(){
		flash.enabled = true;
		flash.backgroundColor.a = 0.7f;
		yield return null;
		flash.backgroundColor.a = 0.9f;
		yield return null;
		flash.backgroundColor.a = 0.6f;
		yield return null;
		flash.backgroundColor.a = 0.3f;
		flash.enabled = false;
	}
}
