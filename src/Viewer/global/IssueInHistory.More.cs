public partial class IssueInHistory
{
    /// <summary>Leaves the history view of the issue: it is shown as it is now.</summary>
    public void ReturnToCurrentState(MarkerComponent issue)
    {
        if (issue != null)
            ShowCurrent(issue);
    }

    /// <summary>
    /// New comments change what follows the comment picked in the history: the issue's state at
    /// that comment is worked out again.
    /// </summary>
    public void HandleMarkerCommentsAdded(MarkerComponent issue)
    {
        if (issue != null && issue.IsInHistoryMode())
            SelectComment(issue, issue.selectedComment);
    }
}
