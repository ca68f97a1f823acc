/*
 * Editable field variant for a single item. It never shows a selection background, and after the
 * editor returns it closes the edit panel and passes the result to the subclass's ApplyChanges.
 * The isMultiple flag is left for subclasses to set and read.
 */
using services;

namespace info
{
    public abstract class CommonSingleEditableInfo<
        DATA,           //data for view
        EDIT_DATA,      //data for edit
        EDITED_DATA,    //data about edited data
        ACCESS_CHECKER> : CommonEditableInfo<DATA, EDIT_DATA, EDITED_DATA, ACCESS_CHECKER>, ISingleInfoField
        where ACCESS_CHECKER : IAccessChecker
    {
        protected bool isMultiple;

        protected override bool ShowSelectionBackground()
        {
            return false;
        }

        protected CommonSingleEditableInfo(ACCESS_CHECKER accessChecker)  : base(accessChecker){}


        protected override void ReturnFromEditHandler(EDITED_DATA editedData)
        {
            base.ReturnFromEditHandler(editedData);
            // Unlike the multi-edit variant, this path does not call RefreshViewData itself.
            ApplyChanges(editedData);
        }

        protected abstract void ApplyChanges(EDITED_DATA editedData);
	}
}
