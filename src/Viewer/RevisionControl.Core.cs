/*
 * These static members have the same signatures as amazon.lib.RevisionControl's and forward each
 * call to it unchanged, with default arguments passed through as given. The statistics session
 * start and the device id read go to amazon.lib.v2.RevisionControl instead. Request_EditThumbnail
 * is the one member that changes its input: it turns any stream into a MemoryStream before
 * forwarding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using ralveto;

/// <summary>
/// The cloud library's calls the viewer makes through its own RevisionControl (its name hides
/// amazon.lib.RevisionControl for unqualified callers): each passes to amazon.lib.RevisionControl
/// (amazon.lib.v2 for the statistics session).
/// </summary>
public sealed partial class RevisionControl
{
    public static bool IsEditorAvalable() { return amazon.lib.RevisionControl.IsEditorAvalable(); }

    public static amazon.lib.RevisionControl.ProjectItem GetProjectsListItem(ProjectReference reference) { return amazon.lib.RevisionControl.GetProjectsListItem(reference); }

    /// <summary>
    /// Handlers are stored on the library's own event, not here. Removing one therefore needs the
    /// same delegate instance that was added.
    /// </summary>
    public static event Action<bool> OnCurrentUserLogout
    {
        add { amazon.lib.RevisionControl.OnCurrentUserLogout += value; }
        remove { amazon.lib.RevisionControl.OnCurrentUserLogout -= value; }
    }

    public static void Prj4_RequestContent(Project.IContent content, Project.ContentSubtype subtype, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
    {
        amazon.lib.RevisionControl.Prj4_RequestContent(content, subtype, answer, progress, numAttemps, priority);
    }

    public static void Prj4_RequestContentByIndex(Project.IContent content, int indx, Action<ResultInfo, string> answer, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
    {
        amazon.lib.RevisionControl.Prj4_RequestContentByIndex(content, indx, answer, progress, numAttemps, priority);
    }

    public static void Request_EditThumbnail(Stream screenshotStream, string contentType, Project project, Action<Result> answer)
    {
        // The library sends a memory stream: another stream is read into one first.
        var memory = screenshotStream as MemoryStream;
        // A stream that is not a MemoryStream is copied from its current position to its end. The
        // copy is rewound to 0 so the library reads it from the start. A MemoryStream that is
        // passed in is forwarded as is, at whatever position it already has.
        if (memory == null)
        {
            memory = new MemoryStream();
            screenshotStream.CopyTo(memory);
            memory.Position = 0;
        }
        amazon.lib.RevisionControl.Request_EditThumbnail(memory, contentType, project, answer);
    }

    public static vim.WorkersQueue.Worker Request_GetProjectsList(ITicket ticket) { return amazon.lib.RevisionControl.Request_GetProjectsList(ticket); }

    public static void Request_ProjectEditTitle(Project project, string new_title, Action<Result> answer)
    {
        amazon.lib.RevisionControl.Request_ProjectEditTitle(project, new_title, answer);
    }

    public static ResultInfo SendStats(string key, string value) { return amazon.lib.RevisionControl.SendStats(key, value); }

    /// <summary>
    /// The session start uses the v2 library, unlike SendStats above, which uses the base one.
    /// </summary>
    public static Result StatsSessionStart(string t = null) { return amazon.lib.v2.RevisionControl.StatsSessionStart(t); }

    public static string TryReadDeviceId(out ralveto.Utils.SystemInfo si) { return amazon.lib.v2.RevisionControl.TryReadDeviceId(out si); }

    public static void UpdateUserLicensesAsync(Action<Result> callback) { amazon.lib.RevisionControl.UpdateUserLicensesAsync(callback); }
}
