using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The markup editor session: opened with an OpenData (create or edit an issue, over an image and/or
/// a sheet), it keeps the markups being edited, the issue position and the title, and ends with Done
/// (the OpenData's onDone gets the ReturnData) or Cancel (its onCancel). Close ends the session
/// without calling either (the caller left). Its panel follows Visible.
/// </summary>
public class MarkupEditor
{
    public static MarkupEditor Instance { get { return aux.LSingleton<MarkupEditor>.Instance; } }

    readonly EventedProperty<bool> visible = new EventedProperty<bool>(false);
    readonly EventedProperty<bool> editingOverSheet = new EventedProperty<bool>(false);

    markup.create.OpenData current;
    readonly List<markup.IRawData> markupsOverSheet = new List<markup.IRawData>();
    readonly List<markup.IRawData> markupsOverImage = new List<markup.IRawData>();
    markup.create.DataWithChange<Vector3>? position3D;
    markup.create.DataWithChange<Vector2>? position2D;
    issue.TextureInfo? newTexture;
    string title = "";

    /// <summary>Raised when the editor opens or closes.</summary>
    public event Action OnVisibilityChanged;

    protected MarkupEditor()
    {
        Halftone2dVisibleFlags = new AllTrueProps(visible, editingOverSheet);
    }

    public bool Visible { get { return visible.Value; } }
    public IGetEventedProperty<bool> VisibleProp { get { return visible; } }

    /// <summary>True while the editor works over a sheet without an image (the sheet halftone toggle may show).</summary>
    public IGetEventedProperty<bool> Halftone2dVisibleFlags { get; private set; }

    public markup.create.OpenData Current { get { return current; } }
    public IList<markup.IRawData> MarkupsOverSheet { get { return markupsOverSheet; } }
    public IList<markup.IRawData> MarkupsOverImage { get { return markupsOverImage; } }
    public bool IsPositioning { get; private set; }

    public string Title
    {
        get { return title; }
        set { title = value ?? ""; }
    }

    public void Open(markup.create.OpenData data)
    {
        if (data == null)
            return;
        Reset();
        current = data;
        if (data.sheetMarkups != null)
            markupsOverSheet.AddRange(data.sheetMarkups);
        markupsOverImage.AddRange(data.UnpackTextureMarkups());
        if (data.issueWrapper != null && data.issueWrapper.issueData != null)
            title = data.issueWrapper.issueData.Title ?? "";
        IsPositioning = data.enterSetPositionMode && data.enabledPositioning != markup.create.OpenData.PositionMode.None;
        editingOverSheet.Value = data.HasSheetPart && !data.HasTexturePart;
        SetVisible(true);
    }

    /// <summary>Ends the session without telling the opener.</summary>
    public void Close()
    {
        Reset();
        SetVisible(false);
    }

    public void AddMarkup(markup.IRawData raw, bool overSheet)
    {
        if (raw == null || current == null)
            return;
        (overSheet ? markupsOverSheet : markupsOverImage).Add(raw);
    }

    public bool RemoveMarkup(markup.IRawData raw)
    {
        return markupsOverSheet.Remove(raw) || markupsOverImage.Remove(raw);
    }

    public void SetIssuePosition3D(Vector3 pos)
    {
        position3D = new markup.create.DataWithChange<Vector3> { data = pos, changed = true };
        IsPositioning = false;
    }

    public void SetIssuePosition2D(Vector2 pos)
    {
        position2D = new markup.create.DataWithChange<Vector2> { data = pos, changed = true };
        IsPositioning = false;
    }

    /// <summary>The image edited was replaced (a new snapshot).</summary>
    public void SetTexture(issue.TextureInfo texture)
    {
        newTexture = texture;
    }

    /// <summary>The user is done: the opener gets what was edited, with the picture of the image and its markups.</summary>
    public void Done(aux.ITextureObject screenshot)
    {
        var data = current;
        if (data == null)
            return;
        var result = new markup.create.ReturnData
        {
            markupsOverSheet = new List<markup.IRawData>(markupsOverSheet),
            markupsOverImage = new List<markup.IRawData>(markupsOverImage),
            screenShotTexture = screenshot,
            texture = newTexture,
            issuePosition3D = position3D,
            issuePosition2D = position2D,
        };
        if (data.mode == markup.create.OpenData.Mode.eCREATION)
        {
            var template = NN<IssueTemplateData>.TryCreate(new IssueTemplateData(title));
            result.createIssueTemplate = template.Value;
        }
        Close();
        if (data.onDone != null)
            data.onDone(result);
    }

    public void Cancel()
    {
        var data = current;
        Close();
        if (data != null && data.onCancel != null)
            data.onCancel();
    }

    void Reset()
    {
        current = null;
        markupsOverSheet.Clear();
        markupsOverImage.Clear();
        position3D = null;
        position2D = null;
        newTexture = null;
        title = "";
        IsPositioning = false;
        editingOverSheet.Value = false;
    }

    void SetVisible(bool value)
    {
        if (visible.Value == value)
            return;
        visible.Value = value;
        if (OnVisibilityChanged != null)
            OnVisibilityChanged();
    }
}
