using System.Collections.Generic;
using UnityEngine;

namespace ui6
{
    /// <summary>
    /// Lays out a list of presenters of their own heights one under another: the views of the
    /// unfiltered ones are created and placed, filtered ones released. Changes are gathered with
    /// SetDirty and laid out once per frame while active. The UI kit's builders (uGUI, iGUI) say
    /// where the rows go and how the list scrolls.
    /// </summary>
    public abstract class CustomHeightListBuilderBase : MonoBehaviour, IListBuilder
    {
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

        public abstract void SetScrollContainerPassive(bool passive);

        /// <summary>Scrolls back to the first row.</summary>
        public abstract void ScrollToTop();

        /// <summary>Where the rows' views are created.</summary>
        protected abstract Transform RowsParent { get; }

        /// <summary>Scrolls to the offset FocusOffset gives for the row at y of height h.</summary>
        protected abstract void ScrollToShow(float y, float h, bool onTop, bool center);

        /// <summary>After a layout: the rows take height.</summary>
        protected virtual void OnLaidOut(float height)
        {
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
            ApplyFocus();
        }

        void ApplyFocus()
        {
            if (!pendingFocus.HasValue)
            {
                return;
            }
            var focus = pendingFocus.Value;
            pendingFocus = null;
            float y;
            if (positions.TryGetValue(focus.elem, out y))
            {
                ScrollToShow(y, focus.elem.height, focus.onTop, focus.center);
            }
        }

        /// <summary>
        /// Scrolls so that elem shows: at the top with forceFocusOnTop, centred with centerOnElement,
        /// else only as far as needed. A list not laid out yet focuses after its next layout (at
        /// once with tryExecuteThisFrame). The stand-in engine scrolls at once (time is not animated).
        /// </summary>
        public void FocusOnElem(IDrawableCustomHeight elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = false, bool centerOnElement = false)
        {
            if (elem == null)
            {
                return;
            }
            pendingFocus = new PendingFocus { elem = elem, onTop = forceFocusOnTop, center = centerOnElement };
            if (tryExecuteThisFrame && isDirty && isActive && list != null)
            {
                isDirty = false;
                Layout();
            }
            if (!isDirty)
            {
                ApplyFocus();
            }
        }

        struct PendingFocus
        {
            public IDrawableCustomHeight elem;
            public bool onTop;
            public bool center;
        }

        PendingFocus? pendingFocus;
        readonly Dictionary<IDrawableCustomHeight, float> positions = new Dictionary<IDrawableCustomHeight, float>();

        /// <summary>The scroll offset that shows the row at y of height h in a viewport of viewHeight, from the current offset.</summary>
        protected static float FocusOffset(float current, float y, float h, float viewHeight, bool onTop, bool center)
        {
            if (onTop)
                return y;
            if (center)
                return Mathf.Max(0f, y + h / 2f - viewHeight / 2f);
            if (y < current)
                return y;
            if (y + h > current + viewHeight)
                return y + h - viewHeight;
            return current;
        }

        void Layout()
        {
            positions.Clear();
            var parent = RowsParent;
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
                positions[item] = y;
                y += item.height;
            }
            ContentHeight = y;
            OnLaidOut(y);
        }
    }
}
