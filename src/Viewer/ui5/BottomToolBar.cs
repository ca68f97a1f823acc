/*
 * Four LayoutChangable components adapt one integer layout value to either an iGUI element or a
 * RectTransform. The toolbar variants drive their element's height, and the resting-element
 * variants drive its bottom margin or bottom offset. Each Awake seeds _value from the current
 * layout, so the starting Value matches the scene. UpdateLayout writes Value back, and the iGUI
 * variants follow the write with refreshRect. The int casts truncate, so a height of 47.8 becomes
 * 47.
 */
namespace ui5 {
    using UnityEngine;
    using aux;

    [RequireComponent(typeof(iGUI.iGUIElement))]
    sealed class ui3BottomToolBar : LayoutChangable
    {
        iGUI.iGUIElement holder;

        void Awake()
        {
            holder = GetComponent<iGUI.iGUIElement>();
            _value = (int)holder.positionAndSize.height;
        }

        protected override void UpdateLayout()
        {
            var rect = holder.positionAndSize;
            // The rect is copied, changed and assigned back instead of being edited in place.
            rect.height = Value;
            holder.positionAndSize = rect;
            holder.refreshRect();
        }
    }

    [RequireComponent(typeof(iGUI.iGUIElement))]
    sealed class ui3RestingOnTheBottomPanelElement : LayoutChangable
    {
        iGUI.iGUIElement holder;

        void Awake()
        {
            holder = GetComponent<iGUI.iGUIElement>();
            _value = holder.margin.bottom;
        }

        protected override void UpdateLayout()
        {
            var rect = holder.margin;
            rect.bottom = Value;
            holder.margin = rect;
            holder.refreshRect();
        }
    }

    [RequireComponent(typeof(RectTransform))]
    sealed class ui5BottomToolBar : LayoutChangable
    {
        RectTransform holder;

        void Awake()
        {
            holder = GetComponent<RectTransform>();
            _value = (int)holder.sizeDelta.y;
        }

        protected override void UpdateLayout()
        {
            // sizeDelta is a Vector2 struct, so it has to be copied, changed and assigned back;
            // assigning holder.sizeDelta.y directly does not compile.
            var rect = holder.sizeDelta;
            rect.y = Value;
            holder.sizeDelta = rect;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    sealed class ui5RestingOnTheBottomPanelElement : LayoutChangable
    {
        RectTransform holder;

        void Awake()
        {
            holder = GetComponent<RectTransform>();
            // offsetMin.y is the bottom edge's offset from its anchors, so the element sits Value
            // pixels above the anchored bottom.
            _value = (int)holder.offsetMin.y;
        }

        protected override void UpdateLayout()
        {
            var rect = holder.offsetMin;
            rect.y = Value;
            holder.offsetMin = rect;
        }
    }
}
