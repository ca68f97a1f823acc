using System;
using System.Collections.Generic;

namespace info
{
    /// <summary>
    /// The issues a multi-edit field works on. The holder is shared by the fields and refreshed in
    /// place, so every field sees the current selection.
    /// </summary>
    public class IssuesHolder
    {
        public List<MarkerComponent> list { get; private set; }

        public event Action OnRefreshed;

        public IssuesHolder(List<MarkerComponent> list)
        {
            this.list = list ?? new List<MarkerComponent>();
        }

        public void Refresh(List<MarkerComponent> newList)
        {
            list = newList ?? new List<MarkerComponent>();
            if (OnRefreshed != null)
                OnRefreshed();
        }

        public bool Contains(MarkerComponent issue)
        {
            return issue != null && list.Exists(i => i.GuidString == issue.GuidString);
        }
    }
}
