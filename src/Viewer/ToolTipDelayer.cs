/*
 * Sets the global iGUI tooltip appear time from the platform helper once, at Start.
 */
using aux;
using iGUI;
using UnityEngine;

public class ToolTipDelayer : MonoBehaviour 
{
	void Start () 
	{
	    iGUIRoot.instance.tooltipAppearTime = PlatformHelper.TooltipDelay;    
	}
}
