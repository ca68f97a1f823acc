/*
 * Shows one stamp issue's fields from a MarkerComponent's data and tracks whether single-issue
 * editing is on. The edit button flips that state through ToggleEdit, which raises
 * OnTogglingSingleEditGUI only on a real change. Moving to another issue or clearing turns editing
 * off first, so listeners learn that editing ended before the panel shows other data. SetText and
 * the button checks skip any label or button left unassigned.
 */
using System;
using input2;
using UnityEngine;
using vim;

/// <summary>
/// The info panel of a stamp issue in the stamps screens: the stamp's abbreviation on its colour and
/// the issue's title, status, priority, assignee and deadline. Its edit button opens the single
/// issue editing (OnTogglingSingleEditGUI), its photo button asks for a picture for the chat
/// (OnTakePhoto).
/// </summary>
public class IGUIInfoStamp : MonoBehaviour, iMarkerPanel, IConsumer
{
    [SerializeField] ui.common.Element stampLabel;
    [SerializeField] ui.common.Element titleLabel;
    [SerializeField] ui.common.Element statusLabel;
    [SerializeField] ui.common.Element priorityLabel;
    [SerializeField] ui.common.Element assigneeLabel;
    [SerializeField] ui.common.Element deadlineLabel;
    [SerializeField] ui.common.ToggleButton editButton;
    [SerializeField] ui.common.Element photoButton;

    public event Action<bool> OnTogglingSingleEditGUI;
    public event Action OnTakePhoto;

    public MarkerComponent issue { get; private set; }
    public bool IsEditing { get; private set; }

    void Awake()
    {
        if (editButton != null)
            editButton.clickCallback += () => ToggleEdit(!IsEditing);
        if (photoButton != null)
            photoButton.clickCallback += () => { if (OnTakePhoto != null) OnTakePhoto(); };
    }

    public void Refresh(MarkerComponent comp, ClashId clash)
    {
        // Switching to another component ends editing of the previous one. Refreshing the same
        // component keeps the current edit state.
        if (comp != issue)
            ToggleEdit(false);
        issue = comp;
        // A null component or one without data empties the panel. Clear also sets issue back to
        // null, so issue ends as null even when comp itself was not null.
        if (comp == null || comp.data == null)
        {
            Clear();
            return;
        }
        var data = comp.data;
        if (stampLabel != null)
        {
            stampLabel.Title = data.StampAbbr ?? string.Empty;
            stampLabel.backgroundColor = StampsHelper.GetStampColor(data);
        }
        SetText(titleLabel, data.Title);
        MarkersHelper.Status status;
        // Known statuses show their localized text. Any other value falls back to its ToString
        // text.
        SetText(statusLabel, MarkersHelper.statuses.TryGetValue(data.Status, out status) ? aux.UserText.GetLocalizedString(status.text) : data.Status.ToString());
        IssuePriorityData priority;
        SetText(priorityLabel, MarkersHelper.priorities.TryGetValue(data.Priority, out priority) ? aux.UserText.GetLocalizedString(priority.localizationKey) : data.Priority.ToString());
        SetText(assigneeLabel, data.Assigned);
        // The "no deadline" value shows as empty. Any other date is converted to local time and
        // shown as a short date.
        SetText(deadlineLabel, MarkersHelper.IsDeadlineNone(data.Deadline) ? string.Empty : data.Deadline.ToLocalTime().ToShortDateString());
        if (editButton != null)
            editButton.Interactable = MarkersHelper.IsEnabled(Marker.OP.EDIT_BODY, data);
    }

    public void Clear()
    {
        ToggleEdit(false);
        issue = null;
        SetText(stampLabel, string.Empty);
        SetText(titleLabel, string.Empty);
        SetText(statusLabel, string.Empty);
        SetText(priorityLabel, string.Empty);
        SetText(assigneeLabel, string.Empty);
        SetText(deadlineLabel, string.Empty);
    }

    public void ToggleEdit(bool edit)
    {
        // Repeating the current state does nothing, so Refresh and Clear can call
        // ToggleEdit(false) freely without raising the event.
        if (IsEditing == edit)
            return;
        IsEditing = edit;
        if (editButton != null)
            editButton.SetState(edit);
        if (OnTogglingSingleEditGUI != null)
            OnTogglingSingleEditGUI(edit);
    }

    static void SetText(ui.common.Element label, string text)
    {
        if (label != null)
            label.Title = text ?? string.Empty;
    }

    void IConsumer.Consume(IReusableData inputData)
    {
        // The panel has no hotkeys of its own.
    }

    void IConsumer.Fill(Input2Log log)
    {
        // The input log names the panel and notes when editing is on.
        log.Add("IGUIInfoStamp" + (IsEditing ? " (editing)" : string.Empty));
    }
}
