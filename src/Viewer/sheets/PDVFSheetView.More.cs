public partial class PDVFSheetView
{
    /// <summary>The control told when the sheet moves.</summary>
    public void SetMarkupContainer(ISheetPositionReciever control)
    {
        AddMarkupContainer(control);
    }
}
