/*
 * Cuts a UI element's label short and appends shortSign so the text fits the carrier's width.
 * Update compares the label with the text it last wrote. When they differ, it shortens the new
 * text and stores the result, so its own write doesn't start another pass. Subclasses must set
 * carrier, currentStyle and carrierWidth in Start, after base.Start has created the GUIContent
 * that each measurement reuses.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUIElement))]
public abstract class TextShortener : MonoBehaviour
{
    public string shortSign = "...";
    
    public string FullLabelText { get; protected set; }

    protected iGUIElement carrier;
    private string lastLabelText = string.Empty;
    protected GUIStyle currentStyle;
    protected float carrierWidth;

    private GUIContent shortenedContent;

    private string GetShortenedLabelText(string fulltext)
    {
        if (string.IsNullOrEmpty(fulltext))
            return string.Empty;

        var estimate = EstimateVisibleSignsCount(shortenedContent, fulltext, carrierWidth, shortSign, currentStyle);
        // When every character fits, the text is returned unchanged, without the ending.
        if (estimate >= fulltext.Length)
            return fulltext;

        return fulltext.Substring(0, estimate) + shortSign;
    }

    protected virtual void Start()
    {
        shortenedContent = new GUIContent();
    }

    protected virtual void Update()
    {
        if (lastLabelText != carrier.label.text)
        {
            carrier.label.text = GetShortenedLabelText(carrier.label.text);
            lastLabelText = carrier.label.text;
        }
    }

    public static int EstimateVisibleSignsCount(GUIContent content, string text, float width, string ending, GUIStyle pstyle)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        content.text = text;
        // Removes one character per pass and measures the remaining text plus the ending. For
        // example, "Hello" becomes "Hell...", then "Hel...", until the minimum width fits.
        while (NeedToMakeLabelShorter(content, pstyle, width))
        {
            text = text.Substring(0, text.Length - 1);
            // If every character is removed, the loop stops and returns 0, so the label shows only
            // the ending.
            if (string.IsNullOrEmpty(text))
                break;
            content.text = text + ending;
        }

        return text.Length;
    }

    private static bool NeedToMakeLabelShorter(GUIContent content, GUIStyle pstyle, float width)
    {
        if (content == null)
            return false;

        float max, min;
        pstyle.CalcMinMaxWidth(content, out min, out max);
        // The label counts as too wide when the style's minimum width for the content exceeds the
        // available width.
        return min > width;
    }
}
