/*
 * Binds an icon button to observable interactable and visible flags and to a click action.
 */
using UnityEngine.Events;

public interface IIconButtonConnection
{
    IGetEventedProperty<bool> interactable { get; }
    IGetEventedProperty<bool> visible { get;}
    void Click();
}
