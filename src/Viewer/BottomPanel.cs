using application.logic;

/// <summary>
/// The panel that slides in at the bottom of the scene screen (the bottom toolbar's holder): it is
/// minimized on every screen other than the scene and keeps its state over modal and message
/// boxes. AnimationFinished tells whether it ended minimized.
/// </summary>
public sealed class BottomPanel : ui.common.Panel
{
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
            return;
        if (to != ScreensEnum.SCENE_SCREEN)
            Minimized = true;
    }
}
