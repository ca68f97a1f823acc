/*
 * Shows one attachment of a message being composed, as a row with the file name plus delete and
 * edit buttons. Clicks on those buttons are forwarded as events to the owner. Dispose releases the
 * attachment's original and small data when present and then clears the envelope.
 * DisableEditButton uses the container looked up in Awake, so it works only after Awake has run.
 */
using iGUI;
using UnityEngine;
using static vim.Marker;

public class MarkerMessageAttach : MonoBehaviour
{
    [SerializeField]
    iGUILabel label;
    [SerializeField]
    iGUIElementController deleteButton;
    [SerializeField]
    iGUIElementController editButton;

    iGUIContainer editButtonContainer;

    public MarkerMessageContent.Attach attachEnvelope { get; private set; }

    public event System.Action deleteClicked;
    public event System.Action editClicked;

    public void Init(MarkerMessageContent.Attach attachEnvelope)
    {
        this.attachEnvelope = attachEnvelope;

        SetText(attachEnvelope.attach.Filename);
    }

    void Awake()
    {
        deleteButton.clickCallback2 += OnDeleteClicked;
        editButton.clickCallback2 += OnEditClicked;

        editButtonContainer = editButton.GetComponent<iGUIContainer>();
    }

    void OnDeleteClicked()
    {
        deleteClicked?.Invoke();
    }

    void OnEditClicked()
    {
        editClicked?.Invoke();
    }

    void SetText(string text)
    {
        label.label.text = text;
    }

    public void Dispose()
    {
        if (attachEnvelope.attach.Data_original != null)
            attachEnvelope.attach.Data_original.Dispose();
        if (attachEnvelope.attach.Data_small != null)
            attachEnvelope.attach.Data_small.Dispose();

        attachEnvelope = null;
    }

    public void DisableEditButton()
    {
        editButtonContainer.enabled = false;
    }
}
