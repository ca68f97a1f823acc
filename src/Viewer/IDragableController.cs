/*
 * Receives each step of a pointer drag from Unity's event system, from a potential drag through
 * begin, drag and end to drop, so one controller can handle the whole gesture.
 */
using UnityEngine.EventSystems;

public interface IDragableController
{
    void OnInitializePotentialDrag(PointerEventData eventData);
    void OnBeginDrag(PointerEventData eventData);
    void OnDrag(PointerEventData eventData);
    void OnEndDrag(PointerEventData eventData);
    void OnDrop(PointerEventData eventData);
}
