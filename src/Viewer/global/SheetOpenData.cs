using System;
using UnityEngine;

/// <summary>
/// How to open a sheet in the sheet view: which sheet, in which mode (normal, issue tracker, stamps),
/// where to look (a point on the sheet), for which issue, and whether to filter the issues to this sheet
/// or reload it. whenSheetLoadedArg runs once the sheet is shown.
/// </summary>
public class SheetOpenData
{
    public enum Mode { NORMAL, ISSUE_TRACKER, STAMPS }

    public readonly string sheetUUID;
    public readonly Mode mode;
    public bool forceFilter;
    public bool forceReload;
    public vim.Marker marker;
    public Action whenSheetLoadedArg;
    public SheetOpenData_IssueTrackerMode issueTrakerOpenData;
    public SheetOpenData_StampMode stampOpenData;

    /// <summary>The area of the sheet to show (centred on the point given to SetPosition); null for the whole sheet.</summary>
    public Rect? Rect { get; private set; }

    public SheetOpenData(string sheetUUID, Mode mode, bool forceFilter = false)
    {
        this.sheetUUID = sheetUUID;
        this.mode = mode;
        this.forceFilter = forceFilter;
    }

    public void SetPosition(Vector2 pos)
    {
        Rect = new Rect(pos, Vector2.zero);
    }

    /// <summary>The area to show; null for the whole sheet.</summary>
    public void SetPosition(Rect? area)
    {
        Rect = area;
    }
}

/// <summary>The issue tracker mode to open the sheet's tracker in.</summary>
public class SheetOpenData_IssueTrackerMode
{
    public readonly ToggleIssueModes.Mode issueTrackerMode;

    public SheetOpenData_IssueTrackerMode(ToggleIssueModes.Mode issueTrackerMode)
    {
        this.issueTrackerMode = issueTrackerMode;
    }
}

/// <summary>The stamp to select when the sheet opens in stamps mode, with its chat input or attachment to show.</summary>
public class SheetOpenData_StampMode
{
    public readonly MarkerComponent issue;
    public ChatMessageController.Data? chatInputData;
    public IAttachId attachIdToSelect;

    public SheetOpenData_StampMode(MarkerComponent issue)
    {
        this.issue = issue;
    }
}
