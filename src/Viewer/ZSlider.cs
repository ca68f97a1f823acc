using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>A uGUI slider that also reports the press and release of its handle (for dragging feedback).</summary>
public class ZSlider : Slider
{
    public event Action<PointerEventData> onPointerDownWasOccurred;
    public event Action<PointerEventData> onPointerUpWasOccurred;

    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        onPointerDownWasOccurred?.Invoke(eventData);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        onPointerUpWasOccurred?.Invoke(eventData);
    }
}
