/*
 * Renders one marker row on the iGUI layer and forwards its button clicks as plain events.
 * MarkerElement2 binds itself through Refresh, which caches the element and its marker data.
 * Refresh then runs RefreshData for labels, stamp, status, priority and type icon,
 * RefreshSelectedState for the mode buttons, and UpdateView for colours and indicators.
 * RefreshSelectedState and UpdateView read the cached element and data, so Refresh must run before
 * either is called on its own. No click changes state here; each callback only raises an event for
 * the bound element to handle.
 */
using System;
using System.Collections.Generic;
using aux;
using iGUI;
using markup;
using ui;
using ui.common;
using UnityEngine;
using static vim.Marker;

public class MarkerElementView : MonoBehaviour, IView
{
    /// <summary>
    /// Button-container margins and text left offset for normal rows and for stamp rows.
    /// RefreshData switches to the stamp values when the marker is a stamp.
    /// </summary>
    private int btnsMarginNormal = 8;
    private int btnsMarginStmap = 5;
    private int textLeftOffsetStamp = 32;

    #region Serialized Fields 
    [SerializeField]
    iGUIElement container = null;

    [SerializeField]
    Area areaButton = null;

    [SerializeField]
    iGUIElement btnsContainer = null;

    [SerializeField]
    ToggleButton selectBtn = null;
    [SerializeField]
    ToggleButton selectMultipleBtn = null;
    [SerializeField]
    ToggleButton deleteBtn = null;

    [SerializeField]
    Element labelId = null;
    [SerializeField]
    Element labelNum = null;
    [SerializeField]
    Element labelWho = null;

    [SerializeField]
    iGUILabel labelNotificationsNum = null;
    [SerializeField]
    Element text = null;

    [SerializeField]
    iGUIElement newIndicatorContainer = null;
    [SerializeField]
    iGUIElement deadlineIndicatorContainer = null;
    [SerializeField]
    iGUIElement notificationContainer = null;

    [SerializeField]
    iGUIElement notificationBackground = null;
    [SerializeField]
    iGUIElement markerBackground = null;

    [SerializeField]
    iGUIElement highlightBordersContainer = null;

    [SerializeField]
    iGUIElement clashIdentificator = null;

    [SerializeField]
    iGUIElement Identificator3d2d = null;

    [SerializeField]
    Element typeTextureElement = null;

    [SerializeField]
    Texture2D typeTexture3d = null;
    [SerializeField]
    Texture2D typeTexture2d = null;
    [SerializeField]
    Texture2D typeTextureFromBCF = null;

    [SerializeField]
    Element priorityIcon = null;
    [SerializeField]
    Element priorityBack = null;

    [SerializeField]
    List<iGUIElement> highlightBorders = null;

    [SerializeField]
    MarkerStatus guiStatus = null;

    [SerializeField]
    List<iGUIElement> offlineElements = null;

    [SerializeField]
    GUIToggleClashGroup clashGroupToggle = null;

    [SerializeField]
    iGUIElement stampContainer = null;
    [SerializeField]
    Element stampWhite = null;
    [SerializeField]
    Element stampStrokeAndText = null;

    [SerializeField]
    Element procoreRfiIcon = null;
    #endregion

    /// <summary>
    /// Element last passed to Refresh. RefreshSelectedState, UpdateView and AreaDetailClicked all
    /// read it, so they cannot run before the first Refresh.
    /// </summary>
    MarkerElement2 elem;

    public event Action onSelectClick;

    public event Action onAreaClicked;
    public event Action onAreaSelectShiftClicked;
    public event Action onAreaDoubleClicked;
    public event Action onClashGroupClicked;

    vim.Marker data;

    int textLeftOffsetNormal;

    private GUIContent guiContent = new GUIContent();

    /// <summary>
    /// Text colour for closed markers, taken once from the CLOSED entry of the status table.
    /// </summary>
    public static Color closedColor = MarkersHelper.statuses[vim.Marker.StatusEnum.CLOSED].color;
    /// <summary>
    /// Row background used for strongly highlighted markers.
    /// </summary>
    public static Color backBlue = ColorsDef.FromInt(182, 216, 255);

    /// <summary>
    /// All three toggle buttons send plain clicks to the same select handler, because
    /// RefreshSelectedState enables only the one that matches the current mode. Detailed clicks
    /// from the area and from the buttons all go to AreaDetailClicked.
    /// </summary>
    void Awake()
    {
        selectBtn.clickCallback += OnSelectClick;
        selectMultipleBtn.clickCallback += OnSelectClick;
        deleteBtn.clickCallback += OnSelectClick;

        areaButton.clickCallback += AreaClicked;
        areaButton.doubleClickCallback += AreaDoubleClicked;

        areaButton.clickCallbackWithDetails += AreaDetailClicked;
        deleteBtn.clickCallbackWithDetails += AreaDetailClicked;
        selectBtn.clickCallbackWithDetails += AreaDetailClicked;
        selectMultipleBtn.clickCallbackWithDetails += AreaDetailClicked;

        clashGroupToggle.clickCallback += ClashGroupBtn_clickCallback;
    }

    /// <summary>
    /// Drops every subscriber of the select event and of the three area events.
    /// </summary>
    public void ResetEvents()
    {
        onSelectClick = null;
        onAreaClicked = null;
        onAreaSelectShiftClicked = null;
        onAreaDoubleClicked = null;
    }

    public GameObject gObject => gameObject;


    public void SetY(float y)
    {
        container.positionAndSize.y = y;
    }

    /// <summary>
    /// Resizes the container only when the element's height differs from its current rect, for
    /// example 117 to 102 when a marker becomes a stamp.
    /// </summary>
    public void Refresh(MarkerElement2 elem)
    {
        this.elem = elem;
        data = elem.markerComponent.data;

        if (container.rect.height != elem.height)
            container.setHeight(elem.height);

        RefreshData();
        RefreshSelectedState();
        UpdateView();
    }

    void RefreshData()
    {
        labelWho.Title = MarkersHelper.GetUserName(data.Assigned);

        // Id 0 shows the local label and no number. Otherwise the project abbreviation forms the
        // prefix, so abbreviation "PRJ" with Id 42 gives "PRJ-" and "42". With no loaded project
        // or no abbreviation, the prefix is "ID  ".
        if (data.Id == 0)
        {
            labelId.Title = UserText.Local;
            labelNum.Title = "";
        }
        else
        {
            var abbr = LoadedProject.Instance != null ? LoadedProject.Instance.GetAbbreviate() : string.Empty;

            labelId.Title = string.IsNullOrEmpty(abbr) ? "ID  " : ($"{abbr}-");
            labelNum.Title = $"{data.Id}";
        }

        // Measures the title at the text box's width. A title taller than the box is top-aligned
        // so its first lines stay visible; a shorter one is centred vertically.
        guiContent.text = MarkersHelper.notNullTitle(data);
        float descriptionHeight = text.Style.CalcHeight(guiContent, text.rect.width);
        if (descriptionHeight > text.rect.height)
            text.Style.alignment = TextAnchor.UpperLeft;
        else
            text.Style.alignment = TextAnchor.MiddleLeft;

        int btnsMargin = this.btnsMarginNormal;
        int textLeft = textLeftOffsetNormal;

        // Stamps show their abbreviation in a badge. Abbreviations longer than two characters use
        // size 9 in Roboto Black, and shorter ones use size 14 bold, so "AB" gets 14 and "ABC"
        // gets 9. The white fill element is enabled only for white stamps.
        if (StampsHelper.IsStamp(data))
        {
            string abr = StampsHelper.GetABR(data);
            stampStrokeAndText.label.text = abr;
            stampStrokeAndText.Style.fontSize = abr.Length > 2 ? 9 : 14;
            stampStrokeAndText.Style.font = abr.Length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;

            ColorTypeEnum stampColorNum = StampsHelper.GetStampEnumColor(data);
            Color stampColor = ColorsDef.ConvertToColor(stampColorNum);
            stampWhite.enabled = stampColorNum == ColorTypeEnum.White;
            stampStrokeAndText.labelColor = stampColor;
            stampStrokeAndText.backgroundColor = stampColor;

            btnsMargin = this.btnsMarginStmap;
            textLeft = textLeftOffsetStamp;
        }

        // Shifts the button container up by the margin and pads it by the same amount below: 8 for
        // normal rows, 5 for stamps.
        RectOffset btnsCMargin = btnsContainer.margin;
        btnsCMargin.top = -btnsMargin;
        btnsCMargin.bottom = btnsMargin;
        btnsContainer.setMargin(btnsCMargin);

        RectOffset textMargin = text.margin;
        textMargin.left = textLeft;
        text.setMargin(textMargin);

        stampContainer.enabled = StampsHelper.IsStamp(data);

        procoreRfiIcon.enabled = ProcoreHelper.IsProcoreRFI(data);

        text.Title = MarkersHelper.notNullTitle(data);

        // The comment badge appears only when the marker has comment notifications, and it shows
        // UnreadComments as its count.
        notificationContainer.setEnabled(MarkersHelper.HasCommentNotifications(data));
        labelNotificationsNum.label.text = $"{data.UnreadComments}";

        RefreshTypeIdentification();

        // Procore RFI markers hide the status block and skip the status lookup.
        guiStatus.container.enabled = !ProcoreHelper.IsProcoreRFI(data);
        if (!ProcoreHelper.IsProcoreRFI(data))
        {
            MarkersHelper.Status s = MarkersHelper.statuses[data.Status];
            guiStatus.Refresh(s);
        }

        // Priority background, icon texture and icon tint all come from the priority table entry
        // for the marker's priority.
        IssuePriorityData priorityData = MarkersHelper.priorities[data.Priority];
        priorityBack.backgroundColor = priorityData.backgroundColor;
        priorityIcon.Style.normal.background = priorityData.texture;
        priorityIcon.backgroundColor = priorityData.textureColor;
    }

    /// <summary>
    /// Picks the type badge by precedence. A clash marker shows the clash indicator and no 2D/3D
    /// badge; otherwise BCF imports get the BCF icon, sheet-created markers the 2D icon, and
    /// markers with a camera the 3D icon. Any other marker shows no badge.
    /// </summary>
    void RefreshTypeIdentification()
    {
        if (data.clash != null)
        {
            clashIdentificator.setEnabled(true);
            Identificator3d2d.setEnabled(false);
            return;
        }

        clashIdentificator.setEnabled(false);

        if (data.IsBCF)
        {
            Identificator3d2d.setEnabled(true);
            typeTextureElement.backgroundColor = Color.white;
            typeTextureElement.Style.normal.background = typeTextureFromBCF;
            return;
        }

        if (MarkersHelper.IsMarkerCreatedOnSheet(data))
        {
            Identificator3d2d.setEnabled(true);
            typeTextureElement.backgroundColor = Color.black;
            typeTextureElement.Style.normal.background = typeTexture2d;
            return;
        }

        if (data.Camera != null)
        {
            Identificator3d2d.setEnabled(true);
            typeTextureElement.backgroundColor = Color.black;
            typeTextureElement.Style.normal.background = typeTexture3d;
            return;
        }

        Identificator3d2d.setEnabled(false);
    }

    /// <summary>
    /// Only the toggle button for the current mode is enabled; it shows state 1 when selected and 0
    /// otherwise, and looks passive when selection is not allowed. In NORMAL mode no button is
    /// enabled and targetButton stays null. The clash-group toggle is visible only in NORMAL mode
    /// when the selected data has clashes.
    /// </summary>
    public void RefreshSelectedState()
    {
        MarkerElement2.State t = elem.curState;

        clashGroupToggle.IsVisible = MarkersHelper.HasClashes(elem.markerComponent.selectedData) && t == MarkerElement2.State.NORMAL;

        deleteBtn.enabled = t == MarkerElement2.State.DELETE;
        selectBtn.enabled = t == MarkerElement2.State.EXPORT;
        selectMultipleBtn.enabled = t == MarkerElement2.State.MULTI_EDIT;
        
        ToggleButton targetButton = null;
        switch (t)
        {
            case MarkerElement2.State.DELETE:
                targetButton = deleteBtn;
                break;
            case MarkerElement2.State.EXPORT:
                targetButton = selectBtn;
                break;
            case MarkerElement2.State.MULTI_EDIT:
                targetButton = selectMultipleBtn;
                break;
        }

        if (targetButton != null)
        {
            targetButton.CurrentState = elem.isSelected ? 1 : 0;
            targetButton.Passive = !elem.canSelect;
        }
    }

    /// <summary>
    /// Collects the new, closed, highlight, offline and deadline flags from the cached data and
    /// element, then redraws with them.
    /// </summary>
    public void UpdateView()
    {
        bool closedIssue = data.Status == vim.Marker.StatusEnum.CLOSED;
        SetView(MarkersHelper.IsNew(data), 
                closedIssue, 
                elem.highlight, 
                MarkersHelper.IsOffline(data),
                MarkersHelper.IsDeadline(data));
    }

    void OnSelectClick()
    {
        onSelectClick?.Invoke();
    }

    /// <summary>
    /// Clicks without Shift are ignored here. In NORMAL mode a shift-click acts as a plain area
    /// click, and in the selection modes it is reported as a shift-select.
    /// </summary>
    void AreaDetailClicked(EventWrapper e)
    {
        if (!e.Modifiers.Has(EventModifiers.Shift))
            return;

        if (elem.curState == MarkerElement2.State.NORMAL)
        {
            AreaClicked();
            return;
        }

        onAreaSelectShiftClicked?.Invoke();
    }

    void AreaClicked()
    {
        onAreaClicked?.Invoke();
    }

    void AreaDoubleClicked()
    {
        onAreaDoubleClicked?.Invoke();
    }

    void ClashGroupBtn_clickCallback()
    {
        onClashGroupClicked?.Invoke();
    }



    /// <summary>
    /// Closed markers get the closed colour on number, assignee and title text unless they are
    /// strongly highlighted. The clash-toggle count text uses that colour for any closed marker.
    /// The notification badge is blue for new markers and green otherwise, and either highlight
    /// level enables the borders.
    /// </summary>
    void SetView(bool isNew,
                bool closedIssue,
                MarkerElement2.eHighlight highlight,
                bool isOffline,
                bool isDeadline)
    {
        offlineElements.ForEach(e => e.setEnabled(isOffline));

        bool isSearchingIssue = highlight == MarkerElement2.eHighlight.STRONG;

        deadlineIndicatorContainer.setEnabled(isDeadline);
        newIndicatorContainer.enabled = isNew;

        Color textColor = (closedIssue && !isSearchingIssue) ? closedColor : Color.black;

        labelNum.labelColor = textColor;
        labelWho.labelColor = textColor;
        text.labelColor = textColor;

        Color notificationTextColor = Color.black;
        if (closedIssue)
            notificationTextColor = closedColor;

        notificationBackground.backgroundColor = isNew ? ColorsDef.base_blue : ColorsDef.notificationGreen;

        if (isSearchingIssue)
            markerBackground.backgroundColor = backBlue;
        else
            markerBackground.backgroundColor = Color.white;

        clashGroupToggle.SetState(elem.isClashGroupOpened, notificationTextColor, MarkersHelper.GetClashesCount(elem.markerComponent.selectedData));

        bool highlightBordersActive = !(highlight == MarkerElement2.eHighlight.NONE);

        highlightBordersContainer.setEnabled(highlightBordersActive);

        // Recomputes the layout after the enable states above have changed.
        container.refreshRect();
    }
}
