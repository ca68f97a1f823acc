/*
 * Routes issue tracker work through one handler. It subscribes to and unsubscribes from the
 * tracker, and takes chat textures that are pasted or edited, list selection changes, mode clicks,
 * new-issue requests and stamp mode entry. It switches between full-screen and normal view, with
 * or without the tracker, and exposes export and stamp button states as observable flags.
 */
using embedded_viewer;

public interface ITHandler
{
    void SubscribeForIssueTracker();
    void UnsubscribeFromIssueTracker();

    void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData);
    void HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData);
    void HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change);
    void HandleIssueModeClicked(ToggleIssueModes.Mode mode);
    void CloseIssueTracker();
    void HandleCreateNewIssue();
    void HandleEnterStampMode();
    IGetEventedProperty<bool> IsExportButtonInteractable { get; }
    IGetEventedProperty<bool> IsStampButtonInteractable { get; }
    void ShowFullScreenView(bool withIssueTracker);
    void ShowNormalView(bool withIssueTracker);
    bool IsFullscreen { get; }
    IconButtonConnection ExportToPdfButtonConnection { get;}
}
