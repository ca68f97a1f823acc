/*
 * Mode for stamps on a sheet. The constructor shows the bottom toolbar and all issue pins, and
 * hides the top toolbars, viewports and links. Activate selects the issue carried in the open
 * data. Gestures go only to view.issuePins. The public methods (Cancel, Next, EditStamp, the chat
 * texture calls and the others) raise the matching events for whoever owns the mode, and do
 * nothing when no one listens.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Placing and reviewing stamps on a sheet. The stamp panel drives it: the mode selects the stamp it
/// was opened with, passes the panel's requests on (edit a stamp's markups, a picture pasted or
/// edited in the stamp's chat, the sheet navigation) and ends with Cancel.
/// </summary>
public class SheetStampsMode : SheetModeBase
{
    public event Action OnCancel;
    public event Action<MarkerComponent> OnEditStamp;
    public event Action OnNext;
    public event Action OnPrev;
    public event Action OnBack;
    public event Action OnForward;
    public event Action OnGallery;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnEditTextureInChat;

    readonly SheetOpenData_StampMode openData;

    public override bool CanCreateIssueFromThisMode { get { return false; } }
    public override bool CloseIssueTrackerWhenEnteringThisMode { get { return true; } }
    public override bool Persistent { get { return true; } }

    public SheetOpenData_StampMode OpenData { get { return openData; } }

    public SheetStampsMode(SheetFullscreenLogic.SharedData shared, SheetOpenData_StampMode openData) : base(shared)
    {
        this.openData = openData;
        _IsTopToolbarVisible.Value = false;
        _IsSecondTopToolbarVisible.Value = false;
        _IsBottomToolbarVisible.Value = true;
        _IsGesturesActive.Value = true;
        _IsViewportsVisible.Value = false;
        _IsLinksVisible.Value = false;
        _IsIssuesVisible.Value = true;
        _IssuesShieldsMode.Value = SheetIssuePins.Mode.SHOW_ALL;
        Subscribe();
    }

    public override bool HasModeType(out SheetOpenData.Mode mode)
    {
        mode = SheetOpenData.Mode.STAMPS;
        return true;
    }

    public override void Activate()
    {
        base.Activate();
        // Without open data or an issue, the mode still activates, just with no issue selected.
        if (openData != null && openData.issue != null)
            markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(openData.issue);
    }

    public override List<IGestureHandler> GetGestureHandlers()
    {
        // A new list is made on each call and holds only the issue pins, so no other sheet handler
        // receives gestures in this mode.
        return new List<IGestureHandler> { view.issuePins };
    }

    public void Cancel() { Raise(OnCancel); }
    public void Next() { Raise(OnNext); }
    public void Prev() { Raise(OnPrev); }
    public void Back() { Raise(OnBack); }
    public void Forward() { Raise(OnForward); }
    public void Gallery() { Raise(OnGallery); }

    public void EditStamp(MarkerComponent stamp)
    {
        // A null stamp is dropped here, while the two chat calls below pass their data on
        // unchecked.
        if (stamp != null && OnEditStamp != null)
            OnEditStamp(stamp);
    }

    public void TexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (OnTexturePastedInChat != null)
            OnTexturePastedInChat(data, inputData);
    }

    public void EditTextureInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (OnEditTextureInChat != null)
            OnEditTextureInChat(data, inputData);
    }

    /// <summary>
    /// Shared null guard for the six parameterless events, which would otherwise throw when nothing
    /// is subscribed.
    /// </summary>
    static void Raise(Action action)
    {
        if (action != null)
            action();
    }
}
