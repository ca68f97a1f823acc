/*
 * Builds the pair of multi-issue tag editors: one collects tags to add and one collects tags to
 * remove across the issues in a shared IssuesHolder. The abstract base keeps the pending list in
 * changedValue, feeds it to the view and the edit dialog, and writes it to an issue in InnerApply.
 * The two subclasses differ only in their controller, their apply order and the IsAddInfo flag
 * that steers each branch of the base. SaveChanges stores the edited list and raises
 * OnValueEdited, so an owner can call the other editor's HandleUserWantsTo... method and drop the
 * same tags there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;

namespace info
{
    public class IssueTagsAddMultipleInfo : IssueTagsDiffMultipleInfo
    {
        public IssueTagsAddMultipleInfo(IssuesHolder issues) : base(issues)
        {
        }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get
            {
                return ge.infoTagsAddMultipleController;
            }
        }

        /// <summary>
        /// TAGS_ADD is reported as this field's place in the apply order.
        /// </summary>
        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.TAGS_ADD; }

        /// <summary>
        /// True makes the base add changedValue to issues, show the add button and offer pending
        /// new tags in the editor.
        /// </summary>
        protected override bool IsAddInfo()
        {
            return true;
        }
    }

    public class IssueTagsRemoveMultipleInfo : IssueTagsDiffMultipleInfo
    {
        public IssueTagsRemoveMultipleInfo(IssuesHolder issues) : base(issues)
        {
        }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get
            {
                return ge.infoTagsRemoveMultipleController;
            }
        }

        protected override InfoFieldsApplyOrder GetApplyOrder() { return InfoFieldsApplyOrder.TAGS_REMOVE; }

        /// <summary>
        /// False makes the base remove changedValue from issues and hide the add button in the edit
        /// dialog.
        /// </summary>
        protected override bool IsAddInfo()
        {
            return false;
        }
    }

    public abstract class IssueTagsDiffMultipleInfo : IssueMultipleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditTags.RefreshData, List<string>>
    {
        protected abstract bool IsAddInfo();

        public event Action<List<string>> OnValueEdited;

        /// <summary>
        /// Pending tags for this field. It starts empty, so HasChanges is false until the user
        /// edits. SaveChanges replaces the list, while RemoveTags trims it in place.
        /// </summary>
        private List<string> changedValue = new List<string>();

        public IssueTagsDiffMultipleInfo(IssuesHolder issues) : base(issues, vim.Marker.Field.TAGS, vim.Marker.OP.CHANGE_TAGS)
        {
        }

        protected override MarkerEditInfoListField.RefreshData GetViewData()
        {
            return new MarkerEditInfoListField.RefreshData()
            {
                mainList = changedValue,
                inheritedList = null,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditTags.RefreshData GetEditData()
        {
            // addAccessGranted needs change operations enabled and at least one held issue where
            // CREATE is enabled, so with no held issues it is false.
            return new GUIMarkerEditTags.RefreshData()
            {
                addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value && issues.list.Exists(m => MarkersHelper.IsEnabled(vim.Marker.OP.CREATE, m.data)),
                addButtonVisible = IsAddInfo(),
                allTags = GetAllTagsForGuiEditTags(),
                selected = changedValue,
                OnReturn = ReturnFromEditHandler
            };
        }

        /// <summary>
        /// Starts from the project's tags and, in add mode only, appends pending tags the project
        /// lacks. For example, project {a,b} with changedValue {b,c} gives {a,b,c}, so a tag typed
        /// earlier stays selectable before it exists in the project.
        /// </summary>
        private List<string> GetAllTagsForGuiEditTags()
        {
            var allTags = new List<string>(Singleton<Markers2>.Instance.GetTags());
            if (IsAddInfo())
            {
                /* also we need to show changedValue*/
                List<string> alreadyExists = changedValue.FindAll(t => !allTags.Contains(t));
                allTags.AddRange(alreadyExists);
            }

            return allTags;
        }

        protected override void OpenEdit(GUIMarkerEditTags.RefreshData editData)
        {
            ge.ShowTagsEditInfo(new BaseGenericDataProvider<GUIMarkerEditTags.RefreshData>(editData));
        }

        protected override void SaveChanges(List<string> editedData)
        {
            // Copies the edited list so later changes to the dialog's list do not reach the
            // pending tags; null becomes an empty list, which makes HasChanges false.
            if (editedData != null)
                changedValue = new List<string>(editedData);
            else
                changedValue = new List<string>();

            // Raised after changedValue is stored, so handlers see the new list.
            if (OnValueEdited != null)
                OnValueEdited(changedValue);
        }

        public override bool HasChanges()
        {
            return changedValue.Any();
        }

        /// <summary>
        /// Called when the remove editor gained these tags; only the add editor drops them, so a
        /// tag cannot be pending in both lists.
        /// </summary>
        public void HandleUserWantsToRemoveThemInOtherInfo(List<string> tags)
        {
            if(IsAddInfo())
                RemoveTags(tags);
        }

        /// <summary>
        /// Mirror of the method above: only the remove editor drops tags that the add editor
        /// gained.
        /// </summary>
        public void HandleUserWantsToAddThemInOtherInfo(List<string> tags)
        {
            if (!IsAddInfo())
                RemoveTags(tags);
        }

        private void RemoveTags(List<string> tags)
        {
            // Refreshes only when something was removed. For example, pending {a,b} with tags {b}
            // leaves {a} and refreshes, while tags {c} changes nothing.
            if (changedValue.RemoveAll(u => tags.Contains(u)) > 0)
                RefreshViewData(true);
        }

        protected override void InnerApply(MarkerComponent issue)
        {
            if (IsAddInfo())
            {
                // Pending tags the project does not have yet are created first, then added to the
                // issue; the null argument means nothing is removed.
                Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(changedValue);
                MarkersHelper.ChangeTags(issue.data, changedValue, null, applyImmediately);
            }
            else
            {
                // Remove mode passes the pending list as the removal argument and creates no
                // project tags.
                MarkersHelper.ChangeTags(issue.data, null, changedValue, applyImmediately);
            }
        }
    }
}
