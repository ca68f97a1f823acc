/*
 * An extra button shown with a message box: it is refreshed from a button config, shown or hidden,
 * recolored (a null color is allowed) and placed below the message rect.
 */
using zenrovex.messageBox;
using UnityEngine;

public interface IExtraActionButton
{
    void Refresh(MessageComponent.ButtonConfig buttonConfig);
    void SetVisible(bool visible);
    void UpdateColorStyle(Color? newColor);
    void SetPositionBellow(RectTransform msgRect);
}
