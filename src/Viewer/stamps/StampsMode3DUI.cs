/*
 * Builds the 3D stamps screen. StampsListUI turns the copied, recent and project stamps into
 * reusable toggle rows and reports the clicked stamp. StampsMode3DUI groups that list with the
 * right panel, buttons, bottom toolbar and gesture blockers, and passes on the engine's late
 * update while it is open. IssuePresetsDropDown mirrors the issue filters panel's presets only
 * between attach and detach, and applies the preset that is picked. UIGesturesBlocker5 claims
 * gestures while the pointer is over a uGUI element. Both lists spawn rows on demand, never
 * destroy them, and disable the ones left over.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The list of stamps to place: the copied stamps, the recent ones, then the project's stamps. A
/// click on a stamp starts placing it (OnStampClickedForCreation); the list mode (collapsed, list,
/// grid) is kept in the settings.
/// </summary>
public class StampsListUI : MonoBehaviour
{
    /// <summary>
    /// The values follow the order of modeButtons: modeButtons[0] selects COLLAPSED, [1] FULL_LIST
    /// and [2] FULL_GRID. Reordering either side swaps the buttons.
    /// </summary>
    public enum ListMode
    {
        COLLAPSED,
        FULL_LIST,
        FULL_GRID
    }

    /// <summary>A stamp the list offers: what is placed, the project stamp behind it (to add to recent), and its group.</summary>
    public struct Entry
    {
        public IStampDataForCreation data;
        /// <summary>
        /// Null for copied stamps, which have no project stamp behind them.
        /// </summary>
        public StampType stamp;
        public StampCategoryType categoryType;
    }

    [SerializeField] iGUIElement container;
    [SerializeField] iGUIElement rowsContainer;
    [SerializeField] ui.common.ToggleButton rowPrefab;
    [SerializeField] float rowHeight = 40f;
    [SerializeField] ui.common.Element createButton;
    [SerializeField] ui.common.Element manageButton;
    [SerializeField] ui.common.Element addDemoButton;
    /// <summary>One button per ListMode, in its order.</summary>
    [SerializeField] ui.common.ToggleButton[] modeButtons;

    public event Action<IStampDataForCreation, StampType, StampCategoryType> OnStampClickedForCreation;
    public event Action OnCreateStamp;
    public event Action OnManageStamps;
    public event Action OnAddDemoStamps;

    readonly List<Entry> entries = new List<Entry>();
    readonly List<ui.common.ToggleButton> rows = new List<ui.common.ToggleButton>();
    /// <summary>
    /// An index into entries, with -1 for no selection. Refresh and Click keep it in range.
    /// </summary>
    int selectedIndex = -1;

    public IList<Entry> Entries { get { return entries; } }
    public int SelectedIndex { get { return selectedIndex; } }
    public bool IsVisible { get; private set; }

    void Awake()
    {
        if (createButton != null)
            createButton.clickCallback += () => { if (OnCreateStamp != null) OnCreateStamp(); };
        if (manageButton != null)
            manageButton.clickCallback += () => { if (OnManageStamps != null) OnManageStamps(); };
        if (addDemoButton != null)
            addDemoButton.clickCallback += () => { if (OnAddDemoStamps != null) OnAddDemoStamps(); };
        if (modeButtons != null)
        {
            for (int i = 0; i < modeButtons.Length; i++)
            {
                // A local copy per iteration, so each button's lambda keeps its own mode and not
                // the final value of i.
                var mode = (ListMode)i;
                modeButtons[i].clickCallback += () => SetCurrentMode(mode);
            }
        }
        // The list rebuilds itself whenever the copied stamps or the project stamps change, even
        // while hidden.
        CopiedStamps.Instance.OnChanged += Refresh;
        LSingleton<Stamps>.Instance.OnChanged += Refresh;
    }

    public ListMode GetCurrentMode()
    {
        return Singleton<SettingsService>.Instance.CurrentSettings.StampListMode;
    }

    public void SetCurrentMode(ListMode mode)
    {
        // The mode is kept in the settings, not in this component, so GetCurrentMode reads it back
        // from there.
        Singleton<SettingsService>.Instance.CurrentSettings.StampListMode = mode;
        RefreshModeButtons();
        Layout();
    }

    public void ToggleVisible(bool visible)
    {
        IsVisible = visible;
        if (container != null)
            container.setEnabled(visible);
        // Showing the list rebuilds it, so it never shows entries left from before it was hidden.
        if (visible)
            Refresh();
    }

    public void ClearSelection()
    {
        selectedIndex = -1;
        for (int i = 0; i < rows.Count; i++)
            rows[i].SetState(false);
    }

    /// <summary>Rebuilds the entries from the copied stamps and the project's stamps.</summary>
    public void Refresh()
    {
        // The selection is held as the entry's data, because indices move when the list is
        // rebuilt.
        var selected = selectedIndex >= 0 && selectedIndex < entries.Count ? entries[selectedIndex].data : null;
        entries.Clear();
        foreach (var copy in CopiedStamps.Instance.Stamps)
        {
            entries.Add(new Entry { data = copy, stamp = null, categoryType = StampCategoryType.Copy });
        }
        var stamps = LSingleton<Stamps>.Instance;
        // Recent stamps also appear again among the project stamps, so one stamp can take two
        // entries.
        foreach (var stamp in stamps.GetRecent())
        {
            entries.Add(new Entry { data = stamp, stamp = stamp, categoryType = StampCategoryType.Recent });
        }
        foreach (var stamp in stamps.GetStamps())
        {
            var type = stamp.category is StampNoCategory ? StampCategoryType.NoCategory : StampCategoryType.Regular;
            entries.Add(new Entry { data = stamp, stamp = stamp, categoryType = type });
        }
        // Reference match on data, first hit wins. A stamp that is both recent and regular is
        // reselected at its recent position; a stamp that is gone clears the selection to -1.
        selectedIndex = selected != null ? entries.FindIndex(e => e.data == selected) : -1;
        if (addDemoButton != null)
            addDemoButton.setEnabled(entries.Count == 0);
        RefreshRows();
        RefreshModeButtons();
    }

    public void Click(int index)
    {
        // Indices out of range are ignored, so a click on a stale row does nothing.
        if (index < 0 || index >= entries.Count)
            return;
        selectedIndex = index;
        for (int i = 0; i < rows.Count; i++)
            rows[i].SetState(i == index);
        var entry = entries[index];
        if (OnStampClickedForCreation != null)
            OnStampClickedForCreation(entry.data, entry.stamp, entry.categoryType);
    }

    void RefreshRows()
    {
        if (rowPrefab == null || rowsContainer == null)
            return;
        while (rows.Count < entries.Count)
        {
            var row = rowPrefab.Spawn(rowsContainer.transform);
            // Captured per row, so the row always clicks its own slot. Rows are reused across
            // refreshes, so slot i shows whatever entry is i now.
            int index = rows.Count;
            row.clickCallback += () => Click(index);
            rows.Add(row);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            bool used = i < entries.Count;
            // Surplus rows are hidden rather than destroyed. For example, 5 rows with 3 entries
            // leaves rows 3 and 4 disabled.
            rows[i].setEnabled(used);
            if (!used)
                continue;
            var data = entries[i].data;
            // With an empty description the title is the abbreviation alone; otherwise the
            // abbreviation and description are separated by two spaces.
            rows[i].Title = string.IsNullOrEmpty(data.desc) ? data.ABR : data.ABR + "  " + data.desc;
            rows[i].backgroundColor = ColorsDef.ConvertToColor(data.colorEnum);
            rows[i].SetState(i == selectedIndex);
        }
        Layout();
    }

    /// <summary>Rows one under the other; the grid puts them in columns, collapsed shows the first row only.</summary>
    void Layout()
    {
        var mode = GetCurrentMode();
        int columns = mode == ListMode.FULL_GRID ? 3 : 1;
        // The loop stops at entries.Count, so rows that RefreshRows disabled stay disabled.
        for (int i = 0; i < rows.Count && i < entries.Count; i++)
        {
            // Collapsed keeps row 0 and the selected row visible. The other modes show every used
            // row.
            rows[i].setEnabled(mode != ListMode.COLLAPSED || i == 0 || i == selectedIndex);
            // Only Y is set. In the grid, row i sits at line i/3, so with a rowHeight of 40, entry
            // 4 lands at y 40.
            rows[i].setY((i / columns) * rowHeight);
        }
    }

    void RefreshModeButtons()
    {
        if (modeButtons == null)
            return;
        var mode = (int)GetCurrentMode();
        for (int i = 0; i < modeButtons.Length; i++)
            modeButtons[i].SetState(i == mode);
    }
}

/// <summary>
/// The 3D stamps screen's UI: the stamps list, the right panel of the selected stamp, the buttons,
/// the positioning bubble prefab, the bottom toolbar with the filter presets, and the gesture system
/// with the blockers of its iGUI and uGUI parts.
/// </summary>
public class StampsMode3DUI : MonoBehaviour, IStamp3DCreateUI, IStamp3DSelectUI
{
    public StampsListUI list;
    public GestureSystem gestureSystem;
    public GUIGesturesHandler guiBlockers;
    public UIGesturesBlocker5 guiBlockers5;
    public StampsBottomToolbar bottomToolbar;

    [SerializeField] iGUIElement container;
    [SerializeField] SceneStampPositionningGO _stampPrefab;
    [SerializeField] StampModeRightPanel _rightPanel;
    [SerializeField] Button _cancel;
    [SerializeField] Button _manageStamps;
    [SerializeField] Button _createStamp;
    [SerializeField] Button _close;
    [SerializeField] iGUIElement selectModeGroup;
    [SerializeField] iGUIElement createModeGroup;

    public event Action Update;

    public SceneStampPositionningGO stampPrefab { get { return _stampPrefab; } }
    public StampModeRightPanel rightPanel { get { return _rightPanel; } }
    public Button cancel { get { return _cancel; } }
    public Button manageStamps { get { return _manageStamps; } }
    public Button createStamp { get { return _createStamp; } }
    public Button close { get { return _close; } }

    public bool IsOpen { get; private set; }

    /// <summary>The engine's frame update, passed on to the placing mode.</summary>
    void LateUpdate()
    {
        // Update subscribers run only while the screen is open, after the engine's Update of this
        // frame.
        if (IsOpen && Update != null)
            Update();
    }

    public void Open()
    {
        IsOpen = true;
        if (container != null)
            container.setEnabled(true);
    }

    public void Close()
    {
        IsOpen = false;
        if (container != null)
            container.setEnabled(false);
    }

    /// <summary>Shows or hides the buttons of the current mode (selecting or placing).</summary>
    void IStamp3DCreateUI.ToggleVisible(bool visible)
    {
        // The placing-mode and selecting-mode button groups are toggled separately, one per
        // interface.
        if (createModeGroup != null)
            createModeGroup.setEnabled(visible);
    }

    void IStamp3DSelectUI.ToggleVisible(bool visible)
    {
        if (selectModeGroup != null)
            selectModeGroup.setEnabled(visible);
    }

    public void Fill(input2.Input2Log log)
    {
        log.Add("Stamps 3D" + (IsOpen ? string.Empty : " (closed)"));
    }
}

/// <summary>The bottom toolbar of the stamps screens: the filter presets drop-down.</summary>
public class StampsBottomToolbar : MonoBehaviour
{
    public IssuePresetsDropDown presetsDropDown;
    [SerializeField] iGUIElement dropDownHolder;

    public void SetVisibleDropDown(bool visible)
    {
        if (dropDownHolder != null)
            dropDownHolder.setEnabled(visible);
    }
}

/// <summary>
/// A drop-down of the issue filters panel's presets: choosing one applies it. While attached it
/// follows the presets of the panel (the current one highlighted).
/// </summary>
public class IssuePresetsDropDown : MonoBehaviour
{
    [SerializeField] ui.common.Element caption;
    [SerializeField] iGUIElement itemsContainer;
    [SerializeField] ui.common.ToggleButton itemPrefab;
    [SerializeField] float itemHeight = 32f;

    readonly List<issue.PresetCore> presets = new List<issue.PresetCore>();
    readonly List<ui.common.ToggleButton> items = new List<ui.common.ToggleButton>();
    int selectedIndex = -1;

    public bool IsAttached { get; private set; }
    public IList<issue.PresetCore> Presets { get { return presets; } }
    public int SelectedIndex { get { return selectedIndex; } }

    public void AttachToFiltersAndRefresh()
    {
        IsAttached = true;
        Refresh();
    }

    public void DetachFromFiltersAndClear()
    {
        IsAttached = false;
        presets.Clear();
        selectedIndex = -1;
        RefreshItems();
    }

    public void Refresh()
    {
        if (!IsAttached)
            return;
        presets.Clear();
        // The panel returns a copy of its presets and, through out, the index of the current one,
        // which becomes the highlight.
        presets.AddRange(IssueFiltersPanel.Instance.GetCopyOfCurrentPresets(out selectedIndex));
        RefreshItems();
    }

    public void Select(int index)
    {
        // Ignored while detached or when the index is out of range, so stale items cannot apply a
        // preset.
        if (!IsAttached || index < 0 || index >= presets.Count)
            return;
        selectedIndex = index;
        // Applying goes through the filters panel. The drop-down only tracks which item was
        // chosen.
        IssueFiltersPanel.Instance.ApplyPreset(presets[index]);
        RefreshItems();
    }

    void RefreshItems()
    {
        if (caption != null)
            caption.Title = selectedIndex >= 0 && selectedIndex < presets.Count ? presets[selectedIndex].nameStr : string.Empty;
        if (itemPrefab == null || itemsContainer == null)
            return;
        while (items.Count < presets.Count)
        {
            var item = itemPrefab.Spawn(itemsContainer.transform);
            // Captured per item, so each item selects its own slot.
            int index = items.Count;
            item.clickCallback += () => Select(index);
            items.Add(item);
        }
        for (int i = 0; i < items.Count; i++)
        {
            bool used = i < presets.Count;
            items[i].setEnabled(used);
            if (!used)
                continue;
            items[i].Title = presets[i].nameStr;
            items[i].SetState(i == selectedIndex);
            // Items are stacked by index. With an itemHeight of 32, the third item (i 2) sits at y
            // 64.
            items[i].setY(i * itemHeight);
        }
    }
}

/// <summary>
/// Keeps gestures away from what lies under the uGUI: a press, click or wheel over a uGUI element is
/// taken here, so the scene behind does not get it.
/// </summary>
public class UIGesturesBlocker5 : MonoBehaviour, IGestureHandler
{
    /// <summary>
    /// Every check asks only whether a uGUI element is hovered. The mouse position passed in is not
    /// used.
    /// </summary>
    static bool Over { get { return UIHelper.IsAnyElementHovered; } }

    /// <summary>
    /// Returning true claims the gesture. Each handler claims only while the pointer is over uGUI.
    /// </summary>
    public bool BlockMouseDown(Vector2 mouse) { return Over; }
    public bool Click(Vector2 mouse) { return Over; }
    public bool DoubleClick(Vector2 mouse) { return Over; }
    public bool Press(Vector2 mouse) { return Over; }
    public bool Hover(Vector2 mouse) { return Over; }
    public bool DragStart(Vector2 mouseFrom, Vector2 delta) { return Over; }
    /// <summary>
    /// A claimed drag is swallowed. Nothing is moved and no drag state is kept.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta) { }
    public void FinishDrag() { }
    public bool Wheel(Vector2 center, float value) { return Over; }
    public bool ZoomGesture(Vector2 center, float value) { return Over; }
}
