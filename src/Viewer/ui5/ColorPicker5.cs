/*
 * Shows a grid of colour buttons and tracks which one is selected. ColorUI5 is one swatch button
 * that forwards its click, and GUIColorPicker5 owns the colour list, builds or reuses one ColorUI5
 * per colour in Init and sends each button's click to Click with that button's position. Click
 * tells a new pick from a repeated pick of the current colour. The grid is shown and hidden
 * through the panel, or through its own object when no panel is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The button of a colour drop-down: it shows the current colour.</summary>
public class ColorUI5 : MonoBehaviour
{
    [SerializeField] Button button;
    [SerializeField] Graphic swatch;

    public event Action clickCallback;

    public Color Color { get; private set; }

    void Awake()
    {
        if (button != null)
            button.onClick.AddListener(() => { if (clickCallback != null) clickCallback(); });
    }

    public void SetData(Color color)
    {
        Color = color;
        if (swatch != null)
            swatch.color = color;
    }
}

/// <summary>
/// The colour grid of a colour drop-down: one button per available colour. Picking a colour
/// raises onSelected with it and its index; picking the selected one raises clickedOnSelected.
/// </summary>
public class GUIColorPicker5 : MonoBehaviour
{
    [SerializeField] GameObject panel;
    [SerializeField] RectTransform itemsContainer;
    [SerializeField] ColorUI5 itemPrefab;

    public event Action<Color, int> onSelected;
    public event Action clickedOnSelected;

    readonly List<Color> colors = new List<Color>();
    readonly List<ColorUI5> items = new List<ColorUI5>();
    /// <summary>
    /// -1 means nothing is selected. Init sets it when the given index is outside the list.
    /// </summary>
    int selectedIndex = -1;

    public bool IsVisible { get { return panel != null ? panel.activeSelf : gameObject.activeSelf; } }

    /// <summary>
    /// Buttons are built only when both the prefab and the container are set; the colours are
    /// stored either way.
    /// </summary>
    public void Init(List<Color> availableColors, int selected)
    {
        colors.Clear();
        colors.AddRange(availableColors);
        selectedIndex = selected >= 0 && selected < colors.Count ? selected : -1;
        if (itemPrefab != null && itemsContainer != null)
        {
            // Items are kept across calls and never destroyed, so new ones are made only for
            // colours beyond the current count.
            while (items.Count < colors.Count)
            {
                var item = Instantiate(itemPrefab, itemsContainer, false);
                // The position is copied into a local before Add, so each lambda keeps its own
                // index. Because a reused item keeps its place, its callback stays right after
                // later Init calls.
                int index = items.Count;
                item.clickCallback += () => Click(index);
                items.Add(item);
            }
            // Surplus items are hidden, not removed. For example, 8 items and 5 colours leave
            // items 5 to 7 inactive.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].gameObject.SetActive(i < colors.Count);
                if (i < colors.Count)
                    items[i].SetData(colors[i]);
            }
        }
    }

    public int SelectedIndex()
    {
        return selectedIndex;
    }

    public void Select(int index)
    {
        // An index out of range is ignored and the old selection stays. No event is raised here.
        if (index >= 0 && index < colors.Count)
            selectedIndex = index;
    }

    public void Toggle()
    {
        ToggleVisible(!IsVisible);
    }

    public void ToggleVisible(bool visible)
    {
        if (panel != null)
            panel.SetActive(visible);
        else
            gameObject.SetActive(visible);
    }

    public void Click(int index)
    {
        if (index < 0 || index >= colors.Count)
            return;
        if (index == selectedIndex)
        {
            if (clickedOnSelected != null)
                clickedOnSelected();
            return;
        }
        selectedIndex = index;
        if (onSelected != null)
            onSelected(colors[index], index);
    }
}
