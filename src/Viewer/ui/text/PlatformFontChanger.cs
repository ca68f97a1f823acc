/*
 * On the iPhone player, Awake sets the sibling TextControl's style font to iosFont. Other
 * platforms leave it unchanged.
 */
using UnityEngine;


namespace ui.text
{
	[RequireComponent(typeof(TextControl))]
	public
	class PlatformFontChanger : MonoBehaviour
	{
		public Font defaultFont;
		public Font iosFont;

		void Awake ()
		{
			if (Application.platform != RuntimePlatform.IPhonePlayer)
				return;
			
			var t = GetComponent<TextControl> ();
			
			t.Style.font = iosFont;
		}
	}
}
