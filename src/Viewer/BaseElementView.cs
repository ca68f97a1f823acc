/*
 * Abstract list-row view that turns clicks on its toggle button into Clicked or ShiftClicked
 * events, and leaves redrawing from a data value to subclasses. Awake wires the toggle to the
 * click handlers, and subclasses fill the row through RefreshFromData. The abbreviation row also
 * gives its toggle to its style controllers in Start. It then sizes and colors a stamp from the
 * entry's abbreviation length and color.
 */
using System;
using ui.common;
using ui6;
using UnityEngine;

public abstract class BaseElementView<SPECIFIC_DATA> : BaseViewIGUI
{
    public event Action Clicked;
    public event Action ShiftClicked;

    [SerializeField] protected ToggleButton toggle;
    [SerializeField] public float height;

    void Awake()
    {
        toggle.clickCallback += HandleClick;
        toggle.clickCallbackWithDetails += HandleClickWithDetails;
    }

    void HandleClick()
    {
        if (Clicked != null)
        {
            Clicked();
        }
    }

    /// <summary>
    /// Shift-held clicks go only to ShiftClicked; every other detailed click is reported as
    /// Clicked.
    /// </summary>
    void HandleClickWithDetails(EventWrapper details)
    {
        if (details.Modifiers.Has(EventModifiers.Shift))
        {
            if (ShiftClicked != null)
            {
                ShiftClicked();
            }
        }
        else
        {
            if (Clicked != null)
            {
                Clicked();
            }
        }
    }

    /// <summary>
    /// Maps the flag onto the toggle's numeric state: true is 1, false is 0.
    /// </summary>
    public virtual void SetToggled(bool state)
    {
        toggle.CurrentState = state ? 1 : 0;
    }

    public abstract void RefreshFromData(SPECIFIC_DATA value);
}

public class AbbreviationElementView : BaseElementView<issue.filter.AbbreviationData>
{
    const string OTHER_STAMPS_ABBR = "...";

    [SerializeField] ui.common.Element label;

    [SerializeField] ui.common.ToggleStyleController[] styleControllers;

    [Header("Stamp")]
    [SerializeField] ui.common.Element stampWhite;
    [SerializeField] ui.common.Element stampStrokeAndText;

    /// <summary>
    /// Runs in Start, after Awake has wired the toggle, and gives each style controller this row's
    /// toggle as its InteractiveArea; a null array is skipped.
    /// </summary>
    void Start()
    {
        // BecauseImLazy: external click - абстракции нету в BaseElementView
        if (styleControllers != null)
        {
            foreach (var c in styleControllers)
            {
                c.InteractiveArea = this.toggle;
            }
        }
    }

    public override void RefreshFromData(issue.filter.AbbreviationData data)
    {
        stampWhite.enabled = data.color == markup.ColorTypeEnum.White;

        // A null color falls back to ColorsDef.wb_def, otherwise the enum value is converted; the
        // same color goes to both the stamp's text and its background.
        var stampColor = data.color == null ? ColorsDef.wb_def : ColorsDef.ConvertToColor(data.color.Value);
        stampStrokeAndText.labelColor = stampColor;
        stampStrokeAndText.backgroundColor = stampColor;
        // The "_No_Tag_Key_" entry shows "..." in 14 pt RobotoBold instead of its key.
        if (data.abbr == "_No_Tag_Key_")
        {
            stampStrokeAndText.label.text = OTHER_STAMPS_ABBR;
            stampStrokeAndText.Style.fontSize = 14;
            stampStrokeAndText.Style.font = FontsDef.RobotoBold;
        }
        else
        {
            stampStrokeAndText.label.text = data.abbr;
            // Abbreviations longer than two characters shrink: "AB" gets 14 pt RobotoBold, "ABC"
            // gets 9 pt RobotoBlack.
            stampStrokeAndText.Style.fontSize = data.abbr.Length > 2 ? 9 : 14;
            stampStrokeAndText.Style.font = data.abbr.Length > 2 ? FontsDef.RobotoBlack : FontsDef.RobotoBold;
        }

        TryRefreshLocale(data.text);

        // Set after the title so IsClipped reflects the new text: clipped labels anchor
        // upper-left, others middle-left.
        label.Style.alignment = label.IsClipped ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft;
    }

    /// <summary>
    /// Only the literal "Other" is looked up through UserText; any other text is shown as given.
    /// </summary>
    public void TryRefreshLocale(string text)
    {
        if (text == "Other")
        {
            label.Title = aux.UserText.GetLocalizedString(text);
        }
        else
        {
            label.Title = text;
        }
    }
}
