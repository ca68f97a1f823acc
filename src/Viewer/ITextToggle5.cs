/*
 * A clickable toggle refreshed from a named item and its on state.
 */
using ui6;

public interface ITextToggle5 : IClickable
{
    void Refresh(IGotName data, bool isOn);
}
