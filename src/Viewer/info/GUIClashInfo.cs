/*
 * Shows the details of one clash: its number, distance, grid, level, the two clashing items and an
 * optional status badge. Awake caches the container's direct child elements, and Start labels and
 * colors the two item panels. Each Refresh pulls its data for the given ClashId from the
 * IHasClashInfo source. It then calls RecalculateHeight, which sums the enabled cached children,
 * sets the container height and raises OnHeightChanged.
 */
using UnityEngine;
using ui;
using ui.common;
using iGUI;
using System.Collections.Generic;
using ui.clashgroup;
using aux;
using System;
using vim;

namespace info
{
[System.Serializable]
public class GUIClashInfo : MonoBehaviour, IRefreshableBy<GUIClashInfo.RefreshData>, IChangeVisible, IClearable, MarkerInfoGuiElements.IHeightChanger
{
    public struct RefreshData
    {
        public IHasClashInfo comp;
        public ClashId clashId;
    }

    [SerializeField]
    iGUIPanel container;

    [SerializeField]
    iGUIElement statusContainer;

    [SerializeField]
    iGUIPanel statusColor;

    [SerializeField]
    iGUILabel statusText;

	[System.NonSerialized]
	List<iGUIElement> scrollElems = new List<iGUIElement>();

	[SerializeField]
	iGUILabel nameLb;

	[SerializeField]
	iGUILabel distanceLb;

	[SerializeField]
	iGUILabel gridLb;

	[SerializeField]
	iGUILabel levelLb;

	[SerializeField]
	GUIClashItemInfo item1;

	[SerializeField]
	GUIClashItemInfo item2;

	[SerializeField]
	Color redItemColor;

	[SerializeField]
    Color greenItemColor;

    public event Action OnHeightChanged;

    // Use this for initialization
    void Awake()
	{
		scrollElems.Clear ();

		// Only direct children are listed; children without an iGUIElement component are skipped.
		foreach (Transform el in container.transform)
		{
			var nodeEle = el.gameObject.GetComponent<iGUIElement> ();
			if (nodeEle != null)
				scrollElems.Add (nodeEle);
		}
	}

	void Start () 
	{
		item1.SetNum (1);
		item2.SetNum (2);

		item1.identificator.backgroundColor = redItemColor;
		item2.identificator.backgroundColor = greenItemColor;
	}

    void IChangeVisible.SetVisible(bool visible)
    {
        container.enabled = visible;
    }

	void IClearable.Clear()
	{
	}

	void IRefreshableBy<GUIClashInfo.RefreshData>.Refresh(GUIClashInfo.RefreshData data)
	{
		Refersh (data.comp, data.clashId);
	}

	private void Refersh(IHasClashInfo comp, ClashId clashId)
	{
		vim.Marker.ClashItem item = comp.GetClashItem (clashId);
		string id1, id2;
		// If the clash item or its two ids cannot be found, the labels keep their previous text
		// and only the height is recalculated.
		if (item != null && comp.GetClashIDs (clashId.index, out id1, out id2))
		{
			// The index is zero-based, so index 0 is shown as "Clash 1".
			nameLb.label.text = "Clash " + (clashId.index + 1);
			// The absolute value is used, so a negative distance is shown by its size alone.
			distanceLb.label.text = RulerMesurment.GetDistanceText (Mathf.Abs (item.Distance),
				RulerMesurment.LabelMode.RULER);

			// Example: Grid1 "A" with Grid2 "3" shows "A-3"; if only one grid is present it is
			// shown alone, and if neither is present the label shows "-".
			if (!string.IsNullOrEmpty(item.Grid1) && !string.IsNullOrEmpty(item.Grid2))
			{
				gridLb.label.text = string.Format("{0}-{1}", item.Grid1, item.Grid2);
			}
			else if (!string.IsNullOrEmpty(item.Grid1))
			{
				gridLb.label.text = item.Grid1;
			}
			else if (!string.IsNullOrEmpty(item.Grid2))
			{
				gridLb.label.text = item.Grid2;
			}
			else
			{
				gridLb.label.text = "-";
			}


			if (!string.IsNullOrEmpty(item.Level))
			{
				levelLb.label.text = item.Level;
			}
			else
			{
				levelLb.label.text = "-";
			}

			GUIClashItemInfo red;
			GUIClashItemInfo green;

			// If id1 is among the red ids, the clash item's first data set (Category0 and so on)
			// fills item1 and the second fills item2; otherwise item2 gets the first set and item1
			// the second.
			var redIds = comp.DetermineClashRedIds();
            if (redIds.Contains(id1))
			{
				red = item1;
				green = item2;
			}
			else
			{
				red = item2;
				green = item1;
			}

			red.FillLabels(item.Category0, item.Discipline0, item.Src0);
			green.FillLabels(item.Category1, item.Discipline1, item.Src1);

			var statusData = comp.GetClashStatusData(item);
			// With no status data the status block is disabled, so if it is one of the cached
			// children it drops out of the height sum.
			statusContainer.setEnabled(statusData != null);
			if (statusData != null)
			{
				statusText.label.text = statusData.name;
				statusColor.backgroundColor = statusData.color;
			}
		}
		RecalculateHeight ();
	}

	/// <summary>
	/// Null or disabled children add nothing; OnHeightChanged fires after every recalculation, even
	/// when the height is unchanged.
	/// </summary>
	public void RecalculateHeight()
    {
        float height = 0f;

        foreach (iGUIElement el in scrollElems)
        {
            if (el != null && el.enabled)
            {
                height += el.getAbsoluteRectNonScaled().height;
            }
        }

        container.setHeight(height);

        if (OnHeightChanged != null)
            OnHeightChanged();
    }
}
}
