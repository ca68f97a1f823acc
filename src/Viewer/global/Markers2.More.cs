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
}
