public partial class SheetFullscreenLogic
{
    /// <summary>The current mode when it is the issue tracker's (it handles the tracker's requests), else null.</summary>
    public ITHandler CurrentIssueTrackerHandler { get { return currentMode as ITHandler; } }
}
