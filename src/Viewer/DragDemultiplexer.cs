using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Receives the drag events of a scrolled tree and sends them on to one of two outputs: the scroll
/// view (a drag that began off the rows scrolls the list) or the tree's controller (a drag that began
/// on a row moves the rows). The output is chosen when a drag begins and kept until it ends; the
/// controller clears it with Output = None.
/// </summary>
public class DragDemultiplexer : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    public enum OutputEnum
    {
        None,
        Scroll,
        Controller,
    }

    /// <summary>The scroll view of the tree (the parent's when unset).</summary>
    [SerializeField] private ScrollRect scrollRect;

    private bool pointerDownOnNode;

    public OutputEnum Output { get; set; }

    public IDragableController DragableController { get; set; }

    private ScrollRect Scroll
    {
        get
        {
            if (scrollRect == null)
                scrollRect = GetComponentInParent<ScrollRect>();
            return scrollRect;
        }
    }

    /// <summary>The pointer went down on a row: a drag starting now moves rows.</summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        pointerDownOnNode = eventData.button == PointerEventData.InputButton.Left;
    }

    /// <summary>The pointer went up on a row without dragging.</summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        pointerDownOnNode = false;
    }

    public void OnInitializePotentialDrag(PointerEventData eventData)
    {
        if (pointerDownOnNode && DragableController != null)
            DragableController.OnInitializePotentialDrag(eventData);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        Output = pointerDownOnNode && DragableController != null ? OutputEnum.Controller : OutputEnum.Scroll;
        switch (Output)
        {
            case OutputEnum.Controller:
                DragableController.OnBeginDrag(eventData);
                break;
            case OutputEnum.Scroll:
                if (Scroll != null)
                    Scroll.OnBeginDrag(eventData);
                break;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        switch (Output)
        {
            case OutputEnum.Controller:
                if (DragableController != null)
                    DragableController.OnDrag(eventData);
                break;
            case OutputEnum.Scroll:
                if (Scroll != null)
                    Scroll.OnDrag(eventData);
                break;
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        switch (Output)
        {
            case OutputEnum.Controller:
                if (DragableController != null)
                    DragableController.OnEndDrag(eventData);
                break;
            case OutputEnum.Scroll:
                if (Scroll != null)
                    Scroll.OnEndDrag(eventData);
                break;
        }
        Output = OutputEnum.None;
        pointerDownOnNode = false;
    }

    /// <summary>A drop on the tree: rows being moved land where the pointer is.</summary>
    public void OnDrop(PointerEventData eventData)
    {
        if (Output == OutputEnum.Controller && DragableController != null)
            DragableController.OnDrop(eventData);
    }
}
