/*
 * A caption-and-text line that measures its wrapped text at the label's current width and resizes
 * its container. It returns the new height so the parent panel can add it up.
 */
using UnityEngine;
using iGUI;

namespace info
{
public class GUIClashItemInfoLine : MonoBehaviour
{
    [SerializeField]
    iGUIElement container;

    [SerializeField]
    iGUILabel caption;

    [SerializeField]
    iGUILabel textLabel;

    GUIContent lbContent = new GUIContent();

    // Use this for initialization
    void Start()
    {
        textLabel.setY(19f);
    }

    public float ChangeText(string text)
    {
        float height = 0f;
        textLabel.label.text = text;
        lbContent.text = text;
        float txHeight = textLabel.style.CalcHeight(lbContent, textLabel.getAbsoluteRectNonScaled().width);
        // Example: text measuring 32 units tall gives 19 + 32 + 7 = 58; 19 matches the text
        // label's Y offset set in Start.
        height = 19f + txHeight + 7f;
        container.setHeight(height);
        return height;
    }
}
}
