using System;
using System.Collections.Generic;
using aux;
using UnityEngine;

/// <summary>
/// An issue as the viewer shows it: its data (vim.Marker), the state of the issue lists (selected,
/// passed the filters), the bubble in the 3D scene (made when a scene is loaded) and the history view
/// (the issue as it was at a comment picked in the chat: selectedData and selectedComment).
/// </summary>
public class MarkerComponent
{
    public vim.Marker data { get; private set; }

    /// <summary>The issue as shown: its past state in the history view, else its data.</summary>
    public vim.Marker selectedData { get { return replacementData ?? data; } }
    public vim.Marker.Comment selectedComment { get; private set; }
    /// <summary>The markups shown for the selected state: over the snapshot, and over the sheet (with the pin) for an issue made on one.</summary>
    public markup.IssueMarkupPacks selectedMarkups { get; private set; }

    public readonly EventedProperty<bool> IsSelectedInMainList = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsSelectedInStamp3d = new EventedProperty<bool>(false);
    public readonly EventedProperty<bool> IsPassedFilter = new EventedProperty<bool>(true);

    public string GuidString { get { return data.GUID.ToString(); } }

    /// <summary>Where the issue sits in 3D: its point on the sheet for an issue made on a sheet, else its camera's target (or position).</summary>
    public Vector3? issuePos
    {
        get
        {
            var d = selectedData;
            if (d.sheet != null && d.sheet.data.position3d != null && MarkersHelper.IsMarkerCreatedOnSheet(d))
                return d.sheet.data.position3d.ToV3();
            if (d.Camera == null)
                return null;
            return d.Camera.IsExistTarget ? d.Camera.Target.ToV3() : d.Camera.Position.ToV3();
        }
    }

    readonly IGetEventedProperty<bool> forceDisable;
    readonly IGetEventedProperty<bool> showInScene;
    readonly IGetEventedProperty<bool> issueTrackerVisible;
    readonly IGetEventedProperty<bool> otherModalMode3D;

    vim.Marker replacementData;
    SceneIssueBase gameObject;

    // The values of the issue's notification state when the list last placed it.
    int checkedNotifications;
    DateTime checkedUpdated;
    DateTime checkedCommented;

    public MarkerComponent(vim.Marker data, IGetEventedProperty<bool> forceDisable, IGetEventedProperty<bool> showInScene,
        IGetEventedProperty<bool> issueTrackerVisible, IGetEventedProperty<bool> otherModalMode3D)
    {
        this.data = data;
        this.forceDisable = forceDisable;
        this.showInScene = showInScene;
        this.issueTrackerVisible = issueTrackerVisible;
        this.otherModalMode3D = otherModalMode3D;
        IsSelectedInMainList.OnChanged += _ => RefreshVisiblityAndSelection();
        IsSelectedInStamp3d.OnChanged += _ => RefreshVisiblityAndSelection();
        IsPassedFilter.OnChanged += _ => RefreshVisiblityAndSelection();
        RefreshSelectedMarkups();
        RefreshCheckableValuesFromData();
    }

    public bool IsInHistoryMode()
    {
        return replacementData != null;
    }

    /// <summary>Shows the issue as it was at comment cmnt (data is that state); null data leaves the history view.</summary>
    public void SetReplacementData(vim.Marker pastData, vim.Marker.Comment cmnt)
    {
        replacementData = pastData;
        selectedComment = pastData != null ? cmnt : null;
        RefreshSelectedMarkups();
        RefreshIssuePosition();
    }

    void RefreshSelectedMarkups()
    {
        var d = selectedData;
        var markupsComment = selectedComment as vim.Marker.MarkupsComment;
        var packs = d.GetMarkupsPack();
        if (markupsComment == null)
        {
            selectedMarkups = packs;
            return;
        }
        // A comment's markups are drawn over its picture; an issue made on a sheet keeps its pin there.
        var raw = new List<markup.IRawData>();
        if (markupsComment.Markups != null)
        {
            foreach (var m in markupsComment.Markups)
            {
                var r = MarkupHelper.CreateRaw(m);
                if (r != null)
                    raw.Add(r);
            }
        }
        var overSheet = MarkersHelper.IsMarkerCreatedOnSheet(d) && d.IsOverTexture() ? packs.markupsOverSheet : null;
        selectedMarkups = new markup.IssueMarkupPacks(overSheet, new markup.RegularMarkupsPack(raw));
    }

    /// <summary>Makes the issue's bubble in the scene (a stamp, clash or marker pin), once.</summary>
    public void CreateGameObject()
    {
        if (gameObject != null)
            return;
        if (StampsHelper.IsStamp3D(data))
            gameObject = Markers2.CreateStampGO();
        else if (data.IsExistClash())
            gameObject = Markers2.CreateClashGO();
        else
            gameObject = Markers2.CreateMarkerGO();
        gameObject.mcomp = this;
        gameObject.name = "issue " + GuidString;
        RefreshIssuePosition();
        SetStatusColor(data.Status);
        RefreshVisiblityAndSelection();
    }

    public void DestroyGameObject()
    {
        if (gameObject == null)
            return;
        UnityEngine.Object.Destroy(gameObject.gameObject);
        gameObject = null;
    }

    public void SetStatusColor(vim.Marker.StatusEnum status)
    {
        MarkersHelper.Status info;
        if (gameObject != null && MarkersHelper.statuses.TryGetValue(status, out info))
            gameObject.SetColor(info.color);
    }

    /// <summary>Puts the bubble at the issue's position; an issue without one has no bubble shown.</summary>
    public void RefreshIssuePosition()
    {
        if (gameObject == null)
            return;
        var pos = issuePos;
        if (pos.HasValue)
            gameObject.cachedTransform.position = pos.Value;
        RefreshVisiblityAndSelection();
    }

    /// <summary>
    /// The bubble shows when nothing forces the bubbles off (screenshots, placing an issue, another 3D
    /// mode) and the issue is selected in the open tracker, or passed the filters while bubbles are shown.
    /// </summary>
    public void RefreshVisiblityAndSelection()
    {
        if (gameObject == null)
            return;
        bool selected = IsSelectedInMainList.Value && issueTrackerVisible.Value;
        bool visible = issuePos.HasValue && !forceDisable.Value && !otherModalMode3D.Value
            && IssueGameObjsctVisibilityProp.IsIssueBubbleVisible(IsPassedFilter.Value, showInScene.Value, selected);
        gameObject.ToggleVisible(visible);
        gameObject.ToggleSelectView(selected || IsSelectedInStamp3d.Value);
    }

    /// <summary>Takes the issue's present notification state as seen.</summary>
    public void RefreshLastCheckedNotifications()
    {
        checkedNotifications = data.NotificationsWeight();
    }

    public bool CheckHasNotificationsChanged()
    {
        return data.NotificationsWeight() != checkedNotifications;
    }

    public bool CheckUpdateDateChanged()
    {
        return data.Updated != checkedUpdated;
    }

    public bool CheckCommentDateChanged()
    {
        return data.Commented != checkedCommented;
    }

    public void RefreshCheckableValuesFromData()
    {
        RefreshLastCheckedNotifications();
        checkedUpdated = data.Updated;
        checkedCommented = data.Commented;
    }
}

/// <summary>Whether an issue's bubble shows: when it is selected, or when it passed the filters and bubbles are shown.</summary>
public static class IssueGameObjsctVisibilityProp
{
    public static bool IsIssueBubbleVisible(bool passedFilter, bool showBubbles, bool selected)
    {
        return selected || (passedFilter && showBubbles);
    }
}
