/*
 * Base class for info fields that show data and can open an editor. HandleEdit asks the subclass
 * for edit data and passes it to OpenEdit. The editor's result later goes to
 * ReturnFromEditHandler, which closes the edit panel before subclasses act on it. Whether the
 * field can be edited comes from the injected access checker, unless EditButtonInteractable is
 * overridden.
 */
using System;
using services;
using info;

namespace info
{
    public abstract class CommonEditableInfo<
    DATA,           //data for view
    EDIT_DATA,      //data for edit
    EDITED_DATA,    //data about edited data
    ACCESS_CHECKER> : GenericBaseInfo<DATA, IClearableSetHandler<DATA>>
    where ACCESS_CHECKER : IAccessChecker
	{
        protected ACCESS_CHECKER accessChecker { get; private set; }

		protected CommonEditableInfo(ACCESS_CHECKER accessChecker)
		{
            this.accessChecker = accessChecker;
		}

		protected virtual bool canSelectNoneOnEdit { get { return false; } }

        protected void HandleEdit()
        {
            var editData = GetEditData();
            OpenEdit(editData);
        }

		protected abstract EDIT_DATA GetEditData();

		protected abstract void OpenEdit(EDIT_DATA editData);

        protected virtual void ReturnFromEditHandler(EDITED_DATA editedData)
        {
            // ge is assigned only in View, so this path expects the field to have been viewed
            // before editing started.
            ge.CloseEditInfo();
        }

        protected bool HasChangeAccess()
        {
            return accessChecker.HasAccess();
        }

        protected virtual bool EditButtonInteractable()
        {
            return HasChangeAccess();
        }

		/// <summary>
		/// Packs the shared edit-button state; isEditable and showSelectionBackground are read at
		/// call time, so view data must be rebuilt to reflect a change in access.
		/// </summary>
		protected GUIEditInfoFiled.Data GetBaseEditData()
        {
            return new GUIEditInfoFiled.Data
            {
                EditHandler = new Action(HandleEdit),
                isEditable = EditButtonInteractable(),
                showSelectionBackground = ShowSelectionBackground()
            };
        }

        protected abstract bool ShowSelectionBackground();
    }
}
