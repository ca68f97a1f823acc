/*
 * Top bar of the fullscreen marker view, holding the close and zoom buttons and the issue title.
 * RefreshIssueTitle starts from centred text and measures the title against the element's unscaled
 * rect. Overflowing width switches to left alignment, overflowing height to top alignment, and
 * both to top-left. Visible shows or hides the whole bar through its container.
 */
using aux;
using iGUI;
using ui.common;
using UnityEngine;

public class MarkerFullscreenToolbar : MonoBehaviour
{
    public iGUIElement container;
    public Element close;
    [SerializeField]
    private Element issueTitle;
    public Element zoomIn;
    public Element fitToScreen;
    public Element zoomOut;

    public void RefreshIssueTitle(MarkerComponent issue)
    {
        // A null issue only clears the title.
        if (issue != null)
        {
            issueTitle.Style.alignment = TextAnchor.MiddleCenter;

            string text = issue.data.Title;
            GUIContent guiContent = new GUIContent(text);
            var size = issueTitle.Style.CalcSize(guiContent);
            var absoluteRect = issueTitle.getAbsoluteRectNonScaled();
            bool widthExceeded = size.x > absoluteRect.width;
            bool heightExceeded = size.y > absoluteRect.height;
            if (widthExceeded && heightExceeded) {
                issueTitle.Style.alignment = TextAnchor.UpperLeft;
            } else if (widthExceeded && ! heightExceeded) {
                issueTitle.Style.alignment = TextAnchor.MiddleLeft;
            } else if (!widthExceeded && heightExceeded) {
                issueTitle.Style.alignment = TextAnchor.UpperCenter;
            }

            issueTitle.Title = text;
        }
        else
            issueTitle.Title = string.Empty;
    }

    public bool Visible
    {
        set
        {
            container.setEnabled(value);
        }
        get
        {
            return container.enabled;
        }
    }
}
