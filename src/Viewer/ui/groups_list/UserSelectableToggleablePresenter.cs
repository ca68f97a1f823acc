using info;
using ui6;

namespace ui.groups_list
{
    /// <summary>
    /// A user row of a grouped toggle list (the watchers editor); filtered by the user's caption.
    /// </summary>
    public class UserSelectableToggleablePresenter : SelectableToggleablePresenter<ToggleStrokeButtonSelectable, UserSelectableData>, IToggleablePresenterInGroup, IFilterableByString
    {
        public string caption { get; private set; }
        public string groupId { get; set; }
        public string orderInGroup { get; set; }

        public string filterString { get { return caption; } }

        public struct InitData
        {
            public UserSelectableData data;
            public string caption;
            public string groupId;
            public string orderInGroup;
            public ToggleStrokeButtonSelectable prefab;
            public float height;
            public bool toggled;

            /// <summary>
            /// The caption is the user's caption and also the in-group order; the row starts
            /// untoggled, its height from the prefab.
            /// </summary>
            public InitData(UserSelectableData data, string groupId, ToggleStrokeButtonSelectable prefab)
            {
                this.data = data;
                this.caption = data.Caption;
                this.groupId = groupId;
                this.orderInGroup = data.Caption;
                this.prefab = prefab;
                this.height = prefab.height;
                this.toggled = false;
            }
        }

        public UserSelectableToggleablePresenter(InitData initData) : base(initData.data, initData.prefab, initData.height)
        {
            caption = initData.caption;
            groupId = initData.groupId;
            orderInGroup = initData.orderInGroup;
            Toggle(initData.toggled);
        }

        protected override void RefreshView()
        {
            if (IsViewExist)
            {
                View.Refresh(caption, IsSelected, IsToggled);
            }
        }
    }
}
