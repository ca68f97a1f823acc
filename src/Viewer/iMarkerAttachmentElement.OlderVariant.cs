/*
 * Describes a UI element tied to a marker comment, with its container, game object and status
 * refresh.
 */
using UnityEngine;
using iGUI;
using vim;

public interface iMarkerAttachmentElement : IGotBackground
{
	Marker.Comment commentData { get; }
	iGUIElement mContainer { get; }
	GameObject gObject { get; }
	void RefreshStatus ();
}
