/*
 * A grouped-list row for a tag string that also carries a "new" mark; the list uses its group id
 * and sort key to place it.
 */
namespace ui.groups_list
{
    public class TagInGroupPresenter : SelectableToggleablePresenter<TagToggleSelectable, string>, IToggleablePresenterInGroup
    {
        public bool isNew { get; private set; }
        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public struct InitData
        {
            public string data;
            public string groupId;
            public string orderInGroup;
            public TagToggleSelectable prefab;
            public float height;
            public bool toggled;
            public bool isNew;

            /// <summary>
            /// The short form uses data as the sort key, starts untoggled and not new, and takes
            /// the row height from the prefab.
            /// </summary>
            public InitData(string data, string groupId, TagToggleSelectable prefab)
            {
                this.groupId = groupId;
                this.data = data;
                this.orderInGroup = data;
                this.toggled = false;
                this.prefab = prefab;
                this.height = prefab.height;
                this.isNew = false;
            }

            public InitData(string data, string groupId, string orderInGroup, TagToggleSelectable prefab, bool toggled, bool isNew)
            {
                this.data = data;
                this.groupId = groupId;
                this.orderInGroup = orderInGroup;
                this.prefab = prefab;
                this.height = prefab.height;
                this.toggled = toggled;
                this.isNew = isNew;
            }
        }

        public TagInGroupPresenter(InitData initdata) : base(initdata.data, initdata.prefab, initdata.height)
        {
            this.isNew = initdata.isNew;
            this.groupId = initdata.groupId;
            this.orderInGroup = initdata.orderInGroup;
            Toggle(initdata.toggled);
        }

        /// <summary>
        /// Changes the shown data and the new mark but not the sort key, so the row's position
        /// changes only if orderInGroup is updated and the list reordered.
        /// </summary>
        public void Refresh(string data, bool isNew)
        {
            this.data = data;
            this.isNew = isNew;
            RefreshView();
        }

        /// <summary>
        /// Draws only while a view exists; the data string is the visible text, and the new mark is
        /// set after it.
        /// </summary>
        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.Refresh(data, IsSelected, IsToggled);
                View.SetNewTag(isNew);
            }
        }
    }
}
