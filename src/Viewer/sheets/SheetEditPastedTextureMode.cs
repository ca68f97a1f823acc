using System;

/// <summary>
/// The markup editor over a picture pasted (or edited) in an issue's chat, while the sheet stays
/// behind; ends with OnDone (the edited picture) or OnCancel.
/// </summary>
public class SheetEditPastedTextureMode : SheetModeBase
{
    public struct Input
    {
        public readonly GUIMarkerChat.PastedTextureData data;

        public Input(GUIMarkerChat.PastedTextureData data)
        {
            this.data = data;
        }
    }

    public event Action<markup.create.ReturnData> OnDone;
    public event Action OnCancel;

    public override bool CanCreateIssueFromThisMode { get { return false; } }

    public SheetEditPastedTextureMode(SheetFullscreenLogic.SharedData shared, Input input) : base(shared)
    {
        _IsTopToolbarVisible.Value = false;
        _IsBottomToolbarVisible.Value = false;
        _IsGesturesActive.Value = false;

        var openData = new markup.create.OpenData(markup.create.OpenData.Mode.eEDIT,
            returnData => { if (OnDone != null) OnDone(returnData); },
            () => { if (OnCancel != null) OnCancel(); });
        openData.SetTexturePart(new issue.TextureInfo(input.data.texture, issue.BackgroundType.UNKNOWN), null, null, useRealResolution: true);
        MarkupEditor.Instance.Open(openData);
        Subscribe();
    }

    public override void Exit()
    {
        OnDone = null;
        OnCancel = null;
        Unsubscribe();
        MarkupEditor.Instance.Close();
    }
}
