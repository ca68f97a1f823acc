using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// A clickable uGUI area: while interactable, a press, release, click and the second click of a
    /// double click raise onPointerDownWasOccurred, onPointerUpWasOccurred, onPointerClickWasOccurred and
    /// onPointerDoubleClickWasOccurred.
    /// </summary>
    public class Area5 : Selectable, IPointerClickHandler
    {
        public event Action<PointerEventData> onPointerClickWasOccurred;
        public event Action<PointerEventData> onPointerDownWasOccurred;
        public event Action<PointerEventData> onPointerUpWasOccurred;
        public event Action<PointerEventData> onPointerDoubleClickWasOccurred;

        private bool Accepts { get { return IsActive() && IsInteractable(); } }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!Accepts)
                return;
            if (onPointerClickWasOccurred != null)
                onPointerClickWasOccurred(eventData);
            // The input module counts the clicks of one place in a short time: the second is a double click.
            if (eventData.clickCount == 2 && onPointerDoubleClickWasOccurred != null)
                onPointerDoubleClickWasOccurred(eventData);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (!Accepts)
                return;
            if (onPointerDownWasOccurred != null)
                onPointerDownWasOccurred(eventData);
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            if (!Accepts)
                return;
            if (onPointerUpWasOccurred != null)
                onPointerUpWasOccurred(eventData);
        }
    }
}
