using UnityEngine;
using UnityEngine.UI;
// UIHelper: the global alias of GlobalUsings.cs (UnityEngine.EventSystems.UIHelper).

namespace ui6
{
    /// <summary>Offsets of a scroll view's content from the top and the bottom of its viewport.</summary>
    public static class ScrollRectExtensions
    {
        public static float TopOffset(this ScrollRect scroll)
        {
            return UIHelper.TopOffset(scroll, scroll.viewport);
        }

        public static void SetTopOffset(this ScrollRect scroll, RectTransform viewport, float offset)
        {
            UIHelper.SetTopOffset(scroll, viewport, offset);
        }

        /// <summary>How much of the content lies below the viewport.</summary>
        public static float BottomOffset(this ScrollRect scroll, RectTransform viewport)
        {
            if (scroll.content == null)
                return 0f;
            return Mathf.Max(0f, scroll.content.rect.height - viewport.rect.height - UIHelper.TopOffset(scroll, viewport));
        }

        public static void SetBottomOffset(this ScrollRect scroll, RectTransform viewport, float offset)
        {
            if (scroll.content == null)
                return;
            UIHelper.SetTopOffset(scroll, viewport, scroll.content.rect.height - viewport.rect.height - offset);
        }
    }
}
