/*
 * Fills the id field from a list of issues. One issue shows its number alone. Several issues show
 * all their numbers joined, plus a count line. A null or empty list blanks every label and hides
 * the unread mark. The unread mark is on when at least one issue has a notification. All display
 * goes through SetTexts, which also keeps Text in step with the id label.
 */
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// The id field: the issue's number and unread mark for one issue; for several, how many are
    /// selected and their numbers.
    /// </summary>
    public class MarkerInfoId : MonoBehaviour, IRefreshableBy<MarkerInfoId.RefreshData>, IChangeVisible, IClearable
    {
        public struct RefreshData
        {
            public List<MarkerComponent> issues;
        }

        [SerializeField] private iGUIElement container;
        [SerializeField] private iGUILabel idLabel;
        [SerializeField] private iGUILabel countLabel;
        [SerializeField] private iGUIElement unreadMark;

        public string Text { get; private set; }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            Refresh(data.issues);
        }

        public void Refresh(List<MarkerComponent> issues)
        {
            // A null list and an empty list are handled the same way and are the same as Clear.
            if (issues == null || issues.Count == 0)
            {
                SetTexts(string.Empty, string.Empty, false);
                return;
            }
            // Example: issues with ids 12 and 15 give "#12" and "#15"; with two issues the count
            // text is "2 " followed by the selected-issues text.
            List<string> ids = issues.ConvertAll(i => "#" + i.data.Id);
            bool unread = issues.Exists(i => i.data.HasAnyNotification());
            if (issues.Count == 1)
                SetTexts(ids[0], string.Empty, unread);
            else
                SetTexts(ListUtil.FormString(ids), issues.Count + " " + UserText.SelectedIssues, unread);
        }

        private void SetTexts(string ids, string count, bool unread)
        {
            Text = ids;
            if (idLabel != null)
                idLabel.label.text = ids;
            if (countLabel != null)
            {
                countLabel.label.text = count;
                // The count label is hidden whenever count is empty, which is the single-issue,
                // empty and cleared case.
                countLabel.setEnabled(!string.IsNullOrEmpty(count));
            }
            if (unreadMark != null)
                unreadMark.setEnabled(unread);
        }

        void IClearable.Clear()
        {
            SetTexts(string.Empty, string.Empty, false);
        }

        void IChangeVisible.SetVisible(bool visible)
        {
            if (container != null)
                container.setEnabled(visible);
        }
    }
}
