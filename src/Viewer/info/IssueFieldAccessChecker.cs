using System;
using System.Collections.Generic;
using vim;

namespace info
{
    /// <summary>
    /// Access to change one issue field: the project must allow changes and the user must have the
    /// operation on the issue.
    /// </summary>
    public class IssueFieldAccessChecker : IIssueFieldAccesChecker
    {
        private readonly Marker.OP operation;
        private readonly Func<List<MarkerComponent>> issues;

        /// <param name="issues">The issues the field shows; access is granted when any of them allows the change.</param>
        public IssueFieldAccessChecker(Marker.OP operation, Func<List<MarkerComponent>> issues)
        {
            this.operation = operation;
            this.issues = issues;
        }

        public bool HasAccess()
        {
            if (!GlobalObservers.isChangeOperationsEnabled.Value)
                return false;
            List<MarkerComponent> list = issues();
            return list != null && list.Exists(HasAccess);
        }

        public bool HasAccess(MarkerComponent issue)
        {
            return issue != null && GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(operation, issue.data);
        }
    }
}
