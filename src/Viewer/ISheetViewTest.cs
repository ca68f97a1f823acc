/// <summary>
/// Test readouts of what a sheet view shows: which layers are visible, and counts of visible,
/// opaque and transparent markups.
/// </summary>
public interface ISheetViewTest
{
    bool IsMarkupsVisible { get; }
    bool IsPinsVisible { get; }
    bool IsLinksVisible { get; }
    bool IsViewportsVisible { get; }

    int GetVisibleMarkupsCount { get; }
    int GetVisibleOpaqueMarkupsCount { get; }
    int GetVisibleTransparentMarkupsCount { get; }
}
