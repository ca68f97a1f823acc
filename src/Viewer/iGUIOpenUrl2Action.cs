/*
 * Opens the configured url through the host platform helper when acted on.
 */
using iGUI;
using UnityEngine;
using HostPlatform = aux.UnityHelpers;

// ReSharper disable once CheckNamespace
public class iGUIOpenUrl2Action : iGUIAction
{
	public string url;

	public override void act(iGUIElement caller)
	{
		HostPlatform.OpenURL(url);
	}
}
