using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>A clickable uGUI area: a click while interactable raises onPointerClickWasOccurred.</summary>
    public class Area5 : Selectable, IPointerClickHandler
    {
        public event Action<PointerEventData> onPointerClickWasOccurred;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
                return;
            if (onPointerClickWasOccurred != null)
                onPointerClickWasOccurred(eventData);
        }
    }
}
