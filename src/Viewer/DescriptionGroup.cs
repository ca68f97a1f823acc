/*
 * Collapsible category header that owns a list of description rows and shows or hides them as one
 * block. A click on the expand button, or a call to Expand with a state that differs from the
 * current one, flips the button and the expanded flag. It then hides or shows every row and raises
 * Expanded. ResetView and ResetModel put a reused instance back to visible, expanded, order 0,
 * with no rows and a no-op callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using ui.common;
using UnityEngine;
using Action = System.Action;

// ReSharper disable once CheckNamespace
public class DescriptionGroup : MonoBehaviour
{
#pragma warning disable 649
    [SerializeField] private ToggleButton expandButton;
    [SerializeField] private iGUIContainer descriptionsHolder;

    /// <summary>
    /// Rows added through AddDescription; only this group toggles their visibility.
    /// </summary>
    private List<DecriptionRow> descriptions;
#pragma warning restore 649

    /// <summary>
    /// Raised after every toggle, once the rows have been shown or hidden, so listeners can
    /// relayout.
    /// </summary>
    public Action Expanded = delegate {};

    private iGUIContainer holder;

    /// <summary>
    /// Starts true, so the first toggle collapses the group.
    /// </summary>
    private bool expanded = true;

    private void Awake()
    {
        descriptions = new List<DecriptionRow>();
        expandButton.clickCallback += OnExpandClick;
        holder = GetComponent<iGUIContainer>();
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void SetName(string categoryName)
    {
        expandButton.Title = categoryName;
    }

    public void AddDescription(DecriptionRow description)
    {
        descriptions.Add(description);
        // Zeroes the row's y so its placement comes from its order rather than a leftover offset.
        description.GetComponent<iGUIElement>().positionAndSize.y = 0;
        description.descriptionGroupParent = this;
        // Gives the row a no-op Expanded callback so invoking it does nothing.
        description.Expanded = () => { };
    }

    public void Expand(bool state)
    {
        // OnExpandClick toggles unconditionally, so calling it when already in the requested state
        // would invert it.
        if (state == expanded)
        {
            return;
        }
        OnExpandClick();
    }

    private void OnExpandClick()
    {
        expandButton.Toggle();
        expanded = !expanded;
        if (expanded)
        {
            ShowItems();
        }
        else
        {
            HideItems();
        }
        Expanded();
    }

    private void HideItems()
    {
        foreach (DecriptionRow description in descriptions)
        {
            description.Hide(true);
        }
    }

    private void ShowItems()
    {
        // Null entries, including destroyed Unity objects that compare equal to null, are skipped.
        foreach (DecriptionRow description in descriptions.Where(description => description != null))
        {
            description.Hide(false);
        }
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;
    }

    public void ResetView()
    {
        RestoreVisibility();
        holder.order = 0;
        holder.positionAndSize.y = 0;
        // The flag and the button state are reset together so the next click collapses the group
        // again.
        expanded = true;
        expandButton.CurrentState = 0;
    }

    public void ResetModel()
    {
        descriptions.Clear();
        Expanded = () => { };
    }
}
