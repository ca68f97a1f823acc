/*
 * Shows one modal message with up to three buttons. The error, warning and confirmation helpers
 * build an InterruptionViewParams and pass it to ShowMessage, which binds each titled button to
 * Decide. A click, ApplyDecision and the keys handled in Consume all end in Decide. Decide clears
 * current and hides the box before it runs the reaction. A non-null current marks the box as open.
 */
using System;
using input2;
using UnityEngine;
using UnityEngine.UI;

public enum IconTypeEnum { Information, Warning, Error }

/// <summary>What a message offers: its icon and up to three decisions, each a button title and what it does.</summary>
public class InterruptionViewParams
{
    public IconTypeEnum iconType;
    public string DecisionTitle1, DecisionTitle2, DecisionTitle3;
    public Action DecisionReaction1, DecisionReaction2, DecisionReaction3;
}

/// <summary>
/// The message box of the uGUI screens: a message with up to three decisions (OK and Cancel for errors,
/// warnings and confirmations). While shown it takes all input (first in the input queue): Enter picks the
/// first decision, Escape the last. A decision closes it and then runs.
/// </summary>
public sealed class MessageBoxPopup : MonoBehaviour, IToggleConsumer
{
    [SerializeField] private Text messageText;
    [SerializeField] private Button[] decisionButtons = new Button[0];

    private InterruptionViewParams current;

    public static MessageBoxPopup Instance { get { return aux.Singleton<MessageBoxPopup>.Instance; } }

    public bool IsActive { get { return current != null; } }

    public string Message { get; private set; }

    public void ShowError(string message, params object[] args) { ShowError(null, message, args); }

    public void ShowError(Action<bool> callback, string message, params object[] args)
    {
        // An error's callback only ever gets true, and a warning has no reaction at all: either
        // decision just closes the box.
        ShowMessage(format(message, args), new InterruptionViewParams
        {
            iconType = IconTypeEnum.Error,
            DecisionTitle1 = aux.UserText.OK,
            DecisionReaction1 = () => { if (callback != null) callback(true); },
        });
    }

    public void ShowWarning(string message, params object[] args)
    {
        ShowMessage(format(message, args), new InterruptionViewParams { iconType = IconTypeEnum.Warning, DecisionTitle1 = aux.UserText.OK });
    }

    public void ShowConfirmation(string message, Action<bool> callback)
    {
        ShowConfirmation(message, aux.UserText.OK, aux.UserText.Cancel, callback);
    }

    public void ShowConfirmation(string message, string okTitle, string cancelTitle, Action<bool> callback)
    {
        ShowMessage(message, new InterruptionViewParams
        {
            iconType = IconTypeEnum.Information,
            DecisionTitle1 = okTitle,
            DecisionReaction1 = () => { if (callback != null) callback(true); },
            DecisionTitle2 = cancelTitle,
            DecisionReaction2 = () => { if (callback != null) callback(false); },
        });
    }

    public void ShowMessage(string message, InterruptionViewParams showParams)
    {
        // With null params the box shows a single OK that only closes it.
        current = showParams ?? new InterruptionViewParams { DecisionTitle1 = aux.UserText.OK };
        Message = message;
        if (messageText != null)
            messageText.text = message;
        string[] titles = { current.DecisionTitle1, current.DecisionTitle2, current.DecisionTitle3 };
        for (int i = 0; i < decisionButtons.Length; i++)
        {
            // The index is copied on each pass, so every listener keeps its own slot rather than
            // the loop's final value.
            int index = i;
            // A button shows only when its slot has a title, and buttons past the third are always
            // hidden. If the first title is null but the second is set, button 0 is hidden and
            // button 1 is shown.
            bool used = i < titles.Length && titles[i] != null;
            decisionButtons[i].gameObject.SetActive(used);
            // Listeners are cleared first so that a reused button never runs a reaction from an
            // earlier message.
            decisionButtons[i].onClick.RemoveAllListeners();
            if (used)
                decisionButtons[i].onClick.AddListener(() => Decide(index));
        }
        gameObject.SetActive(true);
    }

    /// <summary>Ok picks the first decision, Cancel the last one offered.</summary>
    public void ApplyDecision(MessageBoxWindow.UserDecisionEnum decision)
    {
        if (current == null)
            return;
        // Any decision other than Ok or Cancel closes the box and runs no reaction.
        if (decision == MessageBoxWindow.UserDecisionEnum.Ok)
            Decide(0);
        else if (decision == MessageBoxWindow.UserDecisionEnum.Cancel)
            Decide(lastDecision());
        else
            Decide(-1);
    }

    /// <summary>Closes the message and runs decision index (none for -1).</summary>
    void Decide(int index)
    {
        // State is cleared before the reaction runs, so a reaction that opens a new message leaves
        // that message shown.
        var shown = current;
        current = null;
        gameObject.SetActive(false);
        Action reaction = index == 0 ? shown.DecisionReaction1 : index == 1 ? shown.DecisionReaction2 : index == 2 ? shown.DecisionReaction3 : null;
        if (reaction != null)
            reaction();
    }

    int lastDecision()
    {
        // Picks the highest slot with a title. A plain confirmation has two, giving 1, so Cancel
        // passes false. It reads current, so it must be called before Decide clears it.
        return current.DecisionTitle3 != null ? 2 : current.DecisionTitle2 != null ? 1 : 0;
    }

    public void Consume(IReusableData inputData)
    {
        if (!IsActive)
            return;
        if (inputData.ConsumeKeyDown(KeyCode.Return) || inputData.ConsumeKeyDown(KeyCode.KeypadEnter))
            Decide(0);
        else if (inputData.ConsumeKeyDown(KeyCode.Escape))
            Decide(lastDecision());
        // All input is swallowed while the box is open, including keys other than Enter and
        // Escape, so nothing behind it reacts.
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("Message box popup");
    }

    static string format(string message, object[] args)
    {
        // String.Format runs only when there are args, so a message containing braces but no args
        // is shown as it is.
        return args != null && args.Length > 0 ? string.Format(message, args) : message;
    }
}
