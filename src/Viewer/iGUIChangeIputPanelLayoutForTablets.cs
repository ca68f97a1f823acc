/*
 * Adjusts the input settings panel at Awake. The navigation mode element is enabled only on
 * Windows players or non-touch platforms. On touch platforms the mobile buttons, top gap and zoom
 * sensitivity are enabled and the PC buttons are disabled, with unassigned fields skipped.
 */
using UnityEngine;

public class iGUIChangeIputPanelLayoutForTablets : MonoBehaviour 
{
	public iGUI.iGUIElement navigationMode;
	public iGUI.iGUIElement mobileTopGap;
	public iGUI.iGUIElement zoomSensitivity;

	public iGUI.iGUIElement buttonsPC;
	public iGUI.iGUIElement buttonsMobile;

	void Awake()
	{
		UpdateNavigationModesVisibility();
		if(TouchInput.TouchablePlatform)
		{
			if(buttonsPC!=null)
				buttonsPC.setEnabled(false);
			if(buttonsMobile!=null)
				buttonsMobile.setEnabled(true);
			if(mobileTopGap!=null)
				mobileTopGap.setEnabled(true);
			if(zoomSensitivity != null)
				zoomSensitivity.setEnabled(true);
		}
	}

	void UpdateNavigationModesVisibility()
	{
		// Unlike the other fields, navigationMode is used without a null check, so it must be
		// assigned.
		navigationMode.setEnabled(Application.platform == RuntimePlatform.WindowsPlayer || 
		                          !TouchInput.TouchablePlatform);

	}
}
