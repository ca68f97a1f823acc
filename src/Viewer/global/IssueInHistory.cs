/// <summary>
/// The history view of an issue: picking a comment in its chat shows the issue as it was then (the
/// change records after that comment undone, newest first); picking its last comment, none, or starting
/// a new markup shows it as it is again (every field counts as changed then).
/// </summary>
public partial class IssueInHistory
{
    public static IssueInHistory Instance { get { return aux.LSingleton<IssueInHistory>.Instance; } }

    public void SelectComment(MarkerComponent issue, vim.Marker.Comment comment)
    {
        if (issue == null)
            return;
        var comments = issue.data.Comments;
        int index = comment == null || comments == null ? -1 : comments.IndexOf(comment);
        if (index < 0 || index == comments.Count - 1)
        {
            ShowCurrent(issue);
            return;
        }
        vim.Marker state = issue.data;
        var changes = default(vim.Marker.Field);
        for (int i = comments.Count - 1; i > index; i--)
        {
            var diff = comments[i] as vim.Marker.DiffComment;
            if (diff == null || diff.Prev == null)
                continue;
            state = vim.Marker.WithFields(state, diff.Prev, diff.Fields);
            changes |= diff.Fields;
        }
        Markers2.Instance.SetIssueReplacementView(issue, state, comment, changes);
    }

    /// <summary>A new markup is drawn on the issue as it is now.</summary>
    public void PrepareForNewMarkup(MarkerComponent issue)
    {
        if (issue != null && issue.IsInHistoryMode())
            ShowCurrent(issue);
    }

    static void ShowCurrent(MarkerComponent issue)
    {
        if (issue.IsInHistoryMode())
            Markers2.Instance.SetIssueReplacementView(issue, null, null, (vim.Marker.Field)(-1));
    }
}
