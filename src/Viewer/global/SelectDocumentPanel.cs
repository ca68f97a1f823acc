/*
 * Lists sheets as clickable rows and reports the one the user picks. Refresh stores the sheets,
 * the highlighted sheet and the callback, then lays out the rows. Clicking a row calls Select with
 * that row's index, which hides the panel and then passes the chosen sheet to the callback.
 * Visible turns the container on or off and raises OnVisibilityChanged.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

/// <summary>
/// Panel of the issue tracker asking which sheet to open when an issue lies on several: one row per
/// sheet, the given one highlighted; a click opens the sheet through the handler and hides the
/// panel.
/// </summary>
public class SelectDocumentPanel : MonoBehaviour
{
    [SerializeField] private iGUIElement container;
    [SerializeField] private iGUIContainer rowsContainer;
    [SerializeField] private iGUIElement closeButton;
    [SerializeField] private float rowHeight = 30f;
    [SerializeField] private Color selectedColor = new Color(0.75f, 0.85f, 1f);

    private readonly List<AutoTxTMarker.SheetFilterWarapper> items = new List<AutoTxTMarker.SheetFilterWarapper>();
    private readonly List<iGUIElement> rows = new List<iGUIElement>();
    private AutoTxTMarker.SheetFilterWarapper selected;
    private Action<AutoTxTMarker.SheetFilterWarapper> onSelect;
    private bool visible;

    public event Action<bool> OnVisibilityChanged;

    public IList<AutoTxTMarker.SheetFilterWarapper> Items { get { return items; } }

    private void Awake()
    {
        if (closeButton != null)
            closeButton.clickCallback += e => Visible = false;
    }

    public bool Visible
    {
        get { return visible; }
        set
        {
            // Returning early means OnVisibilityChanged fires only when the state really changes.
            if (visible == value)
                return;
            visible = value;
            if (container != null)
                container.setEnabled(value);
            if (OnVisibilityChanged != null)
                OnVisibilityChanged(value);
        }
    }

    public void Refresh(List<AutoTxTMarker.SheetFilterWarapper> sheets, AutoTxTMarker.SheetFilterWarapper toSelect, Action<AutoTxTMarker.SheetFilterWarapper> onSelected)
    {
        items.Clear();
        if (sheets != null)
            items.AddRange(sheets);
        selected = toSelect;
        onSelect = onSelected;
        ShowRows();
    }

    private void ShowRows()
    {
        if (rowsContainer == null)
            return;
        // Rows are only ever added and never destroyed; rows beyond the item count are disabled in
        // the loop below and reused by later refreshes.
        while (rows.Count < items.Count)
        {
            var row = rowsContainer.addElement<iGUIButton>();
            // Each row captures its own slot index, so a reused row selects whichever item sits at
            // that index after the latest Refresh.
            int index = rows.Count;
            row.clickCallback += e => Select(index);
            rows.Add(row);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            bool used = i < items.Count;
            rows[i].setEnabled(used);
            if (!used)
                continue;
            rows[i].setLabel(items[i].caption);
            rows[i].setPositionAndSize(new Rect(0, i * rowHeight, 1f, rowHeight));
            rows[i].setBackgroundColor(items[i] == selected ? selectedColor : Color.white);
        }
        // For example, 3 items at 30 give a height of 90. With no items the height is kept at 1
        // rather than 0.
        rowsContainer.setHeight(Mathf.Max(1f, items.Count * rowHeight));
    }

    /// <summary>Opens the sheet of the row at index.</summary>
    public void Select(int index)
    {
        // An index with no item, such as a row left over from a longer list, is ignored.
        if (index < 0 || index >= items.Count)
            return;
        selected = items[index];
        // The callback is read before hiding, so a visibility listener that calls Refresh cannot
        // replace the callback that receives this choice.
        var handler = onSelect;
        Visible = false;
        if (handler != null)
            handler(selected);
    }
}
