/*
 * 2D stamp bubble. Refresh enables the selection background when selected and then forces status,
 * stroke and text to white. Otherwise the stroke and text take the stamp colour and the status the
 * given status colour.
 */
using ui.common;
using UnityEngine;
using UnityEngine.UI;

public class Stamp2D : Issue2DBase, ISheetBubble
{
    [SerializeField]
    private Image selectBg;
    [SerializeField]
    private Image strokeBg;
    [SerializeField]
    private Image statusBg;
    [SerializeField]
    private Text text;

    public override bool IsForSingleView()
    {
        return true;
    }

    public void Refresh(Color statusColor, bool isSelected, Color stampColor)
    {
        selectBg.enabled = isSelected;

        Color s = stampColor;
        Color t = stampColor;

        if (isSelected)
        {
            s = Color.white;
            t = Color.white;
            statusColor = Color.white;
        }


        statusBg.color = statusColor;
        strokeBg.color = s;
        text.color = t;
    }

    public void SetText(string AB)
    {
        text.text = AB;
    }
}
