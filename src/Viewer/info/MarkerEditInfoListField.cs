/*
 * Displays a list-valued field as two labels: the item's own entries and the entries inherited
 * from a parent. Each list passes through a HashSet, so repeats within a list are dropped. Data
 * arrives in one of two ways. The first is the generic Show, which the base class drives when a
 * controller refreshes. The second is Refresh with team users, which shows names only and raises
 * the height change itself because it does not go through the base Refresh. Init must run before
 * either one, so that the caption is set and both lists exist.
 */
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// A list field of the info panel (tags, watchers): the items of the item itself, then the
    /// items inherited from a parent template, each once.
    /// </summary>
    public class MarkerEditInfoListField : MarkerInfoFieldView<MarkerEditInfoListField.RefreshData>
    {
        public struct RefreshData
        {
            public List<string> mainList;
            public List<string> inheritedList;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private iGUILabel captionLabel;
        [SerializeField] private iGUILabel mainLabel;
        [SerializeField] private iGUILabel inheritedLabel;

        public string Caption { get; private set; }
        public List<string> MainItems { get; private set; }
        public List<string> InheritedItems { get; private set; }

        /// <summary>Sets the caption (called in Awake of the panel, see MarkerInfoGuiElements).</summary>
        public void Init(string caption)
        {
            Caption = caption;
            if (captionLabel != null)
                captionLabel.label.text = UserText.GetLocalizedString(caption);
            // Starting with empty lists means MainItems and InheritedItems are never null once
            // Init has run.
            MainItems = new List<string>();
            InheritedItems = new List<string>();
        }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);

            HashSet<string> mainSet, inheritedSet;
            MarkersHelper.GetSets(data.mainList, data.inheritedList, out mainSet, out inheritedSet);
            // A HashSet has no defined order, so the displayed order may differ from the order of
            // the source lists.
            MainItems = new List<string>(mainSet);
            InheritedItems = new List<string>(inheritedSet);
            ShowLists();
        }

        /// <summary>Shows users (the multi-issue panel's watchers to add) by name.</summary>
        public void Refresh(List<ralveto.Project.TeamUser> users)
        {
            // A null user list shows as an empty own list, which ShowLists renders as the None
            // text.
            MainItems = users != null ? users.ConvertAll(u => u.FullName) : new List<string>();
            InheritedItems = new List<string>();
            ShowLists();
            CallHeightChanged();
        }

        protected override void ClearView()
        {
            MainItems = new List<string>();
            InheritedItems = new List<string>();
            ShowLists();
        }

        private void ShowLists()
        {
            // An empty own list shows the None text rather than a blank label, while the inherited
            // label is hidden when it is empty.
            if (mainLabel != null)
                mainLabel.label.text = MainItems.Count > 0 ? ListUtil.FormString(MainItems) : UserText.None;
            if (inheritedLabel != null)
            {
                inheritedLabel.label.text = ListUtil.FormString(InheritedItems);
                inheritedLabel.setEnabled(InheritedItems.Count > 0);
            }
        }
    }
}
