/// <summary>
/// Minimized sheet mode: it reports itself invisible, marks the view minimized, detaches its
/// toolbar connection from the main bottom toolbar and resets the cursor. Exit restores the view
/// flag and reconnects the toolbar.
/// </summary>
public class SheetMinimizedMode : SheetModeBase
{
    public override bool CanCreateIssueFromThisMode { get { return false; } }

    public override bool IsVisible => false;

    public SheetMinimizedMode(SheetFullscreenLogic.SharedData shared) : base(shared)
    {
        view.Minimized = true;

        MainBottomToolbar.Instance.DisconnectHandler(view.toolbarConnection);
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
        Subscribe();
    }

    public override void Exit()
    {
        Unsubscribe();
        view.Minimized = false;

        MainBottomToolbar.Instance.ConnectHandler(view.toolbarConnection);
    }
}
