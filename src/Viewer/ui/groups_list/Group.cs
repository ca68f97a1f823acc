using UnityEngine;



namespace ui.groups_list
{
    public struct Group
    {
        public string order;
        public string visibleCaption;

        /// <summary>
        /// The order is the sort key of the group's rows. A null order is only logged, not rejected.
        /// </summary>
        public Group(string order, string visibleCaption = null)
        {
            this.order = order;
            this.visibleCaption = visibleCaption;
            if (order == null)
                Debug.LogError("null group order not supported");
        }
    }
}
