using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using vim;

/// <summary>
/// Elevates issues to one new Procore RFI: the user gives its subject (the first issue's title by
/// default, also its question); the server creates the RFI from the uploaded issues
/// (MarkerAPI.RequestProcoreCreate) and gives each issue its Procore record.
/// </summary>
public sealed class CreateNewRFIPopup : MonoBehaviour
{
    public static CreateNewRFIPopup Instance { get { return Singleton<CreateNewRFIPopup>.Instance; } }

    [SerializeField] private iGUIElement holder;
    [SerializeField] private iGUITextfield subjectField;
    [SerializeField] private iGUIElement createButton;
    [SerializeField] private iGUIElement cancelButton;

    private List<Marker> issues = new List<Marker>();
    private Action<bool> finalizer;

    public bool IsVisible { get { return holder != null && holder.enabled; } }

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
        if (holder != null)
            holder.setEnabled(true);
        RefreshCreate();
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
        Marker.api.RequestProcoreCreate(subject, subject, null, issues, null, (res, link) => Close(res.IsOk));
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
