/*
 * Drives the control panel for comparing two sheet versions. The panel has a colors mode with a
 * slider and a color switch, a single mode that shows one of the two sheets, and a collapsed
 * layout. Apart from collapsing, user actions only turn into events and statistics; the mode
 * changes just when the owner calls RefreshCompareSettings, which sets toggles, slider and layout
 * through ToggleView. The colorsMode and collapsed fields hold the last layout, so collapsing
 * keeps the mode and the S hotkey can reach the collapsed-single switch. Input reaches the
 * triggers through IConsumer only while the container is active.
 */
using ui5;
using input2;
using input2.triggerTypes;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SheetCompareControlsUI : MonoBehaviour, IToggleConsumer
{
    [SerializeField] public RectTransform areaRect;
    public float SizeFromLeftRequired => 328;

    [SerializeField] GameObject container;

    [SerializeField] Button close;
    [SerializeField] Button align;

    [SerializeField] ButtonToggle5 colorsModeToggle;
    [SerializeField] ButtonToggle5 singleModeToggle;
    [SerializeField] ButtonToggle5 collapseToggle;

    [SerializeField] SheerCompareVersioinUI sheetCurrent;
    [SerializeField] SheerCompareVersioinUI sheetCompare;

    [SerializeField] Slider slider;
    [SerializeField] Button colorsSwitcher;
    [SerializeField] Button singleSwitcher;



    [Header("layout")]
    [SerializeField] GameObject modesBar;
    [SerializeField] GameObject slidersAndSwitch;
    [SerializeField] GameObject singleModeSwitch;

    [SerializeField] GameObject additionalLayoutPanel1;
    [SerializeField] GameObject additionalLayoutPanel2;


    [NonSerialized] bool  collapsed = false;

    [NonSerialized] bool  colorsMode = true;

    /// <summary>
    /// Sheet entries are initialised first, the current one with false and the compare one with
    /// true. The slider listener is removed before it is added, so it is registered once.
    /// </summary>
    void Awake()
    {
        sheetCurrent.Init(false);
        sheetCompare.Init(true);

        slider.onValueChanged.RemoveListener(HandleSliderChanged);
        slider.onValueChanged.AddListener(HandleSliderChanged);

        colorsModeToggle.clickCallback += ColorsModeToggle_clickCallback;
        singleModeToggle.clickCallback += SingleModeToggle_clickCallback;

        sheetCurrent.OnClick += () => OnSheetCurrentClick?.Invoke();
        sheetCompare.OnClick += () => OnSheetCompareClick?.Invoke();

        singleSwitcher.onClick.AddListener(SwitchSingle);
        colorsSwitcher.onClick.AddListener(SwitchColors);

        collapseToggle.clickCallback += CollapseToggle_clickCallback;

        close.onClick.AddListener(() => { OnClose?.Invoke(); });
        align.onClick.AddListener(() => { OnAlign?.Invoke(); });

        InitHotkeys();
    }

    public event Action         OnSetColorsMode;
    public event Action         OnSetSingleMode;

    public event Action         OnSheetCurrentClick;
    public event Action         OnSheetCompareClick;

    public event Action<SheetCompare.Colors> OnColorsChange;
    public event Action                      OnSwitchColors;
    public event Action                      OnSwitchSingle;
    public event Action                      OnAlign;
    public event Action                      OnClose;


    public bool Visible
    {
        get { return container.activeSelf; }
        set { container.SetActive(value); }
    }

    public void SetNameAndVersion(bool currentSheet, string sheetName, string versionNumber, IZenrovex zenrovex)
    {
        var toChange = currentSheet ? sheetCurrent : sheetCompare;
        toChange.SetNameAndVersion(sheetName, versionNumber, zenrovex);
    }

    /// <summary>
    /// Colors settings win when both are present; single is checked only when colors is null. If
    /// both are null, only an error is logged and the panel stays as it was.
    /// </summary>
    public void RefreshCompareSettings(SheetCompare.ModeSettings settings)
    {
        if(settings.colors != null)
        {
            SetColorsMode(settings.colors.Value);
            return;
        }

        if(settings.single != null)
        {
            SetSingleMode(settings.single.Value == SheetCompare.MODE_SINGLE.FIRST_SHEET);
            return;
        }

        Debug.LogError("Exception: SetCompareSettings null");
    }




    /// <summary>
    /// In colors mode neither sheet entry is toggled on. The color switch is interactable only when
    /// Helper.CanSwitch allows it for the given colors, and the collapsed state is kept.
    /// </summary>
    void SetColorsMode(SheetCompare.Colors colors)
    {
        sheetCurrent.Toggle(false);
        sheetCompare.Toggle(false);
        SetColors(colors);
        SetColorSwitchInteractable(SheetCompare.Helper.CanSwitch(colors));
        ToggleView(colorsMode: true, collapsed);
    }

    /// <summary>
    /// Exactly one sheet entry is toggled on: the current sheet when firstSelected is true,
    /// otherwise the compare sheet.
    /// </summary>
    void SetSingleMode(bool firstSelected)
    {
        sheetCurrent.Toggle(firstSelected);
        sheetCompare.Toggle(!firstSelected);
        ToggleView(colorsMode: false, collapsed);
    }

    /// <summary>
    /// The minimize statistic is recorded only when going from expanded to collapsed, with a
    /// separate stat for each mode; expanding records nothing.
    /// </summary>
    void CollapseToggle_clickCallback()
    {
        // === Statistics
        if (!this.collapsed)
        {
            if (this.colorsMode)
            {
                Statistics.AddStat(vim.StatActionType.eSHEET_MODE_COMPARE_COLOR_MINIMIZE_TOOL_PANEL);
            }
            else
            {
                Statistics.AddStat(vim.StatActionType.eSHEET_MODE_COMPARE_SINGLE_MINIMIZE_TOOL_PANEL);
            }
        }
        ToggleView(colorsMode, !collapsed);
    }

    /// <summary>
    /// Clicking the toggle while it reports on does nothing. Otherwise a statistic is recorded and
    /// the owner is asked to switch modes.
    /// </summary>
    void SingleModeToggle_clickCallback()
    {
        if (singleModeToggle.IsOn)
            return;

        Statistics.AddStat(vim.StatActionType.eSHEET_MODE_COMPARE_SINGLE_MODE);
        OnSetSingleMode?.Invoke();
    }

    void SwitchSingle()
    {
        OnSwitchSingle?.Invoke();
    }

    void ColorsModeToggle_clickCallback()
    {
        if (colorsModeToggle.IsOn)
            return;

        Statistics.AddStat(vim.StatActionType.eSHEET_MODE_COMPARE_COLOR_MODE);
        OnSetColorsMode?.Invoke();
    }

    void SwitchColors()
    {
        OnSwitchColors?.Invoke();
    }

    /// <summary>
    /// Layout table for the two flags. Colors expanded: modes bar, sheets and slider are shown.
    /// Colors collapsed: modes bar and sheets are hidden, while the slider and both additional
    /// panels are shown. Single expanded: modes bar, sheets and single switch are shown. Single
    /// collapsed: only the sheets stay visible.
    /// </summary>
    void ToggleView(bool colorsMode, bool collapsed)
    {
        this.colorsMode = colorsMode;
        this.collapsed = collapsed;

        colorsModeToggle.SetState(colorsMode);
        singleModeToggle.SetState(!colorsMode);

        collapseToggle.SetState(! collapsed);
        modesBar.SetActive(!collapsed);

        bool showSheets = colorsMode ? !collapsed : true;
        sheetCurrent.SetVisible(showSheets);
        sheetCompare.SetVisible(showSheets);

        slidersAndSwitch.SetActive(colorsMode);
        singleModeSwitch.SetActive(!colorsMode && !collapsed);

        bool showAdditionalPanels = colorsMode && collapsed;
        additionalLayoutPanel1.SetActive(showAdditionalPanels);
        additionalLayoutPanel2.SetActive(showAdditionalPanels);
    }

    void SetColorSwitchInteractable(bool interactable)
    {
        colorsSwitcher.interactable = interactable;
    }

    /// <summary>
    /// The listener is removed while the value is set, so colors pushed from the owner do not fire
    /// OnColorsChange back to it.
    /// </summary>
    void SetColors(SheetCompare.Colors colors)
    {
        slider.onValueChanged.RemoveListener(HandleSliderChanged);
        slider.value = (int)colors;
        slider.onValueChanged.AddListener(HandleSliderChanged);
    }

    /// <summary>
    /// The slider value is rounded to the nearest integer and mapped back to Colors, the inverse of
    /// the int cast in SetColors.
    /// </summary>
    void HandleSliderChanged(float arg0)
    {
        var colors = aux.EnumUtil.FromInt(Mathf.RoundToInt(arg0), SheetCompare.Colors.A_100_100_B);
        OnColorsChange?.Invoke(colors);
    }

    List<TriggerData>   triggers;
    /// <summary>
    /// Both switch buttons and the third trigger share the S key. The third trigger fires
    /// SwitchSingle only when the panel is collapsed in single mode, the one layout where
    /// ToggleView hides the single switch button, so S still switches there.
    /// </summary>
    void InitHotkeys()
    {
        this.triggers = new List<TriggerData>();
        triggers.Add( TriggerData.GenerateWithTooltip(colorsSwitcher, colorsSwitcher.GetComponent<StaticTooltip>(), new HotKeyConfig(KeyCode.S)) );
        triggers.Add( TriggerData.GenerateWithTooltip(singleSwitcher, singleSwitcher.GetComponent<StaticTooltip>(), new HotKeyConfig(KeyCode.S)) );
        triggers.Add( new TriggerData("switch for collapsed single mode", SwitchSingle, ()=> collapsed && !colorsMode, KeyCode.S) );
    }

    /// <summary>
    /// Input is consumed only while the container is active.
    /// </summary>
    bool IToggleConsumer.IsActive => Visible;

    void IConsumer.Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Sheet Compare Controls");
        TriggerData.Fill(log, triggers, oneTriggerMaxSetGuarantee: true);
    }

}
