/*
 * A filter panel hosted in an iGUI container. It raises onEdit, onDone and onSelectedChanged,
 * opens to a given height and order with a completion callback, and reports whether it is open,
 * blocked or has changes.
 */
using System;
using iGUI;

public interface IFilterSet
{
    iGUIElement container { get; }

    event Action onEdit;
    event Action onDone;
    event Action onSelectedChanged;

    void SetTextAnchor(iGUIElement elem, bool centerOnElement);
    void ClearSelected();
    void Reset();
    void ToggleTopBorder(bool enable);
    void Open(float height, int order, Action onFinish);
    void Hide();
    bool Blocked { get; set; }
    bool HasChanges();
    bool IsOpen();
}
