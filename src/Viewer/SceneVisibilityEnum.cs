/// <summary>
/// Normal uses the usual visibility. The other values force hiding, showing or transparency.
/// </summary>
public enum SceneVisibilityEnum
{
    Normal,
    ForciblyHide,
    ForciblyVisible,
    ForciblyMakeTransparentAll,
    ForciblyMakeTransparentVisibleObjects,
    // The clash toolbar's transparency toggle (on, off); Scene shows every node for both.
    ClashSetMode,
    Visible
}
