/*
 * Enumerates user action choices; default(UserAction) is Expor, not None, since None equals 3.
 */
namespace TalbeRex
{
    public enum UserAction
    {
        Expor,
        IssueTracker,
        NewIssue,
        None
    } 
}
