using System;
using UnityEngine;
using UnityEngine.UI;
using zenrovex.messageBox;

/// <summary>
/// The uGUI part of a sheet presenter: the vector view the sheet is drawn in, the progress shown while
/// it loads, the error line with its optional action button.
/// </summary>
public class AnySheetPresenterUI : MonoBehaviour
{
    [SerializeField] public PDVFSheetView5 pdvfView;
    [SerializeField] public GameObject progressContainer;
    [SerializeField] public GameObject messageContainer;
    [SerializeField] public Text messageText;
    /// <summary>The button under the message (an IExtraActionButton).</summary>
    [SerializeField] public MonoBehaviour extraActionButton;

    public MessageComponent.ButtonConfig ExtraAction { get; private set; }

    public void ToggleProgress(bool visible)
    {
        if (progressContainer != null)
            progressContainer.SetActive(visible);
    }

    public void ShowMessage(string text)
    {
        if (messageText != null)
            messageText.text = text ?? "";
        if (messageContainer != null)
            messageContainer.SetActive(!string.IsNullOrEmpty(text));
    }

    /// <summary>The button under the message; null hides it.</summary>
    public void SetExtraAction(MessageComponent.ButtonConfig config)
    {
        ExtraAction = config;
        var button = extraActionButton as IExtraActionButton;
        if (button == null)
            return;
        if (config != null)
            button.Refresh(config);
        button.SetVisible(config != null);
    }
}
