/*
 * Highlights a set of child panels by saving each panel's background color, painting it with
 * hightlightColor, and writing the saved colors back on Restore.
 */
using UnityEngine;
using iGUI;
using ui.common;

public class BorderHighlighter : IHighlighter
{
    private iGUIPanel[] targets;
    private Color[] backup;
    public Color hightlightColor = Color.red;

    private void Awake()
    {
        targets = GetComponentsInChildren<iGUIPanel>();
        backup = new Color[targets.Length];
    }

    public override void HighLight()
    {
        // Returning early keeps the backup holding the original colors instead of overwriting them
        // with the highlight color.
        if (Hightlighted)
        {
            return;
        }

        int i = 0;
        foreach (iGUIPanel panel in targets)
        {
            backup[i++] = panel.backgroundColor;
            panel.backgroundColor = hightlightColor;
        }

        Hightlighted = true;
    }

    public override void Restore()
    {
        int i = 0;
        foreach (iGUIPanel panel in targets)
        {
            panel.backgroundColor = backup[i++];
        }

        Hightlighted = false;
    }
}
