/// <summary>
/// What a sheet preview asks of any sheet view, the vector (PDVF) one or the legacy tiled one: show
/// or hide it, drop its content, fit the sheet to the screen, zoom; it takes the gestures over it.
/// </summary>
public interface IBasicSheetView : IGestureHandler
{
    bool Visible { get; set; }
    void Clear();
    void FitToScreen();
    void ZoomIn();
    void ZoomOut();
}
