/*
 * Lets a marker through when its assignee is among the selected mails, looking up an empty or null
 * assignee as notSetUserId; in OR mode a hit passes, and in any other mode the result is inverted,
 * so a hit fails.
 */
using ssm;
using System.Linq;
using vim;
using ralveto;
using vim.adapter;

namespace issue
{
    namespace filter
    {
        public class AssigneeCoreFilter : BaseUsersCoreFilter
        {
            public AssigneeCoreFilter()
                : base(true)
            {
            }

            public override bool MatchFilter(Marker data)
            {
                // With no mails selected every marker passes, whatever the mode.
                if (selectedMails.Any() == false)
                {
                    return true;
                }
                
                bool found;
                if (string.IsNullOrEmpty(data.Assigned))
                {
                    found = selectedMails.Contains(notSetUserId);
                }
                else
                {
                    found = selectedMails.Contains(data.Assigned);
                }

                return (filterMode == IssueFilterMode.OR && found) || (filterMode != IssueFilterMode.OR && !found);
            }
        }
    }
}
