/*
 * On touch platforms, renames the mouse and keyboard labels at Start to rotation and movement
 * wording. Elsewhere the labels keep their authored text, and unassigned labels are skipped.
 */
using UnityEngine;

public class iGUIChangeLabelesForTablets : MonoBehaviour
{
	public iGUI.iGUILabel mouseInertia;
	public iGUI.iGUILabel mouseSensitivity;
	public iGUI.iGUILabel keyboardSensitivity;
	
	void Start()
	{
		if(TouchInput.TouchablePlatform)
		{	
			if(mouseInertia != null) mouseInertia.label.text = "Rotation inertia";
			if(mouseSensitivity != null)	mouseSensitivity.label.text = "Rotation sensitivity";
			if(keyboardSensitivity != null)	keyboardSensitivity.label.text = "Movement sensitivity";
		}
	}
}
