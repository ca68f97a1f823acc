/*
 * Vertically centers the settings navigation column and spreads the graphics and camera sections
 * over that column's height. When the container announces a rect refresh, a coroutine waits two
 * frames and then runs Refresh; another announcement before then restarts the wait. Refresh
 * computes paddings and margins, then calls refreshRect with its own handler detached, so that
 * call does not schedule yet another refresh.
 */
using System.Collections;
using iGUI;
using System.Collections.Generic;
using ui.common;
using UnityEngine;


public class SettingsLayout : MonoBehaviour 
{
	[SerializeField]
	Area container;
	
	[SerializeField]
	iGUIContainer header;

	[SerializeField]
	iGUIContainer NavigationRect;
		
	[SerializeField]
	List<iGUIElement> elements;
		
	const float space = 23;
	
	[SerializeField]
	iGUIContainer GraphicsRect;
	[SerializeField]
	List<iGUIElement> graphicsElements;
	
	[SerializeField]
	iGUIContainer CameraRect;
	[SerializeField]
	List<iGUIElement> cameraElements;
		
	[SerializeField]
	iGUIContainer GeneralRect;

	void Start()
	{
		container.OnRectWillRefresh += Container_OnRectWillRefresh;
	}
	
	Coroutine routine;
	void Container_OnRectWillRefresh()
	{
		// Restarting rather than stacking means a burst of refresh announcements leads to one
		// Refresh.
		if(routine != null)
		{
			StopCoroutine(routine);
			routine = null;
		}
		routine = StartCoroutine(RefreshWithDelay());
	}

	[ContextMenu("Refresh")]
	public void Refresh()
	{
		WillRefresh();
		
		container.OnRectWillRefresh -= Container_OnRectWillRefresh;
		container.refreshRect();
		container.OnRectWillRefresh += Container_OnRectWillRefresh;
	}
	
	IEnumerator RefreshWithDelay()
	{
		yield return null;
		yield return null;
		Refresh();
		routine = null;
	}
	
	void WillRefresh()
	{
		int navigationSectionHeight = 0;
		
		//вычисляем сколько высоты занимают все элементы навигации, включая отступы между ними
		float height = 0;
		int count = 0;
		foreach(iGUIElement e in elements)
		{
			if(e.enabled)
			{
				height += e.rect.height;
				count++;
			}
		}
		// Adds count-1 gaps between enabled items. For example, three items of height 40 give 120
		// + 2*23 = 166. With no enabled item the gap term is -23.
		height += (count-1)*space;
		navigationSectionHeight = (int)height;
		
		{
			float parentHeight = container.rect.height - container.margin.top - container.margin.bottom;
			
			//вычисляем сколько свбодного места между header и navigationSection
			float freeSpace = (parentHeight - height - 96)/2;
			// Example: parentHeight 600 and height 166 give (600 - 166 - 96) / 2 = 169, then 169 +
			// 33 = 202 for the top padding. A negative result is clamped to 0.
			int freeSpaceInt = (int)freeSpace + 33;
	
			(container as iGUIContainer).padding.top = Mathf.Max(0,freeSpaceInt);

			//тоже самое для двух других секций - graphicsRect и cameraRext
			RepositionGUI(navigationSectionHeight, GraphicsRect, graphicsElements);
			RepositionGUI(navigationSectionHeight, CameraRect, cameraElements);
		}
	}
	
	void RepositionGUI(int contentHeight, iGUIContainer cont, List<iGUIElement> elems)
	{
		int count = 0;
		float elementsHeight = 0;
		foreach(iGUIElement el in elems)
		{
			if(el.enabled)
			{
				elementsHeight += el.rect.height;
				count++;
			}
		}
		// Sets the gap so the enabled items plus gaps span contentHeight, truncated to an int. For
		// example, contentHeight 166 with two items totalling 100 gives a gap of 66.
		int space = (int)((contentHeight - elementsHeight)/(count - 1));
		cont.itemsMargin.top = space;
	}
}
