/*
 * Shows one key/value row of a searchable table and lets the row expand when its value text is
 * clipped. Set stores lowercase copies of both strings, and Contains matches against them.
 * Contains also records whether the key or the value matched, and SelectItem and HighlightItem
 * read those flags to choose which backgrounds to color. The row height switches between
 * initialHeight, captured in Awake, and fullHeight, computed in Set. Expanded tells listeners
 * about each switch. ResetView and ResetModel return the row's layout and data to their starting
 * state.
 */
using iGUI;
using UnityEngine;
using ui.text;
using ui.common;

public class DecriptionRow : MonoBehaviour, SearchableItem
{

    [SerializeField] TextControl key;
    [SerializeField] TextControl value;

    [SerializeField] iGUIPanel valueBackground;
    public Color defaultColor, highlightColor, selectionColor;

    public float height;

    public ToggleButton expandButton;
    iGUIContainer holder;

    /// <summary>
    /// Starts as an empty delegate so OnExpand can call it with no null check. ResetModel puts the
    /// empty delegate back, which drops every subscriber.
    /// </summary>
    public System.Action Expanded = () => { };

    string keyText;
    string valueText;
    /// <summary>
    /// These hold the result of the last Contains call, so Contains must run before SelectItem or
    /// HighlightItem for the colors to match the current search.
    /// </summary>
    bool keyContains;
    bool valueContains;

    float fullHeight;
    float initialHeight;

    public DescriptionGroup descriptionGroupParent;

    public bool IsHided()
    {
        return !holder.enabled;
    }

    public DescriptionGroup GetGroupParent()
    {
        return descriptionGroupParent;
    }

    public bool Contains(string searchString)
    {
        // An empty search clears both flags, so any later highlight or select call paints only the
        // default color.
        if (string.IsNullOrEmpty(searchString))
        {
            keyContains = false;
            valueContains = false;
            return false;
        }

        // keyText is already lowercase from Set, so lowercasing the search makes the match ignore
        // case. For example, the search "WID" matches the key "Width" because "width" contains
        // "wid".
        keyContains = keyText.Contains(searchString.ToLower());
        valueContains = valueText.Contains(searchString.ToLower());
        return keyContains || valueContains;
    }

    public void SelectItem()
    {
        key.backgroundColor = keyContains ? selectionColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? selectionColor : defaultColor;
    }

    public void HighlightItem()
    {
        key.backgroundColor = keyContains ? highlightColor : defaultColor;
        valueBackground.backgroundColor = valueContains ? highlightColor : defaultColor;
    }

    public void RemoveHighlighting()
    {
        key.backgroundColor = defaultColor;
        valueBackground.backgroundColor = defaultColor;
    }

    public void RestoreVisibility()
    {
        holder.enabled = true;
    }

    public void ResetView()
    {
        RestoreVisibility();
        RemoveHighlighting();
        // Collapses fullHeight to initialHeight, so the row looks unexpanded until Set computes a
        // new fullHeight.
        fullHeight = height = initialHeight;
        holder.order = 0;
        holder.positionAndSize.y = 0;
    }

    public void ResetModel()
    {
        keyText = string.Empty;
        valueText = string.Empty;
        keyContains = false;
        valueContains = false;
        descriptionGroupParent = null;
        Expanded = () => { };
    }

    public float GetYPosition()
    {
        return holder.getAbsoluteRectNonScaled().y;
    }

    public float GetOrder()
    {
        return holder.order;
    }

    public void SetOrder(int order)
    {
        holder.order = order;
    }

    public void Hide(bool state)
    {
        holder.setEnabled(!state);
    }

    void Awake()
    {
        holder = GetComponent<iGUIContainer>();
        // The height laid out at Awake becomes the collapsed height that every reset and collapse
        // returns to.
        initialHeight = height = holder.getAbsoluteRectNonScaled().height;
        if (expandButton != null) expandButton.clickCallback += OnExpand;
    }

    void OnExpand()
    {
        expandButton.Toggle();
        // The state is read after the toggle: state 1 picks the collapsed height, and any other
        // state picks the fullHeight that Set computed.
        height = expandButton.CurrentState == 1 ? initialHeight : fullHeight;
        holder.setHeight(height);
        // Listeners run after the resize, so they see the new height when they lay the table out
        // again.
        Expanded();
        value.RefreshVisibleText();
    }


    public void Set(string keyStr, string valStr)
    {
        // A string longer than 5000 characters is replaced by an empty one, both on screen and for
        // searching.
        if (keyStr.Length > 5000) keyStr = string.Empty;
        if (valStr.Length > 5000) valStr = string.Empty;

        keyText = keyStr.ToLower();
        valueText = valStr.ToLower();

        key.Value = keyStr;
        value.Value = valStr;

        // IsClipped is checked only after the value is assigned, so it reflects the new text.
        if (value.IsClipped)
        {
            // A row without an expand button still takes clipped text; it just cannot expand.
            if (expandButton != null) expandButton.CurrentState = 1;
            if (expandButton != null) expandButton.enabled = true;
            // The full height adds 20 to the text's required height, so a required height of 130
            // gives 150.
            fullHeight = value.RequiredHeight() + 20;
        }
        else
        {
            if (expandButton != null) expandButton.CurrentState = 0;
            if (expandButton != null) expandButton.enabled = false;
            // Unclipped text never needs more room, so the button is disabled and both heights are
            // equal.
            fullHeight = initialHeight;
        }
    }
}
