using UnityEngine;

public partial class SheetRuler
{
    /// <summary>A ruler (its line or its label) under the point (sheet units).</summary>
    public bool IsMouseTrasformedOverMarkup(Vector2 mouseTransformed)
    {
        return rulers.Exists(r => r.IsClicked(mouseTransformed));
    }
}
