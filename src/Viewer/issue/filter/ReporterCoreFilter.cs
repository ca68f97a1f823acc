/*
 * Matches issues by reporter email against the selection built in BaseUsersCoreFilter. The Not Set
 * option is enabled so that issues lacking a reporter can be chosen.
 */
namespace issue.filter
{
using vim;
using System.Linq;

/// <summary> Filter based on reporter </summary>
public class ReporterCoreFilter : BaseUsersCoreFilter
{
    public ReporterCoreFilter() : base(true)
    {
    }

    /// <summary>Function for check does marker matches filter</summary>
    public override bool MatchFilter(Marker data)
    {
        if (!selectedMails.Any())
        {
            return true;
        }

        bool contains;
        if (string.IsNullOrEmpty(data.Reporter))
        {
            // A null or empty reporter is looked up as the Not Set id.
            contains = selectedMails.Contains(notSetUserId);
        }
        else
        {
            contains = selectedMails.Contains(data.Reporter);
        }
        return ((filterMode == IssueFilterMode.OR) && contains)
           || ((filterMode != IssueFilterMode.OR) && !contains);
    }
}
}
