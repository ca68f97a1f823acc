namespace ui.common
{
    /// <summary>A full screen of the iGUI interface: a panel that each screen shows or minimizes on the screen state changes.</summary>
    public abstract class Screen : Panel
    {
    }
}
