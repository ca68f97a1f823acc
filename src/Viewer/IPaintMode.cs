/*
 * A paint mode that is entered and exited; exit takes a done flag and a callback, and events
 * report done, cancel and a cursor refresh.
 */
using System;

public interface IPaintMode
{
    event Action onDone;
    event Action onCancel;
    event Action refreshMyCursor;
    void EnterMode();
    void ExitMode(bool done, Action onExit);
    void SetCursor();
}
