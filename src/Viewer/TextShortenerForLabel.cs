/*
 * Sets up TextShortener for an iGUILabel, reading its style and width once at Start, so later
 * width changes are not seen.
 */
using aux;
using iGUI;
using UnityEngine;

[RequireComponent(typeof(iGUILabel))]
public class TextShortenerForLabel : TextShortener
{
    protected override void Start()
    {
        base.Start();

        var label = gameObject.GetComponent<iGUILabel>();
        currentStyle = label.style;
        carrier = label;
        carrierWidth = carrier.getAbsoluteRectNonScaled().width;
    }
}
