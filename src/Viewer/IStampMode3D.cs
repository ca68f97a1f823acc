/*
 * A 3D stamp mode that takes gestures and input, with flags for the list, filters, navigation,
 * scene clicks, gestures and UI, and a handler for marker clicks.
 */
using input2;

public interface IStampMode3D : IGestureHandler, IConsumer
{
    void Close();
    bool IsListVisible { get; }
    bool IsFiltersVisible { get; }
    bool IsNavigationAllowed { get; }
    bool IsSceneClickHandler { get; }
    bool IsSceneBlockClick { get; }
    bool IsGestureSystemActive { get; }
    bool UIShouldBeVisible { get; }
    void HandleClick(MarkerComponent issue);
}
