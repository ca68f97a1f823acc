using markup;

/// <summary>The drawer of the stamps being placed or picked on a sheet (their shapes are editable markups).</summary>
public class StampsMarkupShapeDrawer5 : MarkupsShapeDrawer5WithUI<IEditableMarkup>
{
    public float WidthPoints
    {
        get { return widthPoints; }
        set { widthPoints = value > 0 ? value : 1000; }
    }
}
