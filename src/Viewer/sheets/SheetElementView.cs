using UnityEngine;

/// <summary>A row of the sheet filter: the sheet's caption, its tooltip on hover.</summary>
public class SheetElementView : BaseElementView<issue.filter.SheetData>
{
    [SerializeField] ui.common.Element label;

    public override void RefreshFromData(issue.filter.SheetData value)
    {
        label.Title = value.caption;
        label.Tooltip = value.tooltip;
    }
}
