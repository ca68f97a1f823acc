using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;

/// <summary>
/// Elevates issues to one new Procore RFI: the user gives its subject (the first issue's title by
/// default) and whether it stays a draft; each issue gets the Procore record of the RFI and is sent,
/// the server creates the RFI on the Procore side.
/// </summary>
public sealed class CreateNewRFIPopup : MonoBehaviour
{
    public static CreateNewRFIPopup Instance { get { return Singleton<CreateNewRFIPopup>.Instance; } }

    public const string RFIType = "rfi";

    [SerializeField] private iGUIElement holder;
    [SerializeField] private iGUITextfield subjectField;
    [SerializeField] private iGUIElement draftToggle;
    [SerializeField] private iGUIElement createButton;
    [SerializeField] private iGUIElement cancelButton;
    [SerializeField] private Color toggledColor = new Color(0.75f, 0.85f, 1f);

    private List<Marker> issues = new List<Marker>();
    private Action<bool> finalizer;

    public bool IsVisible { get { return holder != null && holder.enabled; } }

    public bool IsDraft { get; private set; }

    public string Subject
    {
        get { return subjectField != null ? subjectField.value : string.Empty; }
        set { if (subjectField != null) subjectField.setValue(value); }
    }

    private void Awake()
    {
        if (createButton != null)
            createButton.clickCallback += e => Create();
        if (cancelButton != null)
            cancelButton.clickCallback += e => Close(false);
        if (draftToggle != null)
            draftToggle.clickCallback += e => SetDraft(!IsDraft);
        if (subjectField != null)
            subjectField.valueChangeCallback += e => RefreshCreate();
        if (holder != null)
            holder.setEnabled(false);
    }

    /// <summary>A second Show while visible is ignored, so the first caller's finalizer stays.</summary>
    public void Show(List<Marker> toElevate, Action<bool> onFinish)
    {
        if (toElevate == null || IsVisible)
            return;
        issues = toElevate.FindAll(m => m != null && !ProcoreHelper.IsProcore(m));
        finalizer = onFinish;
        Subject = issues.Count > 0 ? issues[0].notNullTitle() : string.Empty;
        SetDraft(false);
        if (holder != null)
            holder.setEnabled(true);
        RefreshCreate();
    }

    public void SetDraft(bool draft)
    {
        IsDraft = draft;
        if (draftToggle != null)
            draftToggle.setBackgroundColor(draft ? toggledColor : Color.white);
    }

    private bool CanCreate()
    {
        return issues.Count > 0 && !string.IsNullOrEmpty(Subject.Trim());
    }

    private void RefreshCreate()
    {
        if (createButton != null)
            createButton.setPassive(!CanCreate());
    }

    public void Create()
    {
        if (!CanCreate())
            return;
        string subject = Subject.Trim();
        foreach (var issue in issues)
        {
            issue.procore = new Marker.Procore(new SMarker.Procore
            {
                type = RFIType,
                RFISubject = subject,
                RFIDraft = IsDraft
            });
            Marker.api.Change(issue, SMarkerOperation.Src.UI_EDIT);
        }
        Close(true);
    }

    private void Close(bool success)
    {
        bool wasVisible = IsVisible;
        if (holder != null)
            holder.setEnabled(false);
        issues = new List<Marker>();
        var current = finalizer;
        finalizer = null;
        if (wasVisible && current != null)
            current(success);
    }
}
