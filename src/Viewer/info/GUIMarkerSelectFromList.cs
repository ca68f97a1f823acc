/*
 * Keeps the full item list, a filtered subset of it and a pool of button rows that grows to the
 * longest subset and is then reused. ShowList loads the items, the preselected item, whether
 * "none" may be picked and the return handler, then clears the search text and filters. Each
 * change of the search text filters again through ApplyFilter and ShowRows. A row click goes
 * through Pick to the handler with the item now shown at that row's index, and the none button
 * returns null when none is allowed. ClearEditor drops the items, selection and handler and
 * disables every row.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// An editor picking one item of a list (a user, a stamp abbreviation): the rows shown are the
    /// items whose caption contains the search text; a click on a row returns its item.
    /// </summary>
    public abstract class GUIMarkerSelectFromList<ITEM, DATA> : GUIMarkerEditBase<DATA> where ITEM : class
    {
        [SerializeField] private iGUITextfield searchField;
        [SerializeField] private iGUIContainer rowsContainer;
        [SerializeField] private iGUIElement noneButton;
        [SerializeField] private iGUILabel noMatchesFoundLabel;
        [SerializeField] private float rowHeight = 30f;
        [SerializeField] private Color selectedColor = new Color(0.75f, 0.85f, 1f);

        /// <summary>
        /// items is the unfiltered list from ShowList; shown is the subset matching the search, in
        /// the same order; rows never shrinks, and row i displays shown[i].
        /// </summary>
        private readonly List<ITEM> items = new List<ITEM>();
        private readonly List<ITEM> shown = new List<ITEM>();
        private readonly List<iGUIElement> rows = new List<iGUIElement>();
        private ITEM selected;
        private bool canSelectNone;
        private Action<ITEM> onReturn;

        public IList<ITEM> ShownItems { get { return shown; } }

        protected abstract string GetCaption(ITEM item);

        protected abstract bool IsSame(ITEM a, ITEM b);

        protected virtual void Awake()
        {
            if (searchField != null)
                searchField.valueChangeCallback += e => ApplyFilter();
            // canSelectNone is read when the button is clicked, so the value set by the latest
            // ShowList applies.
            Subscribe(noneButton, () => { if (canSelectNone) Return(null); });
        }

        protected void ShowList(IEnumerable<ITEM> newItems, ITEM toSelect, bool noneAllowed, Action<ITEM> returnHandler)
        {
            items.Clear();
            if (newItems != null)
                items.AddRange(newItems);
            selected = toSelect;
            canSelectNone = noneAllowed;
            onReturn = returnHandler;
            if (noneButton != null)
                noneButton.setEnabled(canSelectNone);
            // Without this the previous search text would filter the new list.
            if (searchField != null)
                searchField.setValue(string.Empty);
            // Filters with the empty text, so shown starts with every item.
            ApplyFilter();
        }

        public string SearchText
        {
            get { return searchField != null ? searchField.value : string.Empty; }
            set { if (searchField != null) searchField.setValue(value); }
        }

        private void ApplyFilter()
        {
            string text = SearchText;
            shown.Clear();
            // An empty text keeps every item; otherwise the caption must contain the text ignoring
            // case, e.g. "ann" keeps "Joanna".
            foreach (var item in items)
                if (string.IsNullOrEmpty(text) || aux.TypeHelper.ContainsCaseInsensitive(GetCaption(item), text))
                    shown.Add(item);
            ShowRows();
        }

        private void ShowRows()
        {
            if (rowsContainer != null)
            {
                // A new button captures its own index, so the third button created always calls
                // Pick(2); Pick reads shown at click time, so after a new filter the same button
                // returns whatever item then sits at that index.
                while (rows.Count < shown.Count)
                {
                    var row = rowsContainer.addElement<iGUIButton>();
                    int index = rows.Count;
                    row.clickCallback += e => Pick(index);
                    rows.Add(row);
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    bool used = i < shown.Count;
                    rows[i].setEnabled(used);
                    // Rows past the shown count are disabled, not destroyed, so a later longer
                    // list reuses them.
                    if (!used)
                        continue;
                    rows[i].setLabel(GetCaption(shown[i]));
                    // Row i starts at i * rowHeight: with 30, the fourth row starts at 90.
                    rows[i].setPositionAndSize(new Rect(0, i * rowHeight, 1f, rowHeight));
                    // Matching uses IsSame, so an item equal to the selected one is highlighted
                    // even when it is another object.
                    rows[i].setBackgroundColor(selected != null && IsSame(shown[i], selected) ? selectedColor : Color.white);
                }
                // Height follows the row count, e.g. 4 rows of 30 give 120; with no rows it stays
                // at 1.
                rowsContainer.setHeight(Mathf.Max(1f, shown.Count * rowHeight));
            }
            if (noMatchesFoundLabel != null)
            {
                // Shown only when there are items but the search hides all of them; an empty list
                // shows no message.
                noMatchesFoundLabel.setEnabled(items.Count > 0 && shown.Count == 0);
                noMatchesFoundLabel.label.text = aux.UserText.NoMatchesFound;
            }
        }

        /// <summary>Picks the shown row at index.</summary>
        public void Pick(int index)
        {
            // An index outside the shown rows is ignored.
            if (index < 0 || index >= shown.Count)
                return;
            // Stored before returning, so a later ShowRows highlights the picked item.
            selected = shown[index];
            Return(selected);
        }

        private void Return(ITEM item)
        {
            if (onReturn != null)
                onReturn(item);
        }

        protected override void ClearEditor()
        {
            // With shown empty, ShowRows disables all rows and sets the container height to 1.
            items.Clear();
            shown.Clear();
            selected = null;
            onReturn = null;
            ShowRows();
        }
    }
}
