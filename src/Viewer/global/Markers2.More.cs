using System;
using System.Collections.Generic;

/// <summary>
/// Issue operations in the form the multi-issue panel of 014 calls them on the issue manager; each
/// does what MarkersHelper does for one issue.
/// </summary>
public partial class Markers2
{
    public bool IsEnabled(vim.Marker.OP op, vim.Marker marker)
    {
        return MarkersHelper.IsEnabled(op, marker);
    }

    public bool CanCloseIssue(vim.Marker marker)
    {
        return MarkersHelper.CanCloseIssue(marker);
    }

    public bool CanChangeSomeStatus(vim.Marker marker)
    {
        return MarkersHelper.CanChangeSomeStatus(marker);
    }

    public bool UserIsWatcher(vim.Marker marker)
    {
        return MarkersHelper.UserIsWatcher(marker);
    }

    public string GetUserName(string email)
    {
        return MarkersHelper.GetUserName(email);
    }

    public void SetAccess(vim.Marker marker, bool isPublic, bool applyImmediately)
    {
        MarkersHelper.SetAccess(marker, isPublic, applyImmediately);
    }

    public void ChangeWatchers(vim.Marker marker, List<string> emails, bool applyImmediately)
    {
        MarkersHelper.ChangeWatchers(marker, emails, applyImmediately);
    }

    public void AddWatchers(vim.Marker marker, List<string> emails, bool applyImmediately)
    {
        MarkersHelper.AddWatchers(marker, emails, applyImmediately);
    }

    public void ChangeAssignee(vim.Marker marker, string email, bool applyImmediately)
    {
        MarkersHelper.ChangeAssignee(marker, email, applyImmediately);
    }

    public void ChangeReporter(vim.Marker marker, string email, bool applyImmediately)
    {
        MarkersHelper.ChangeReporter(marker, email, applyImmediately);
    }

    public void ChangeStatus(vim.Marker marker, vim.Marker.StatusEnum status, bool applyImmediately)
    {
        MarkersHelper.ChangeStatus(marker, status, applyImmediately);
    }

    /// <summary>New tags are created in the project first.</summary>
    public void ChangeTags(vim.Marker marker, List<string> toAdd, List<string> toRemove, bool applyImmediately)
    {
        if (toAdd != null && toAdd.Count > 0)
            CreateTagsInProjectIfAnyNew(toAdd);
        MarkersHelper.ChangeTags(marker, toAdd, toRemove, applyImmediately);
    }

    public void ChangeDeadline(vim.Marker marker, DateTime date, bool applyImmediately)
    {
        MarkersHelper.ChangeDeadline(marker, date, applyImmediately);
    }

    /// <summary>A date as the issue tracker shows it, with today and yesterday named.</summary>
    public static string GetDateStringNoLocalConvert(DateTime date)
    {
        return GetDateStringNoLocalConvert(date, false, true);
    }

    public partial class IssueChange
    {
        /// <summary>Issue fields by the names of the sheet screens.</summary>
        public static class Fields
        {
            public const vim.Marker.Field SHEET_GUID = vim.Marker.Field.Sheet;
            /// <summary>A new chat message (the API reports a posted comment as a Header change).</summary>
            public const vim.Marker.Field CHAT_DATA_TIME_NEW_MESSAGE = vim.Marker.Field.Header;
        }
    }

    /// <summary>
    /// The "if not visible" repositions: the camera stays when the issue is in view (anywhere on the
    /// screen after a click on it in the scene, away from the screen's edges after a click in the
    /// issue list), else it moves as by default.
    /// </summary>
    private static Reposition ResolveReposition(Reposition reposition, MarkerComponent component)
    {
        if (reposition != Reposition.IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_SCENE && reposition != Reposition.IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_ISSUE_LIST)
            return reposition;
        float margin = reposition == Reposition.IF_NOT_VISIBLE_ONLY_BY_CLICK_IN_SCENE ? 0f : 0.1f;
        return IsIssueInView(component, margin) ? Reposition.DONT : Reposition.REPOSITION_BY_DEFAULT_BEHAVIOUR;
    }

    /// <summary>Whether the issue's scene point is in front of the 3D camera, margin (0..0.5) inside the screen's edges.</summary>
    public static bool IsIssueInView(MarkerComponent component, float margin)
    {
        if (component == null || !component.issuePos.HasValue)
            return false;
        var cam = aux.UnityHelpers.Camera3d != null ? aux.UnityHelpers.Camera3d : UnityEngine.Camera.main;
        if (cam == null)
            return false;
        var p = cam.WorldToViewportPoint(component.issuePos.Value);
        return p.z > 0f && p.x >= margin && p.x <= 1f - margin && p.y >= margin && p.y <= 1f - margin;
    }
}
