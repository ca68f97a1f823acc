/*
 * Layer list entry for rooms that shows a title and, when a height label is assigned, the
 * elevation with two decimals in invariant culture (for example, 3.5 shows as 3.50).
 */
using layers;
using System.Globalization;
using ui.common;
using UnityEngine;
using VectorVisualization.Scene;

public class RoomsLayerElement : LayerElement
{
    [SerializeField]
    private Element heightLabel;
    [SerializeField]
    private Element title;

    public void SetElevation(float height)
    {
        if(heightLabel != null)
            heightLabel.Title = string.Format(CultureInfo.InvariantCulture,"{0:F2}",height);
    }

    protected override void SetTitle(string title)
    {
        this.title.Title = title;
    }
}
