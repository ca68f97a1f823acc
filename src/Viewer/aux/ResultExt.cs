using amazon.lib;

namespace aux
{
    /// <summary>
    /// Outcomes of the cloud's team requests that Result has no name for: the codes the team-invite
    /// answer gives per member (ShareProjectScreen2 reads -35..-38 as team/licence outcomes).
    /// </summary>
    public static class ResultExt
    {
        /// <summary>The licence's team has no free seat left for the member.</summary>
        public const Result RevisionControlProjectTeamSpaceLimitFull = (Result)(-35);
        /// <summary>The member's level cannot change: it is the company's (project owner's) own.</summary>
        public const Result RevisionControlProjectCompanyTeamChange = (Result)(-36);
        /// <summary>The inviting user's rights do not allow inviting this member.</summary>
        public const Result UsersInviteDenied = (Result)(-37);
    }
}
