/*
 * A grouped-list row that shows a caption string. Its group id and its sort key within the group
 * can be changed, so the grouped list can place it.
 */
namespace ui.groups_list
{
    class StringInGroupPresenter : SelectableToggleablePresenter<ToggleStrokeButtonSelectable, string>, IToggleablePresenterInGroup
    {
        public string caption { get; private set; }
        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public struct InitData
        {
            public string data;
            public string caption;
            public string groupId;
            public string orderInGroup;
            public ToggleStrokeButtonSelectable prefab;
            public float height;
            public bool toggled;

            /// <summary>
            /// The short form uses data as both the caption and the sort key, starts untoggled, and
            /// takes the row height from the prefab.
            /// </summary>
            public InitData(string data, string groupId, ToggleStrokeButtonSelectable prefab)
            {
                this.groupId = groupId;
                this.data = data;
                this.orderInGroup = data;
                this.caption = data;
                this.toggled = false;
                this.prefab = prefab;
                this.height = prefab.height;
            }

            public InitData(string data, string caption, string groupId, string orderInGroup, ToggleStrokeButtonSelectable prefab, bool toggled)
            {
                this.data = data;
                this.caption = caption;
                this.groupId = groupId;
                this.orderInGroup = orderInGroup;
                this.prefab = prefab;
                this.height = prefab.height;
                this.toggled = toggled;
            }
        }

        /// <summary>
        /// The toggle state from InitData is applied after the caption, group and sort key are set.
        /// </summary>
        public StringInGroupPresenter(InitData initdata) : base(initdata.data,  initdata.prefab, initdata.height) {
            this.caption = initdata.caption;
            this.groupId = initdata.groupId;
            this.orderInGroup = initdata.orderInGroup;
            Toggle(initdata.toggled);
        }

        /// <summary>
        /// Leaves groupId and orderInGroup unchanged, so the row moves only if the caller changes
        /// orderInGroup and the list is reordered.
        /// </summary>
        public void RefreshDataAndCaption(string data, string caption)
        {
            this.data = data;
            this.caption = caption;
            RefreshView();
        }

        /// <summary>
        /// Draws only while a view exists, and shows the caption rather than the data string.
        /// </summary>
        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.Refresh(caption, IsSelected, IsToggled);
            }
        }
    }
}
