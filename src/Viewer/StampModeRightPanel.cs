/*
 * Right-hand panel for the current marker that switches between an info panel and a lazily created
 * chat panel, with delete, copy, move and edit-markup buttons. Awake wires the panels, buttons and
 * integration flags and registers the info panel on a hotkey queue. Start then selects the info
 * panel. Refresh stores the marker, picks and refreshes a panel, sets button interactability from
 * edit and remove permissions and shows the panel, or closes it for a null marker. The chat counts
 * as visible only while both IsVisible and the local chat flag are true. Chat events are passed on
 * through this class's public events.
 */
using System;
using System.Collections.Generic;
using aux;
using info;
using input2;
using iGUI;
using ui.common;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static vim.Marker;
public class StampModeRightPanel : MonoBehaviour, IToggleConsumer
{
    [SerializeField] iGUIElement container;
    [SerializeField] iGUIElement containerHeader1;
    [SerializeField] iGUIElement containerHeader2;
    [SerializeField] Element deleteBtn;
    [SerializeField] Element copyBtn;
    [SerializeField] Element moveBtn;
    [SerializeField] Element editMarkupBtn;
    [SerializeField] ComplexToggle toggleInfoChat;
    [SerializeField] IGUIInfoStamp infoPanel;

    [SerializeField] iGUIElement markerInfoContainer;
    [SerializeField] iGUIElement markerChatContainer;
    [SerializeField] GUIMarkerChat markerChatPrefab;
    /// <summary>
    /// Backing field for chatPanel, created on first access and kept out of Unity serialization.
    /// </summary>
    [NonSerialized]
    GUIMarkerChat _markerChat;

    public iGUIElement GestureBlockerElement { get { return container; } }
    MarkerComponent issue;

    iMarkerPanel currentPanel;

    /// <summary>
    /// True whenever the chat panel is the current panel; it is combined with IsVisible in
    /// chatTotalVisibleFlags.
    /// </summary>
    EventedProperty<bool> chatVisibleLocal = new EventedProperty<bool>();
    AllTrueProps chatTotalVisibleFlags;

    /// <summary>
    /// Two flags, info mode and edit menu visible; when all are true the header containers are
    /// hidden.
    /// </summary>
    FlagsAllTrue IsInfoAndEditing = new FlagsAllTrue(2);

    public EventedProperty<bool> IsVisible = new EventedProperty<bool>();
    /// <summary>
    /// The first access instantiates the prefab under markerChatContainer. Awake touches this
    /// getter, so the chat exists from then on.
    /// </summary>
    GUIMarkerChat chatPanel
    {
        get
        {
            if (_markerChat == null)
            {
                _markerChat = Instantiate<GUIMarkerChat>(markerChatPrefab, markerChatContainer.transform, false);
            }
            return _markerChat;
        }
    }

    input2.ConsumersQueueAll queue;

    public bool Visible => IsVisible.Value;

    public event Action<GUIMarkerChat.AttachClick> OnAttachClicked;
    public event Action<GUIMarkerChat.ZenrovexAttachClick> OnZenrovexAttachClicked;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnTexturePastedInChat;
    public event Action<GUIMarkerChat.PastedTextureData, ChatMessageController.Data> OnEditTextureInChat;
    public event Action<MarkerComponent, MarkupsComment> OnMarkupsImageCommentClicked;
    /// <summary>
    /// These are assigned, not added to, by the SetHandler methods, so each holds at most the last
    /// handler given; null disables its button.
    /// </summary>
    event Action<MarkerComponent> OnMove;
    event Action<MarkerComponent> OnEditMarkup;

    void Awake()
    {
        toggleInfoChat.clickCallback += ToggleInfoChat_clickCallback;
        IsVisible.OnChanged += HandleVisibleChanged;

        chatTotalVisibleFlags = new AllTrueProps(new List<IGetEventedProperty<bool>> { IsVisible, chatVisibleLocal });
        chatPanel.Init(chatTotalVisibleFlags);

        chatPanel.OnCommentClicked += ChatPanel_OnCommentClicked;
        chatPanel.OnMarkupsImageCommentClicked += ChatPanel_OnMarkupsImageCommentClicked;
        chatPanel.OnTexturePasted += ChatPanel_OnTexturePasted;
        chatPanel.OnTextureEdit += ChatPanel_OnTextureEdit;
        chatPanel.OnAttachClicked += ChatPanel_OnAttachImageClicked;
        chatPanel.OnZenrovexAttachClicked += ChatPanel_OnZenrovexAttachClicked;

        markers2.OnMarkerCommentsAdded += HandleMarkerCommentsAdded;

        infoPanel.OnTogglingSingleEditGUI += InfoPanel_OnTogglingSingleEditGUI;
        infoPanel.OnTakePhoto += InfoPanel_OnTakePhoto;

        IsInfoAndEditing.OnChanged += IsInfoAndEditing_OnStateChanged;

        deleteBtn.clickCallback += DeleteCurrentIssue;
        copyBtn.clickCallback += CopyCurrentIssue;
        moveBtn.clickCallback += MoveBtn_clickCallback;
        editMarkupBtn.clickCallback += EditMarkup_clickCallback;
        // Integration flag changes redraw the info panel, but only while it is the current panel.
        GlobalObservers.isProcoreRFIIntegrationActive.OnChanged += (bool isActive) =>
        {
            RefreshInfoPanelIfVisible();
        };
        GlobalObservers.canOperateWithIntegrations.OnChanged += (bool canOperate) =>
        {
            RefreshInfoPanelIfVisible();
        };
        // With no handlers assigned yet, the move and edit-markup buttons start disabled.
        RefreshMoveButtonVisiblity();
        RefreshEditMarkupButtonVisiblity();

        InitHotkeys();
    }

    public void SetChatType(Markers2.eGoBackToChatModes chatType)
    {
        chatPanel.SetChatType(chatType);
    }

    bool IToggleConsumer.IsActive
    {
        get
        {
            return Visible;
        }
    }

    void InitHotkeys()
    {
        // Only the info panel is registered, so hotkey input reaches it and not the chat.
        queue = new ConsumersQueueAll("stamps panel", true);
        queue.Register((infoPanel));
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        queue.Consume(inputData);
    }

    void IConsumer.Fill(Input2Log log)
    {
        queue.Fill(log);
    }

    /// <summary>
    /// Replaces any earlier handler; passing null disables the move button.
    /// </summary>
    public void SetHandlerForMove(Action<MarkerComponent> handler)
    {
        OnMove = handler;

        RefreshMoveButtonVisiblity();
    }

    void RefreshMoveButtonVisiblity()
    {
        moveBtn.setEnabled(OnMove != null);
    }
    public void SetHandlerForEditMarkup(Action<MarkerComponent> handler)
    {
        OnEditMarkup = handler;

        RefreshEditMarkupButtonVisiblity();
    }

    void RefreshEditMarkupButtonVisiblity()
    {
        editMarkupBtn.setEnabled(OnEditMarkup != null);
    }

    bool IsInfoMode
    {
        get { return currentPanel == infoPanel; }
    }

    public void SetChatFocusAttach(IAttachId attach)
    {
        chatPanel.attachIdToSelect = attach;
    }

    public void FillInputData(ChatMessageController.Data inputData)
    {
        chatPanel.FillInputData(inputData);
    }

    void HandleVisibleChanged(bool visib)
    {
        container.enabled = visib;
    }

    /// <summary>
    /// currentPanel is still null here, so this first call always switches and sets up the
    /// containers and toggle.
    /// </summary>
    void Start()
    {
        SetCurrentPanel(infoPanel);
    }

    /// <summary>
    /// Keeps whichever panel is current and redraws it for the given marker.
    /// </summary>
    public void RefreshCurrentPanel(MarkerComponent issue)
    {
        Refresh(issue, IsInfoMode);
    }

    public void ChangeCurrentPanelToChat()
    {
        ChangeCurrentPanel(false);
    }

    public void ChangeCurrentPanelToInfo()
    {
        ChangeCurrentPanel(true);
    }

    void HandleMarkerCommentsAdded(MarkerComponent marker, List<Comment> comments)
    {
        chatPanel.HandleMarkerCommentsAdded(marker, comments);
    }

    /// <summary>
    /// If no marker is held, this goes through Refresh with null and closes the panel.
    /// </summary>
    void RefreshInfoPanelIfVisible()
    {
        if (IsInfoMode)
            RefreshCurrentPanel(issue);
    }

    /// <summary>
    /// The new panel is refreshed only when a switch actually happened and a marker is held. Unlike
    /// Refresh, button states and visibility are left unchanged.
    /// </summary>
    void ChangeCurrentPanel(bool info)
    {
        if (SetCurrentPanel(GetPanel(info)) && issue != null)
        {
            currentPanel.Refresh(issue, null);
        }
    }

    void Refresh(MarkerComponent issue, bool infoMode)
    {
        this.issue = issue;

        SetCurrentPanel(GetPanel(infoMode));

        if (issue != null)
        {
            currentPanel.Refresh(issue, null);

            // Example: a marker that allows EDIT_BODY but not REMOVE leaves move and edit-markup
            // interactable and delete not.
            moveBtn.Interactable = editMarkupBtn.Interactable = MarkersHelper.IsEnabled(OP.EDIT_BODY, issue.data);
            deleteBtn.Interactable = MarkersHelper.IsEnabled(OP.REMOVE, issue.data);

            IsVisible.Value = true;
        }
        else
        {
            Close();
        }

    }

    /// <summary>
    /// Clears the current panel but keeps it selected, so the next Refresh in the same mode does
    /// not switch panels.
    /// </summary>
    public void Close()
    {
        issue = null;
        IsVisible.Value = false;
        currentPanel.Clear();
    }

    iMarkerPanel GetPanel(bool info)
    {
        if (info) return infoPanel;
        return chatPanel;
    }

    void ToggleInfoChat_clickCallback(ComplexToggle toggle)
    {
        ChangeCurrentPanel(!IsInfoMode);
    }

    /// <summary>
    /// Returns false and does nothing when the panel is already current. Otherwise it clears the
    /// old panel, then syncs the containers, the toggle, the chat flag and the info-mode flag to
    /// the new panel and refreshes the layout.
    /// </summary>
    bool SetCurrentPanel(iMarkerPanel panel)
    {
        if (panel != currentPanel)
        {
            if (currentPanel != null)
            {
                currentPanel.Clear();
            }
            currentPanel = panel;
            markerInfoContainer.enabled = IsInfoMode;
            markerChatContainer.enabled = !IsInfoMode;
            toggleInfoChat.SetState(IsInfoMode);
            chatVisibleLocal.Value = !IsInfoMode;
            IsInfoAndEditing.Set(IsInfoAndEditingFlags._INFO_MODE_, IsInfoMode);

            container.refreshRect();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Records the statistic, switches to the chat and starts a photo capture there.
    /// </summary>
    void InfoPanel_OnTakePhoto()
    {
        Statistics.AddStat(StatActionType.PASTED_IMAGE_INFO_PANEL, null);
        ChangeCurrentPanelToChat();
        chatPanel.TakePhoto(true);
    }

    void InfoPanel_OnTogglingSingleEditGUI(bool editVisible)
    {
        IsInfoAndEditing.Set(IsInfoAndEditingFlags._VISIBLE_EDIT_MENU, editVisible);
    }

    /// <summary>
    /// Receives true only when the info panel is current and its edit menu is open.
    /// </summary>
    void IsInfoAndEditing_OnStateChanged(bool infoAndEditiong)
    {
        containerHeader1.setEnabled(!infoAndEditiong);
        containerHeader2.setEnabled(!infoAndEditiong);
    }

    void ChatPanel_OnCommentClicked(Comment cmnt)
    {
        IssueInHistory.Instance.SelectComment(issue, cmnt);
    }

    void ChatPanel_OnMarkupsImageCommentClicked(MarkupsComment cmnt)
    {
        if (OnMarkupsImageCommentClicked != null)
            OnMarkupsImageCommentClicked(issue, cmnt);
    }

    void ChatPanel_OnTexturePasted(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (OnTexturePastedInChat != null)
            OnTexturePastedInChat(data, inputData);
    }

    void ChatPanel_OnTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData)
    {
        if (OnEditTextureInChat != null)
            OnEditTextureInChat(data, inputData);
    }

    void ChatPanel_OnAttachImageClicked(GUIMarkerChat.AttachClick data)
    {
        if (OnAttachClicked != null)
            OnAttachClicked(data);
    }

    void ChatPanel_OnZenrovexAttachClicked(GUIMarkerChat.ZenrovexAttachClick data)
    {
        if (OnZenrovexAttachClicked != null)
            OnZenrovexAttachClicked(data);
    }

    /// <summary>
    /// Copies the marker's selectedData, not the component itself.
    /// </summary>
    void CopyCurrentIssue()
    {
        if (issue != null)
        {
            CopiedStamps.Instance.AddStamp(issue.selectedData);
        }
    }

    void DeleteCurrentIssue()
    {
        if (issue != null)
        {
            // The issue is captured when the button is clicked, so the issue deleted after
            // confirmation is the one that was shown then.
            var issueToDelete = issue;
            Action<bool> action = (bool ok) =>
            {
                if (ok)
                {
                    Markers2.Instance.DeleteMarkers(new List<MarkerComponent> { issueToDelete });
                }
            };

            // The delete text is formatted with a count of 1 for this single marker.
            var message = string.Format(UserText.DeleteIssues, 1);

            MessageBoxPopup.Instance.ShowConfirmation(message, action);
        }
    }

    void MoveBtn_clickCallback()
    {
        if (issue != null && OnMove != null)
        {
            OnMove(issue);
        }
    }
    void EditMarkup_clickCallback()
    {
        if (issue != null && OnEditMarkup != null)
        {
            OnEditMarkup(issue);
        }
    }
    /// <summary>
    /// Cached from Markers2.Instance on first use, which happens in Awake.
    /// </summary>
    Markers2 _markers2;
    Markers2 markers2
    {
        get
        {
            if (_markers2 == null)
            {
                _markers2 = Markers2.Instance;
            }
            return _markers2;
        }
    }
}
