/*
 * Drives the chat message composer. Awake wires the MarkerMessageContent and attachment-menu
 * events. Chosen files, camera photos, panoramas and clipboard images become AttachmentComment
 * attachments, and send, paste, edit and height changes are reported to listeners through events.
 * Paste and edit add no attachment themselves: they decode a Texture2D and hand it to the
 * OnTexturePasted or OnTextureEditPressed subscribers together with the attachment index. Message
 * height is clamped by maxHeightContainer, which must be set through SetMaxHeightContainer; until
 * then RefreshMessageMaxHeight returns at once and the polling coroutine waits.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using System.Collections;
using ralveto;
using System.IO;
using vim;
using amazon.lib;
using ui.common;
using @async;

[RequireComponent(typeof(iGUIElement))]
public class ChatMessageController : MonoBehaviour
{
    /// <summary>
    /// Bundles the marker, the texture as pasted, the edited screenshot returned by the markup
    /// editor, and the message data captured when the paste happened.
    /// </summary>
    public class PasteFinishTextureData
    {
        public MarkerComponent issue;
        public ITextureObject originalPastedTexture;
        public ITextureObject editedPastedTexture;
        public Data inputData;

        public PasteFinishTextureData()
        { }

        public PasteFinishTextureData(GUIMarkerChat.PastedTextureData pasteData, Data inputData, markup.create.ReturnData returnData)
        {
            issue = pasteData.marker;
            originalPastedTexture = pasteData.texture;
            editedPastedTexture = returnData.screenShotTexture;
            this.inputData = inputData;
        }
    }

    /// <summary>
    /// Snapshot of the composer state: the attachment envelopes and the text. editedTextureIndex is
    /// set by callers.
    /// </summary>
    public struct Data
    {
        public List<MarkerMessageContent.Attach> attaches;
        public string text;

        public Data(List<MarkerMessageContent.Attach> attaches, string text)
        {
            this.attaches = attaches;
            this.text = text;
            // A struct constructor must assign every field, so the index is set to 0 here.
            editedTextureIndex = 0;
        }

        public int editedTextureIndex;
    }

    public event Action<Texture2D> OnTexturePasted;
    public event Action<Texture2D, int> OnTextureEditPressed;
    public event Action OnSend;
    public event Action OnNeedAttachZENROVEXLinks;
    public event Action OnHeightChanged;

    [SerializeField]
    public iGUIElement container;
    [SerializeField]
    private iGUIElement message;
    [SerializeField]
    private MarkerMessageContent content;
    [SerializeField]
    private Element sendButton;
    [SerializeField]
    private AttachmentsMenuController attachmentsController;

    private iGUIElement maxHeightContainer;

    /// <summary>
    /// Fixed paddings above and below the text area, added to content.areaHeight in
    /// RefreshMessageMaxHeight.
    /// </summary>
    private float top = 9;
    private float bottom = 48;

    private void Awake()
    {
        // Replaces any serialized value with the iGUIElement on this object, which
        // RequireComponent guarantees.
        container = GetComponent<iGUIElement>();

        content.OnContentRepositioned += HandleContentRepositioned;
        content.OnEnterPressed += OnSendClick;

        content.OnEditButtonPressed += EditButtonPressed;

        attachmentsController.OnFilesClicked += GetAttachment;
        // The plain photo entry never sends automatically.
        attachmentsController.OnPhotoClicked += () => TakePhoto(false);
        attachmentsController.OnPhoto360Clicked += GetPanoramaAttachment;
        attachmentsController.OnDocsClicked += GetZENROVEXDocsAttachments;
        sendButton.clickCallback += OnSendClick;

    }

    private void Update()
    {
        // Only left Ctrl+V is handled, and only while the text is focused and the container is
        // visible. The image arrives later through the OnGetClipboardImage callback.
        if (content.isTextFocused() && Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.V) && iGUIHelper.IsVisible(container))
        {
            PlatformHelper.RequestClipboardGetImage(OnGetClipboardImage);
        }
    }

    private void Start()
    {
        attachmentsController.Initialize();
        // Starts the endless poll that refreshes the height when maxHeightContainer moves.
        StartCoroutine(CheckIfKeyboardIsOut());
    }

    public bool isTextFocused()
    {
        return content.isTextFocused();
    }

    public void SetMaxHeightContainer(iGUIElement elem)
    {
        this.maxHeightContainer = elem;
    }

    public void TakePhoto(bool autoSend, bool markAsPanorama = false, bool useCamera = true)
    {
        Action<bool, Texture2D> cmndDelegate = (bool r, Texture2D tex) =>
        {
            AddScreenShot(r, tex, autoSend, markAsPanorama);
        };

        aux.Singleton<PhotoTaker>.Instance.TakePhoto(cmndDelegate, useCamera);
    }

    public void AddAttach(MarkerMessageContent.Attach attach)
    {
        content.AddAttach(attach);
    }

    public Data GetCurrentData()
    {
        // Builds a new list of the envelopes from the current content attachments, with the
        // current text.
        return new Data(content.attaches.ConvertAll(cv => cv.attachEnvelope), content.GetText());
    }

    public void Clear(bool disposeData)
    {
        content.Clear(disposeData);
    }

    public string GetText()
    {
        return content.GetText();
    }

    public void SetText(string text)
    {
        content.SetText(text);
    }

    public void SetFocusOnText()
    {
        StartCoroutine(SetFocusOnTextRoutine());
    }

    public void UnfocusText()
    {
        StartCoroutine(UnfocusTextRoutine());
    }

    private void HandleContentRepositioned()
    {
        RefreshMessageMaxHeight(true);
    }

    /// <summary>
    /// The limit is the part of maxHeightContainer below y = 0. For example, y = -20 and height 300
    /// gives ceil(-20 + 300 - 0) = 280, while y = 100 and height 300 gives 300. With areaHeight 100
    /// the wanted height is 9 + 100 + 48 = 157, and min(157, 280) = 157.
    /// </summary>
    public void RefreshMessageMaxHeight(bool forceRefresh = false)
    {
        if (maxHeightContainer == null)
        {
            return;
        }
        var maxRect = maxHeightContainer.getAbsoluteRectNonScaled();
        int maxHeight = Mathf.CeilToInt(maxRect.y + maxRect.height - Mathf.Max(maxRect.y, 0));

        float finalHeight = Mathf.Min(top + content.areaHeight + bottom, maxHeight);

        // The height is resized and OnHeightChanged is raised only when the height really differs,
        // unless forced. Content repositioning always forces.
        if (forceRefresh || !Mathf.Approximately(message.rect.height, finalHeight))
        {
            message.setHeight(finalHeight);
            message.container.refreshRect();

            if (OnHeightChanged != null)
            {
                OnHeightChanged();
            }
        }
    }

    /// <summary>
    /// Checks every 5 seconds until a container is assigned, then every second compares its Y. Any
    /// movement triggers a non-forced refresh.
    /// </summary>
    IEnumerator CheckIfKeyboardIsOut()
    {
        while (maxHeightContainer == null)
        {
            yield return new WaitForSeconds(5.0f);
        }

        float lastContainerY = maxHeightContainer.getAbsoluteRectNonScaled().y;

        while (true)
        {
            float containerY = maxHeightContainer.getAbsoluteRectNonScaled().y;
            if (!Mathf.Approximately(lastContainerY, containerY))
            {
                lastContainerY = containerY;
                RefreshMessageMaxHeight(false);
            }
            yield return new WaitForSeconds(1.0f);
        }
    }

    private void GetAttachment()
    {
        Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddAttachment, AttachPictureWindow.FilterMode.ISSUE_COMMENT_ATTACH);
    }

    private void GetZENROVEXDocsAttachments()
    {
        OnNeedAttachZENROVEXLinks?.Invoke();
    }

    private void AddAttachment(bool result, string path)
    {
        if (!result || string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            // && binds tighter than ||, so picture handling is tried first. If AddPicture returns
            // false, AddFile is still tried when the extension is also in SupportedFiles.
            bool suc = IsPicture(path) && AddPicture(path)
                || IsFile(path) && AddFile(path);
            if (!suc)
            {
                Debug.LogError("could not add attachment: " + path);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private void GetPanoramaAttachment()
    {
        //take photo if platform is Android/IOS
        if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
        {
            TakePhoto(false, true, false);
            return;
        }

        //otherwise attach
        Singleton<AttachPictureWindow>.Instance.BeginInvoke(AddPanoramaAttachment, AttachPictureWindow.FilterMode.PICTURE);
    }

    private void AddPanoramaAttachment(bool result, string path)
    {
        if (!result || string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            // Panoramas accept picture extensions only and mark the attachment as 360.
            if (!(IsPicture(path) && AddPicture(path, true)))
            {
                Debug.LogError("could not add attachment: " + path);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private bool IsPicture(string path)
    {
        // Path.GetExtension keeps the leading dot. The lowercased result must equal an entry's ext
        // exactly.
        string extension = Path.GetExtension(path).ToLower();
        return SerializedDataHolder.SupportedImageFiles.Exists(extData => extData.ext == extension);
    }

    private bool IsFile(string path)
    {
        string extension = Path.GetExtension(path).ToLower();
        return SerializedDataHolder.SupportedFiles.Exists(extData => extData.ext == extension);
    }

    private void OnGetClipboardImage(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            Debug.LogError("bytes null or empty");
            return;
        }

        Debug.LogWarning("bytes from clipboard " + bytes.Length);

        Texture2D texture = TextureHelper.CreateFromBytes(bytes, "OnGetClipboardImage", false, false, false, UnityEngine.FilterMode.Bilinear, TextureWrapMode.Repeat);

        PastePicture(texture);
    }

    private void PastePicture(Texture2D texture)
    {
        // A zero-size texture is destroyed here. Otherwise the texture is handed to the
        // OnTexturePasted subscribers.
        if (texture.height == 0 || texture.width == 0)
        {
            texture.DestroyTexture();
            return;
        }

        if (OnTexturePasted != null)
		{
            OnTexturePasted(texture);

        }
    }

    private bool AddPicture(string path, bool is360 = false)
    {
        Texture2D texture = TextureOperations.LoadTexture(path, false);
        if (texture.height == 0 || texture.width == 0)
        {
            texture.DestroyTexture();
            return false;
        }

        // A texture larger than 4096 in either dimension is replaced by a fitted copy. The
        // original is destroyed only when a different object came back, so one texture is never
        // destroyed twice.
        Texture2D loadedTexture = TextureOperations.FitTextureIfLarger(texture, 4096, 4096);
        if(loadedTexture!=texture)
        {
            texture.DestroyTexture();
        }

        if(loadedTexture.height == 0 || loadedTexture.width == 0)
        {
            loadedTexture.DestroyTexture();
            return false;
        }

        var snapshot = new SnapshotAndPreview(loadedTexture, true, true);

        // The limit is checked against the encoded snapshot bytes, not the pixel count.
        if (snapshot.Snapshot.Length > Web.MAX_UPLOAD_SIZE)
        {
            TextureOperations.ShowAttachmentTooLargeMsg();
            return false;
        }

        MemoryStream dataStream = new MemoryStream(snapshot.Snapshot);
        MemoryStream previewStream = new MemoryStream(snapshot.Preview);
        // Pictures and camera photos use the same Mime entry.
        string mime = vim.Marker.BaseAttachmentComment.Mime[1];
        var vimAttachmentComment =
                new vim.Marker.AttachmentComment(
                        Singleton<services.AccountController>.Instance.UserEmail,
                        mime,
                        dataStream.Length,
                        Path.GetFileName(path),
                        dataStream,
                        previewStream,
                        is360);

        content.AddAttach(new MarkerMessageContent.Attach(vimAttachmentComment, MarkerMessageContent.eAttachType.IMG));

        return true;
    }

    private bool AddFile(string path)
    {
        // The whole file is read into memory before the size check. The attachment has no preview
        // stream and is typed PDF for every supported non-picture file.
        string mime = ralveto.Utils.MimeTypeFromExtension(Path.GetExtension(path).ToLower());
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length > Web.MAX_UPLOAD_SIZE)
        {
            TextureOperations.ShowAttachmentTooLargeMsg();
            return false;
        }

        MemoryStream dataStream = new System.IO.MemoryStream(bytes);
        var vimAttachmentComment =
                new vim.Marker.AttachmentComment(
                        Singleton<services.AccountController>.Instance.UserEmail,
                        mime,
                        dataStream.Length,
                        Path.GetFileName(path),
                        dataStream,
                        null,
                        false);

        content.AddAttach(new MarkerMessageContent.Attach(vimAttachmentComment, MarkerMessageContent.eAttachType.PDF));

        return true;
    }

    private void AddScreenShot(bool result, Texture2D texture, bool autoSend, bool is360)
    {
        // On a failed or empty capture, any texture received is destroyed and nothing is attached.
        if (!result || texture == null || texture.height == 0 || texture.width == 0)
        {
            if (texture != null)
            {
                texture.DestroyTexture();
            }
            return;
        }

        try
        {
            var snapshot = new SnapshotAndPreview(texture, true, true);

            if (snapshot.Snapshot.Length > Web.MAX_UPLOAD_SIZE)
            {
                TextureOperations.ShowAttachmentTooLargeMsg();
                return;
            }

            MemoryStream dataStream = new MemoryStream(snapshot.Snapshot);
            MemoryStream previewStream = new MemoryStream(snapshot.Preview);
            string mime = vim.Marker.BaseAttachmentComment.Mime[1];
            string userEmail = Singleton<services.AccountController>.Instance.UserEmail;
            // Colons are replaced by dots, so the name comes out as "photo dd.MM.yyyy
            // HH.mm.ss.jpg" with no colon in it.
            string date = ((System.DateTime.Now).ToString("dd.MM.yyyy HH:mm:ss")).Replace(':', '.');
            string fileName = string.Format("photo {0}.jpg", date);
            var vimAttachmentComment =
                    new vim.Marker.AttachmentComment(
                            userEmail,
                            mime,
                            dataStream.Length,
                            fileName,
                            dataStream,
                            previewStream,
                            is360);

            content.AddAttach(new MarkerMessageContent.Attach(vimAttachmentComment, MarkerMessageContent.eAttachType.PHOTO));

            if (autoSend)
            {
                // Sends right after the attachment is added, through the same path as the send
                // button and the Enter key.
                OnSendClick();
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private void EditButtonPressed(MarkerMessageContent.Attach attachEnvelope)
    {
        // Only image and photo attachments can be edited; other types are ignored.
        if (attachEnvelope.type == MarkerMessageContent.eAttachType.IMG || attachEnvelope.type == MarkerMessageContent.eAttachType.PHOTO)
        {
            ShowWarningWindow(attachEnvelope);
        }
    }

    private void ShowWarningWindow(MarkerMessageContent.Attach attachEnvelope)
    {
        // When the warning is turned off, the editor opens at once. In the popup, the first choice
        // turns the warning off and edits, the second edits, and the third does nothing.
        if (!aux.Singleton<SettingsService>.Instance.CurrentSettings.ShowMessageAboutChatAttachImageEdition)
        {
            EditImage(attachEnvelope);
            return;
        }

        string text = aux.UserText.ChatAttachWarningAboutResolution;

        InterruptionViewParams showParams = new InterruptionViewParams()
        {
            iconType = IconTypeEnum.Warning,
            DecisionTitle1 = aux.UserText.ChatAttachWarningDontRemind,
            DecisionReaction1 = delegate
            {
                aux.Singleton<SettingsService>.Instance.CurrentSettings.ShowMessageAboutChatAttachImageEdition = false;
                EditImage(attachEnvelope);
            },
            DecisionTitle2 = aux.UserText.ChatAttachWarningProceed,
            DecisionReaction2 = delegate
            {
                EditImage(attachEnvelope);
            },
            DecisionTitle3 = aux.UserText.Cancel,
            DecisionReaction3 = delegate
            {
            }
        };

        MessageBoxPopup.Instance.ShowMessage(text, showParams);

    }

    private void EditImage(MarkerMessageContent.Attach attachEnvelope)
    {
        // The index is looked up by reference identity in content.attaches and passed on with the
        // texture, so listeners know which attachment was edited.
        int firstIndex = content.attaches.FindIndex(a => object.ReferenceEquals(a.attachEnvelope, attachEnvelope));
        if (firstIndex == -1)
        {
            Debug.LogError("Can't get index");
            return;
        }
        
        //read content
        Stream contentStream = attachEnvelope.attach.Data_original;
        if (contentStream == null || !contentStream.CanRead)
        {
            Debug.LogError("Can't read stream");
            return;
        }

        byte[] bytes = new byte[contentStream.Length];
        // Rewinds first, so the stream is read from the start even if it was read before.
        contentStream.Position = 0;
        contentStream.Read(bytes, 0, bytes.Length);

        if (bytes == null || bytes.Length == 0)
        {
            Debug.LogError("bytes null or empty");
            return;
        }
        Texture2D texture = TextureHelper.CreateFromBytes(bytes, "EditImage", false, false, false, UnityEngine.FilterMode.Bilinear, TextureWrapMode.Repeat);
        if (texture.height == 0 || texture.width == 0)
        {
            texture.DestroyTexture();
            return;
        }

        if (OnTextureEditPressed != null)
        {
            OnTextureEditPressed( texture, firstIndex);
        }
    }

    private void OnSendClick()
    {
        if (OnSend != null)
        {
            OnSend();
        }
    }

    private IEnumerator SetFocusOnTextRoutine()
    {
        yield return new WaitForSeconds(0);
        content.SetFocusOnText();
    }

    private IEnumerator UnfocusTextRoutine()
    {
        yield return new WaitForSeconds(0);
        content.UnfocusText();
        yield return new WaitForSeconds(0);
        content.SetText(string.Empty);
    }
}
