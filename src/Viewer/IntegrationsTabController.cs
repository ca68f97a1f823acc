/*
 * Serializable helper that lays out a scroll view of integration panels. When the view is visible,
 * Repaint has each panel fetch, reorders the panels so logged-in ones come first, repaints them,
 * and sizes the scroll area to their total height. Initialize stores the holder whose visibility
 * gates Repaint and subscribes Repaint to every panel's OnChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using ui.common;
using UnityEngine;

[Serializable]
public sealed class IntegrationsTabController 
{
    [SerializeField]
    iGUIScrollView scrollElement;
    [SerializeField]
    CommonIntegrationPanelController[] integrations;

	public bool IsVisible { get { return iGUIHelper.IsVisible(this.holder); } }

	public void Repaint() 
	{
	    if (!this.IsVisible)
        {
            return;
        }

        this.Fetch(this.integrations);

        var contentHeight = this.Repaint(this.integrations);

        this.scrollElement.areaHeight = contentHeight;
        this.scrollElement.refreshRect();
	}

    void Fetch(ICollection<CommonIntegrationPanelController> collection)
    {
        foreach (var integration in collection)
        {
            integration.Fetch();
        }

        this.Reorder(this.integrations);
    }

    void Reorder(ICollection<CommonIntegrationPanelController> collection)
    {
        if (collection == null)
        {
            return;
        }

        // Logged-out panels get Count + 100 added to their base order. With three panels at base
        // orders 0 to 2, logged-out ones become 103 to 105 and sort after the logged-in ones.
        var generalBaseOrder = collection.Count + 100;
        foreach (var integration in collection)
        {
            integration.Order = integration.BaseOrder + (integration.IsLogged ? 0 : generalBaseOrder);
        }
    }

    float Repaint(ICollection<CommonIntegrationPanelController> collection)
    {
        // Total height is the vertical margin plus each panel's height plus one item margin per
        // gap between panels. Heights 50 and 60 with a margin of 10 and a gap of 5 give 10 + 110 +
        // 5 = 125.
        float height = this.scrollElement.margin.vertical;
        foreach (var integration in collection)
        {
            // Each panel repaints before its height is read, so the sum uses the refreshed rects.
            integration.Repaint();
            height += integration.Height;
        }

        if (collection.Count > 0)
        {
            height += (collection.Count - 1) * this.scrollElement.itemsMargin.vertical;    
        }

        return height;
    }

	public void ResetMessage()
	{
        foreach (var integration in this.integrations)
		{
			integration.ResetMessage();
		}
	}

	iGUIElement holder;
	public void Initialize(iGUIElement _holder)
	{
		this.holder = _holder;

        foreach (var integration in this.integrations)
        {
            // Any change to a panel's state or message re-runs the full fetch, reorder and layout.
            integration.OnChanged += this.Repaint;
        }
	}
}
