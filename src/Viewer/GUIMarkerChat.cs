using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using iGUI;
using input2;
using vim;
using AttachmentFullViewScreen = ui.screens.gallery.mvc.attachments.fullview.AttachmentFullViewScreen;

/// <summary>
/// The chat panel of an issue: the issue's comments in order (text, attachments, markup images,
/// field changes, linked documents) and the message editor below them. Sending posts the draft as
/// comments of the issue; a pasted or edited picture leaves the chat for the markup editor
/// (OnTexturePasted / OnTextureEdit) and comes back with EndEditTexture.
/// </summary>
public class GUIMarkerChat : MonoBehaviour, iMarkerPanel, IToggleConsumer
{
    public enum eChatElement
    {
        Text,
        Attachment,
        Markups,
        Diff,
        ZenrovexLink
    }

    /// <summary>
    /// A picture pasted into (or chosen for editing in) the chat of an issue. attachIndex is the
    /// draft attachment being edited, -1 for a new paste.
    /// </summary>
    public struct PastedTextureData
    {
        public MarkerComponent marker;
        public ITextureObject texture;
        public int attachIndex;

        public PastedTextureData(MarkerComponent marker, ITextureObject texture, int attachIndex = -1)
        {
            this.marker = marker;
            this.texture = texture;
            this.attachIndex = attachIndex;
        }
    }

    /// <summary>An attachment comment clicked in the chat of an issue.</summary>
    public class AttachClick
    {
        public readonly MarkerComponent issue;
        public readonly vim.Marker.BaseAttachmentComment attach;
        public readonly Markers2.eGoBackToChatModes chatMode;

        public AttachClick(MarkerComponent issue, vim.Marker.BaseAttachmentComment attach, Markers2.eGoBackToChatModes chatMode)
        {
            this.issue = issue;
            this.attach = attach;
            this.chatMode = chatMode;
        }
    }

    /// <summary>A linked document (a change comment's link) clicked in the chat of an issue.</summary>
    public class ZenrovexAttachClick
    {
        public readonly MarkerComponent issue;
        public readonly vim.Marker.DiffComment comment;
        public readonly vim.Marker.ZENROVEXLink link;
        public readonly Markers2.eGoBackToChatModes chatMode;

        public ZenrovexAttachClick(MarkerComponent issue, vim.Marker.DiffComment comment, vim.Marker.ZENROVEXLink link, Markers2.eGoBackToChatModes chatMode)
        {
            this.issue = issue;
            this.comment = comment;
            this.link = link;
            this.chatMode = chatMode;
        }
    }

    [SerializeField]
    iGUIElement container;
    [SerializeField]
    ChatMessageController messageController;

    public event Action<vim.Marker.Comment> OnCommentClicked;
    public event Action<vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked;
    public event Action<AttachClick> OnAttachClicked;
    public event Action<ZenrovexAttachClick> OnZenrovexAttachClicked;
    public event Action<PastedTextureData, ChatMessageController.Data> OnTexturePasted;
    public event Action<PastedTextureData, ChatMessageController.Data> OnTextureEdit;
    /// <summary>Raised after the shown comments changed (refresh, clear, comments added).</summary>
    public event Action OnCommentsChanged;

    /// <summary>
    /// The attachment to select on the next Refresh (from a gallery or a link); consumed by it.
    /// </summary>
    public IAttachId attachIdToSelect { get; set; }

    public MarkerComponent issue { get; private set; }
    public ClashId clash { get; private set; }
    public vim.Marker.Comment selectedComment { get; private set; }
    public Markers2.eGoBackToChatModes chatType { get; private set; }
    public bool blocked { get; private set; }

    readonly List<vim.Marker.Comment> comments = new List<vim.Marker.Comment>();
    public IList<vim.Marker.Comment> Comments { get { return comments; } }

    IGetEventedProperty<bool> visibleOnScreen;

    public bool IsVisibleOnScreen { get { return visibleOnScreen != null && visibleOnScreen.Value; } }

    bool IToggleConsumer.IsActive { get { return IsVisibleOnScreen && !blocked; } }

    /// <summary>
    /// visibleOnScreen tells when the chat is really seen; the comments are marked read then.
    /// </summary>
    public void Init(IGetEventedProperty<bool> visibleOnScreen)
    {
        this.visibleOnScreen = visibleOnScreen;
        visibleOnScreen.OnChanged += HandleVisibleOnScreenChanged;

        if (messageController != null)
        {
            messageController.OnSend += Send;
            messageController.OnTexturePasted += HandleTexturePasted;
            messageController.OnTextureEditPressed += HandleTextureEditPressed;
            messageController.OnNeedAttachZENROVEXLinks += HandleNeedAttachZenrovexLinks;
        }
    }

    public void SetChatType(Markers2.eGoBackToChatModes chatType)
    {
        this.chatType = chatType;
    }

    public void Refresh(MarkerComponent comp, ClashId clash)
    {
        bool otherIssue = issue != comp;
        issue = comp;
        this.clash = clash;
        if (otherIssue && messageController != null)
        {
            messageController.Clear(true);
        }

        comments.Clear();
        if (comp != null && comp.data != null && comp.data.Comments != null)
        {
            comments.AddRange(comp.data.Comments);
        }
        comments.Sort((a, b) => a.Created.CompareTo(b.Created));

        selectedComment = null;
        if (attachIdToSelect != null && comp != null)
        {
            if (attachIdToSelect.isThisIssue(comp.data))
            {
                selectedComment = comments.FirstOrDefault(c => IsSelectedAttach(c, attachIdToSelect));
            }
            attachIdToSelect = null;
        }

        MarkReadIfSeen();
        CommentsChanged();
    }

    public void Clear()
    {
        issue = null;
        clash = null;
        selectedComment = null;
        comments.Clear();
        if (messageController != null)
        {
            messageController.Clear(true);
        }
        CommentsChanged();
    }

    /// <summary>Puts a draft (text and attachments) back into the editor.</summary>
    public void FillInputData(ChatMessageController.Data inputData)
    {
        if (messageController == null)
            return;
        messageController.Clear(false);
        messageController.SetText(inputData.text ?? string.Empty);
        if (inputData.attaches != null)
        {
            foreach (var attach in inputData.attaches)
            {
                messageController.AddAttach(attach);
            }
        }
        messageController.SetFocusOnText();
    }

    /// <summary>Back from the markup editor: the draft with the edited picture returns.</summary>
    public void EndEditTexture(ChatMessageController.Data inputData)
    {
        FillInputData(inputData);
    }

    public void HandleMarkerCommentsAdded(MarkerComponent marker, List<vim.Marker.Comment> added)
    {
        if (marker == null || marker != issue || added == null)
            return;
        foreach (var comment in added)
        {
            if (!comments.Contains(comment))
                comments.Add(comment);
        }
        comments.Sort((a, b) => a.Created.CompareTo(b.Created));
        MarkReadIfSeen();
        CommentsChanged();
    }

    /// <summary>While blocked (an edit elsewhere is open) the editor takes no input.</summary>
    public void ToggleBlock(bool block)
    {
        blocked = block;
        if (container != null)
        {
            container.setEnabled(!block);
        }
        if (block && messageController != null)
        {
            messageController.UnfocusText();
        }
    }

    public void TakePhoto(bool autoSend)
    {
        if (messageController != null)
            messageController.TakePhoto(autoSend);
    }

    /// <summary>
    /// A chat element was clicked: markup images and attachments open their viewers, other
    /// comments are reported as they are.
    /// </summary>
    public void ClickComment(vim.Marker.Comment comment)
    {
        if (comment == null)
            return;
        selectedComment = comment;
        var markups = comment as vim.Marker.MarkupsComment;
        if (markups != null)
        {
            if (OnMarkupsImageCommentClicked != null)
                OnMarkupsImageCommentClicked(markups);
            return;
        }
        var attach = comment as vim.Marker.BaseAttachmentComment;
        if (attach != null)
        {
            if (OnAttachClicked != null)
                OnAttachClicked(new AttachClick(issue, attach, chatType));
            return;
        }
        if (OnCommentClicked != null)
            OnCommentClicked(comment);
    }

    public void ClickZenrovexLink(vim.Marker.DiffComment comment, vim.Marker.ZENROVEXLink link)
    {
        if (OnZenrovexAttachClicked != null)
            OnZenrovexAttachClicked(new ZenrovexAttachClick(issue, comment, link, chatType));
    }

    public static eChatElement GetElementType(vim.Marker.Comment comment)
    {
        if (comment is vim.Marker.MarkupsComment) return eChatElement.Markups;
        if (comment is vim.Marker.BaseAttachmentComment) return eChatElement.Attachment;
        var diff = comment as vim.Marker.DiffComment;
        if (diff != null)
        {
            return (diff.Fields & vim.Marker.Field.ZENROVEXLinks) != 0 ? eChatElement.ZenrovexLink : eChatElement.Diff;
        }
        return eChatElement.Text;
    }

    /// <summary>
    /// Pictures open in the embedded full view (back to the chat the click came from), other files
    /// are downloaded and handed to the system's viewer.
    /// </summary>
    public static void ShowAttachmentInEmbeddedOrExternalViewer(AttachClick click, IssueChatState state)
    {
        if (click == null || click.attach == null)
            return;
        var attachment = click.attach as vim.Marker.AttachmentComment;
        bool isImage = !string.IsNullOrEmpty(click.attach.MimeType) && click.attach.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        if (attachment != null && isImage)
        {
            Singleton<AttachmentFullViewScreen>.Instance.OpenAttachmentAndSetGoToMarkerState(attachment, ToFullViewMode(click.chatMode));
        }
        else if (attachment != null)
        {
            LoadingPopupController.Instance.Load(attachment);
        }
    }

    public static void ShowZenrovexAttachmentInEmbeddedOrExternalViewer(ZenrovexAttachClick click, IssueChatState state)
    {
        if (click == null || click.link == null)
            return;
        LoadingPopupController.Instance.Load(click.link);
    }

    static AttachmentFullViewScreen.eGoBackToChatModes ToFullViewMode(Markers2.eGoBackToChatModes mode)
    {
        switch (mode)
        {
            case Markers2.eGoBackToChatModes.Stamps2D: return AttachmentFullViewScreen.eGoBackToChatModes.StampsMarkup2D;
            case Markers2.eGoBackToChatModes.Stamps3D: return AttachmentFullViewScreen.eGoBackToChatModes.Stamps3D;
            default: return AttachmentFullViewScreen.eGoBackToChatModes.IssueTrackerMarkup;
        }
    }

    static bool IsSelectedAttach(vim.Marker.Comment comment, IAttachId attachId)
    {
        var attach = comment as vim.Marker.BaseAttachmentComment;
        if (attach != null)
            return attachId.isThisMsg(attach);
        var diff = comment as vim.Marker.DiffComment;
        if (diff != null && diff.New != null && diff.New.zenrovex_links != null)
            return diff.New.zenrovex_links.items.Any(link => attachId.isThisMsg(diff, link));
        return false;
    }

    /// <summary>The draft becomes comments of the issue: its text, then its attachments.</summary>
    void Send()
    {
        if (issue == null || blocked || messageController == null)
            return;
        var data = messageController.GetCurrentData();
        var toSend = new List<vim.Marker.Comment>();
        if (!string.IsNullOrEmpty(data.text) && data.text.Trim().Length > 0)
        {
            toSend.Add(new vim.Marker.TextComment(Singleton<services.AccountController>.Instance.UserEmail, data.text.Trim()));
        }
        if (data.attaches != null)
        {
            toSend.AddRange(data.attaches.Where(a => a != null && a.attach != null).Select(a => (vim.Marker.Comment)a.attach));
        }
        if (toSend.Count == 0)
            return;
        Singleton<Markers2>.Instance.Send(issue.data, toSend);
        messageController.Clear(false);
    }

    void HandleTexturePasted(Texture2D texture)
    {
        if (issue == null || OnTexturePasted == null)
        {
            aux.TextureHelper.DestroyTexture(texture);
            return;
        }
        OnTexturePasted(new PastedTextureData(issue, new LocalTexture(texture)), messageController.GetCurrentData());
    }

    void HandleTextureEditPressed(Texture2D texture, int attachIndex)
    {
        if (issue == null || OnTextureEdit == null)
            return;
        var data = messageController.GetCurrentData();
        data.editedTextureIndex = attachIndex;
        OnTextureEdit(new PastedTextureData(issue, new LocalTexture(texture), attachIndex), data);
    }

    void HandleNeedAttachZenrovexLinks()
    {
        if (issue != null)
            Singleton<Markers2>.Instance.UserRequestedMarkerZENROVEXLinksAttach(issue, chatType, null);
    }

    void HandleVisibleOnScreenChanged(bool visible)
    {
        MarkReadIfSeen();
    }

    void MarkReadIfSeen()
    {
        if (issue != null && IsVisibleOnScreen)
            Singleton<Markers2>.Instance.ReadComments(issue);
    }

    void CommentsChanged()
    {
        if (OnCommentsChanged != null)
            OnCommentsChanged();
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        // The editor reads its keys itself (ChatMessageController); the chat only takes part in the
        // queue so the hotkeys behind it stay off while it is active.
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("GUIMarkerChat" + (blocked ? " (blocked)" : string.Empty));
    }
}
