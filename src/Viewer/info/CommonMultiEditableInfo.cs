/*
 * Editable field variant for editing several items at once. It lets the editor select none and
 * records an integer apply order during Init. After an edit it closes the panel, saves the result,
 * then rebuilds its view data and raises the change event.
 */
using services;
using info;

namespace info
{
    public abstract class CommonMultiEditableInfo<
        DATA,           //data for view
        EDIT_DATA,      //data for edit
        EDITED_DATA,    //data about edited data
        ACCESS_CHECKER> : CommonEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER>
        where ACCESS_CHECKER : IAccessChecker
    {
        public int applyOrder { get; private set; }

		protected CommonMultiEditableInfo(ACCESS_CHECKER accessChecker) : base(accessChecker) {}

        protected override void Init()
        {
            base.Init();
            // Stored as the integer value of the subclass's InfoFieldsApplyOrder; it is still zero
            // while base.Init builds the first view data.
            applyOrder = (int)GetApplyOrder();
        }

		protected override bool canSelectNoneOnEdit { get { return true; } }

        protected override void ReturnFromEditHandler(EDITED_DATA editedData)
        {
            base.ReturnFromEditHandler(editedData);
            // SaveChanges runs before RefreshViewData so the rebuilt view data and the change
            // event reflect the saved result.
            SaveChanges(editedData);
            RefreshViewData(true);
        }

        protected abstract InfoFieldsApplyOrder GetApplyOrder();

        protected abstract void SaveChanges(EDITED_DATA editedData);
    }
}
