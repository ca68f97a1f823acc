using System;
using UnityEngine;

namespace aux
{
    /// <summary>
    /// The messages the viewer's logic has for the user: errors, warnings, information and questions.
    /// While a screen listens (LoginScreen, ProgressScreen, the integration panels...) they go to it;
    /// otherwise the message box shows them. A decision made for the user (EmulateUserAction) goes to the
    /// listener of decisions, else it answers the message box.
    /// </summary>
    public class Trace
    {
        public static readonly Trace Instance = new Trace();

        /// <summary>(message, title)</summary>
        public static event Action<string, string> ErrorReceiver;
        public static event Action<string, string> WarningReceiver;
        public static event Action<string, string> InformationReceiver;
        /// <summary>(message, ok title, cancel title, answer)</summary>
        public static event Action<string, string, string, Action<bool>> ConfirmationReceiver;
        public static event Action<MessageBoxWindow.UserDecisionEnum> DecisionReceiver;

        public static void Error(string message)
        {
            Debug.LogError(message);
            if (ErrorReceiver != null)
                ErrorReceiver(message, UserText.ErrorTitle);
            else
                Singleton<MessageBoxWindow>.Instance.ShowError(message);
        }

        public static void Warning(string message)
        {
            Debug.LogWarning(message);
            if (WarningReceiver != null)
                WarningReceiver(message, UserText.Warning);
            else
                Singleton<MessageBoxWindow>.Instance.ShowInformation(message);
        }

        public static void Information(string message)
        {
            Debug.Log(message);
            if (InformationReceiver != null)
                InformationReceiver(message, string.Empty);
            else
                Singleton<MessageBoxWindow>.Instance.ShowInformation(message);
        }

        public static void Confirmation(string message, string okTitle, string cancelTitle, Action<bool> answer = null)
        {
            if (ConfirmationReceiver != null)
                ConfirmationReceiver(message, okTitle, cancelTitle, answer);
            else
                Singleton<MessageBoxWindow>.Instance.ShowConfirmation(message, okTitle, cancelTitle, answer);
        }

        public static void EmulateUserAction(MessageBoxWindow.UserDecisionEnum decision)
        {
            if (DecisionReceiver != null)
                DecisionReceiver(decision);
            else
                Singleton<MessageBoxWindow>.Instance.ApplyDecision(decision);
        }

        /// <summary>A warning with one button (okTitle where a listening screen shows it); onOk runs when the user closes it.</summary>
        public void Warning(string message, string okTitle, Action onOk)
        {
            Action<bool> closed = ok => { if (onOk != null) onOk(); };
            if (ConfirmationReceiver != null)
                ConfirmationReceiver(message, okTitle, null, closed);
            else
                Singleton<MessageBoxWindow>.Instance.ShowInformation(closed, message);
        }
    }
}
