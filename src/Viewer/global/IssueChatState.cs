using System;

/// <summary>
/// Where the user was when opening an attachment of an issue's chat: the issue, the attachment
/// and the chat (issue tracker, 2D or 3D stamps); Restore goes back there.
/// </summary>
public class IssueChatState
{
    public Guid IssueGuid { get; private set; }
    public IAttachId Attach { get; private set; }
    public Markers2.eGoBackToChatModes Mode { get; private set; }

    private IssueChatState(Guid issueGuid, IAttachId attach, Markers2.eGoBackToChatModes mode)
    {
        IssueGuid = issueGuid;
        Attach = attach;
        Mode = mode;
    }

    public static IssueChatState Create(GUIMarkerChat.AttachClick click, Markers2.eGoBackToChatModes mode)
    {
        return new IssueChatState(click.issue.data.GUID, new VimAttachmentId(click.issue.data.GUID, click.attach.GUID), mode);
    }

    public static IssueChatState Create(GUIMarkerChat.ZenrovexAttachClick click, Markers2.eGoBackToChatModes mode)
    {
        return new IssueChatState(click.issue.data.GUID, new ZenrovexAttachmentId(click.issue.data.GUID, click.comment.GUID, click.link), mode);
    }

    /// <summary>Reopens the issue's chat at the attachment (or the chat's screen when the issue is gone).</summary>
    public void Restore()
    {
        Markers2.Instance.ToMarkerFromGallery(IssueGuid, Attach, Mode);
    }
}
