/*
 * Shows X, Y and Z values in a panel whose visibility is the container's active state, and resizes
 * all six labels together.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using JetBrains.Annotations;

public class UIRulerXYZ : MonoBehaviour
{
    public bool Visible
    {
        get { return container.activeSelf; }
        set { container.SetActive(value); }
    }
    private int fontSizeDefault = 14;
    [SerializeField]private GameObject container = null;
    [SerializeField]private Text xText = null;
    [SerializeField]private Text yText = null;
    [SerializeField]private Text zText = null;

    [SerializeField]private Text xValText = null;
    [SerializeField]private Text yValText = null;
    [SerializeField]private Text zValText = null;

    public void SetXYZ(string xstr, string ystr, string zstr)
    {
        // Three empty strings are replaced by single spaces; a mix of empty and non-empty values
        // is shown as given.
        if (xstr == string.Empty && ystr == string.Empty && zstr == string.Empty)
        {
            xstr = " ";
            ystr = " ";
            zstr = " ";
        }
        xValText.text = xstr;
        yValText.text = ystr;
        zValText.text = zstr;
    }

    public void Scale(float scale)
    {
        // Truncated from a base size of 14; for example, scale 1.5 gives 21 and scale 0.9 gives
        // 12.
        var newSize = (int)(fontSizeDefault * scale);
        xText.fontSize = newSize;
        yText.fontSize = newSize;
        zText.fontSize = newSize;
        
        xValText.fontSize = newSize;
        yValText.fontSize = newSize;
        zValText.fontSize = newSize;

    }
}
