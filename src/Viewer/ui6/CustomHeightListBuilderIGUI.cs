/*
 * Places list rows in an iGUI container and scrolls them through an iGUI scroll view, which is
 * either the container itself or the element holding it. To focus a row, it passes the view's
 * scroll position and rect height to FocusOffset and changes only the vertical offset. Without a
 * scroll view, scrolling does nothing and only the container's passivity can be set.
 */
using iGUI;
using UnityEngine;

namespace ui6
{
    /// <summary>The list builder of iGUI lists: rows in a container that is (or sits in) a scroll view.</summary>
    public class CustomHeightListBuilderIGUI : CustomHeightListBuilderBase
    {
        [SerializeField]
        iGUIContainer content;

        public override void SetScrollContainerPassive(bool passive)
        {
            var scrollView = ScrollView;
            // A scroll view is switched through the helper; only without one is the container
            // itself made passive.
            if (scrollView != null)
            {
                iGUIHelper.SetScrollsContainerPassive(scrollView, !passive);
            }
            else if (content != null)
            {
                content.setPassive(passive);
            }
        }

        /// <summary>The scroll view the rows scroll in: the content itself or its container.</summary>
        iGUIScrollView ScrollView
        {
            get
            {
                if (content == null)
                {
                    return null;
                }
                // Null when the content is not a scroll view and does not sit directly in one.
                return content as iGUIScrollView ?? content.container as iGUIScrollView;
            }
        }

        public override void ScrollToTop()
        {
            var scrollView = ScrollView;
            if (scrollView != null)
            {
                // Vector2.zero also resets the horizontal scroll.
                scrollView.setScrollPosition(Vector2.zero);
            }
        }

        /// <summary>
        /// Rows fall back to the builder's own transform when no content is assigned.
        /// </summary>
        protected override Transform RowsParent { get { return content != null ? content.transform : transform; } }

        protected override void ScrollToShow(float y, float h, bool onTop, bool center)
        {
            var scrollView = ScrollView;
            if (scrollView == null)
            {
                return;
            }
            // For example, with scroll y 0 and view height 300, a row at 400 with height 50 ends
            // past 300, so the offset becomes 150 and the row's bottom meets the view's bottom.
            var offset = FocusOffset(scrollView.scrollPosition.y, y, h, scrollView.rect.height, onTop, center);
            scrollView.setScrollPosition(new Vector2(scrollView.scrollPosition.x, offset));
        }
    }
}
