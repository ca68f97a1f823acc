using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>A scroll view that reports every user action on it (a wheel turn or a drag) through act, e.g. to take the keyboard focus.</summary>
    public class MyScroll : ScrollRect
    {
        public event Action act;

        private void Act()
        {
            if (act != null)
                act();
        }

        public override void OnScroll(PointerEventData data)
        {
            base.OnScroll(data);
            Act();
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            base.OnBeginDrag(eventData);
            Act();
        }
    }
}
