using UnityEngine;

namespace ui6
{
    /// <summary>The list builder of uGUI lists: rows in a content rect that scrolls in its parent viewport.</summary>
    public class CustomHeightListBuilder5 : CustomHeightListBuilderBase
    {
        [SerializeField]
        RectTransform content;

        public override void SetScrollContainerPassive(bool passive)
        {
            if (content != null)
            {
                var group = content.GetComponent<CanvasGroup>() ?? content.gameObject.AddComponent<CanvasGroup>();
                group.blocksRaycasts = !passive;
            }
        }

        /// <summary>The visible height of the list: the content's parent (the scroll viewport).</summary>
        float ViewHeight
        {
            get
            {
                var viewport = content != null ? content.parent as RectTransform : null;
                return viewport != null ? viewport.rect.height : 0f;
            }
        }

        public override void ScrollToTop()
        {
            if (content != null)
            {
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
            }
        }

        protected override Transform RowsParent { get { return content != null ? content.transform : transform; } }

        protected override void ScrollToShow(float y, float h, bool onTop, bool center)
        {
            if (content == null)
            {
                return;
            }
            // The content moves up by the scroll offset.
            var offset = FocusOffset(content.anchoredPosition.y, y, h, ViewHeight, onTop, center);
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, offset);
        }

        protected override void OnLaidOut(float height)
        {
            if (content != null)
            {
                content.sizeDelta = new Vector2(content.sizeDelta.x, height);
            }
        }
    }
}
