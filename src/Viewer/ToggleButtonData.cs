/*
 * Binds a toggle button to visibility, interactable and state flags and to a click action.
 */
using System;

public struct ToggleButtonData
{
    public IGetEventedProperty<bool> isVisible;
    public IGetEventedProperty<bool> isInteractable;
    public IGetEventedProperty<bool> state;
    public Action clickHandler;
}
