using System;
using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// Asked when a multi-edit attaches issues to Procore: elevate them to a new RFI, to an existing
/// RFI, apply the other changes without elevating, or cancel.
/// </summary>
public sealed class BatchElevateToRFIPopup : MonoBehaviour
{
    public static BatchElevateToRFIPopup Instance { get { return Singleton<BatchElevateToRFIPopup>.Instance; } }

    public enum Choice
    {
        ElevateToNewRFI,
        ElevateToExistingRFI,
        DoNotElevateAndContinue,
        Cancel
    }

    [SerializeField] private iGUIElement holder;
    [SerializeField] private iGUIElement newRFIButton;
    [SerializeField] private iGUIElement existingRFIButton;
    [SerializeField] private iGUIElement continueButton;
    [SerializeField] private iGUIElement cancelButton;

    private Action<Choice> handler;

    public bool IsVisible { get { return holder != null && holder.enabled; } }

    private void Awake()
    {
        Subscribe(newRFIButton, Choice.ElevateToNewRFI);
        Subscribe(existingRFIButton, Choice.ElevateToExistingRFI);
        Subscribe(continueButton, Choice.DoNotElevateAndContinue);
        Subscribe(cancelButton, Choice.Cancel);
        if (holder != null)
            holder.setEnabled(false);
    }

    private void Subscribe(iGUIElement button, Choice choice)
    {
        if (button != null)
            button.clickCallback += e => Choose(choice);
    }

    /// <summary>Shows the choice; the handler gets the user's answer once.</summary>
    public void Show(Action<Choice> onChoice)
    {
        handler = onChoice;
        if (holder != null)
            holder.setEnabled(true);
    }

    public void Choose(Choice choice)
    {
        var current = handler;
        handler = null;
        if (holder != null)
            holder.setEnabled(false);
        if (current != null)
            current(choice);
    }
}
