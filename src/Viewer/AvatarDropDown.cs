/*
 * Wires an avatar button to show or hide a drop-down menu. The menu's two entries close the menu
 * and then raise public events, so outside code handles logout and profile navigation.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;

public class AvatarDropDown : MonoBehaviour 
{
	[SerializeField] Area 		avatar;
	[SerializeField] iGUIElement 	dropDown;
	[SerializeField] Area			profile;
	[SerializeField] Area			logout;

    public event Action onLogout;
    public event Action onGo2Profile;

	void Awake () 
	{
		// Each click flips the menu's enabled flag, so a second click hides it again.
		avatar.clickCallback += ()	=> 
		{
			dropDown.enabled = !dropDown.enabled;	
		};

		profile.clickCallback		+= Go2Profile;
		logout.clickCallback		+= ChangeUser;
	}

	void ChangeUser()
	{
		this.dropDown.enabled = false;
        if (this.onLogout != null)
        {
            this.onLogout();
        }
	}

	void Go2Profile()
	{
		this.dropDown.enabled = false;
        if (this.onGo2Profile != null)
        {
            this.onGo2Profile();
        }
	}
}
