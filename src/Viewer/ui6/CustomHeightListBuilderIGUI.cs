using iGUI;
using UnityEngine;

namespace ui6
{
    /// <summary>
    /// Lays out a list of presenters of their own heights one under another inside an iGUI
    /// container: the views of the unfiltered ones are created and placed, filtered ones released.
    /// Changes are gathered with SetDirty and laid out once per frame while active.
    /// </summary>
    public class CustomHeightListBuilderIGUI : MonoBehaviour
    {
        [SerializeField]
        iGUIContainer content;

        [SerializeField]
        float spacing;

        [SerializeField]
        float topPadding;

        IElementsHolderCustom list;
        bool isActive;
        bool isDirty;

        /// <summary>Total height of the laid out rows.</summary>
        public float ContentHeight { get; private set; }

        public bool IsActive
        {
            get { return isActive; }
            set
            {
                if (isActive == value)
                {
                    return;
                }
                isActive = value;
                if (isActive)
                {
                    SetDirty();
                }
                else
                {
                    Release();
                }
            }
        }

        public void LinkList(IElementsHolderCustom holder)
        {
            Release();
            list = holder;
            SetDirty();
        }

        public void SetDirty()
        {
            isDirty = true;
        }

        /// <summary>Releases every view of the linked list (the list stays linked).</summary>
        public void Release()
        {
            if (list == null)
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                var item = list.Get(i);
                if (item != null && item.IsViewExist)
                {
                    item.Release();
                }
            }
        }

        public void SetScrollContainerPassive(bool passive)
        {
            var scrollView = ScrollView;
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
                return content as iGUIScrollView ?? content.container as iGUIScrollView;
            }
        }

        /// <summary>Scrolls back to the first row.</summary>
        public void ScrollToTop()
        {
            var scrollView = ScrollView;
            if (scrollView != null)
            {
                scrollView.setScrollPosition(Vector2.zero);
            }
        }

        /// <summary>The height count rows of the same height take, with spacing and padding.</summary>
        public float GetHeightForXElementsSameHeight(int count, float height)
        {
            if (count <= 0)
            {
                return topPadding;
            }
            return topPadding + count * height + (count - 1) * spacing;
        }

        void LateUpdate()
        {
            if (!isActive || !isDirty || list == null)
            {
                return;
            }
            isDirty = false;
            Layout();
        }

        void Layout()
        {
            var parent = content != null ? content.transform : transform;
            float y = topPadding;
            bool first = true;
            for (int i = 0; i < list.Count; i++)
            {
                var item = list.Get(i);
                if (item == null)
                {
                    continue;
                }
                if (item.isFiltered)
                {
                    if (item.IsViewExist)
                    {
                        item.Release();
                    }
                    continue;
                }
                if (!first)
                {
                    y += spacing;
                }
                first = false;
                if (!item.IsViewExist)
                {
                    item.Create(parent);
                }
                item.SetPosition(0f, y);
                y += item.height;
            }
            ContentHeight = y;
        }
    }
}
