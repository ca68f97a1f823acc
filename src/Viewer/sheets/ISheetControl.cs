/// <summary>
/// What controls a sheet view: told when the sheet moves, and whether an issue snapshot is shown over it
/// (the zoom buttons then act on the snapshot).
/// </summary>
public interface ISheetControl : ISheetPositionReciever
{
    bool HasTexture();
}
