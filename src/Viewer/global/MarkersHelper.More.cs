/*
 * Checks whether all selected issues share one field, each method passing a field getter and plain
 * equality to ListUtil.IsSameFields. Only the visibility and watch checks hand back the shared
 * value, through out. The others discard it and return false for an empty list.
 */
using System;
using System.Collections.Generic;
using aux;

/// <summary>Whether the selected issues share a field (the multi-issue panel of 014).</summary>
public static partial class MarkersHelper
{
    public static bool IsSameVisibility(List<MarkerComponent> issues, out bool isPublic)
    {
        return ListUtil.IsSameFields(issues, i => i.data.IsPublic(), (a, b) => a == b, out isPublic);
    }

    public static bool IsSameUserWatch(List<MarkerComponent> issues, out bool isWatching)
    {
        return ListUtil.IsSameFields(issues, i => UserIsWatcher(i.data), (a, b) => a == b, out isWatching);
    }

    public static bool IsSameAssignee(List<MarkerComponent> issues)
    {
        string assignee;
        // A missing assignee is read as an empty string, so two unassigned issues count as sharing
        // one.
        return issues.Count > 0 && ListUtil.IsSameFields(issues, i => i.data.Assigned ?? string.Empty, (a, b) => a == b, out assignee);
    }

    public static bool IsSameReporter(List<MarkerComponent> issues)
    {
        string reporter;
        return issues.Count > 0 && ListUtil.IsSameFields(issues, i => i.data.Reporter ?? string.Empty, (a, b) => a == b, out reporter);
    }

    public static bool IsSameSatuses(List<MarkerComponent> issues)
    {
        vim.Marker.StatusEnum status;
        return issues.Count > 0 && ListUtil.IsSameFields(issues, i => i.data.Status, (a, b) => a == b, out status);
    }

    public static bool IsSameDeadline(List<MarkerComponent> issues)
    {
        DateTime deadline;
        // Deadlines must match to the tick, so the same day at 09:00 and at 17:00 counts as
        // different.
        return issues.Count > 0 && ListUtil.IsSameFields(issues, i => i.data.Deadline, (a, b) => a == b, out deadline);
    }
}
