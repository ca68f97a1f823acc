using System;
using System.Collections;
using System.Collections.Generic;
using application.logic;
using async;
using aux;
using iGUI;
using UnityEngine;

namespace ui.screens
{
    /// <summary>
    /// The screen shown while a long operation runs (opening, syncing, uploading, exporting a project...):
    /// the operation's name, its current step (Information) and its progress. Run enumerates the operation
    /// one value a frame; while it runs the screen is the current state (PROGRESS_SCREEN), and the messages
    /// the operation has for the user (Trace) are its questions: the user's answer (or a decision made for
    /// the user) goes to the caller's handler. When the operation ends, onFinal gets it (null for a plain
    /// iterator), decides which screen follows and disposes it. The cancel button answers Cancel.
    /// </summary>
    public sealed class ProgressScreen : MonoBehaviour
    {
        [SerializeField] private iGUIElement operationNameElement;
        [SerializeField] private iGUIElement informationElement;
        [SerializeField] private iGUIElement progressElement;
        [SerializeField] private iGUIElement cancelElement;

        private static string operationName = string.Empty;
        private static string information = string.Empty;

        private Action<MessageBoxWindow.UserDecisionEnum> decide;
        private bool abortable;

        public static ProgressScreen Instance { get { return Singleton<ProgressScreen>.Instance; } }

        public static string OperationName
        {
            get { return operationName; }
            set { operationName = value ?? string.Empty; Instance.Refresh(); }
        }

        public static string Information
        {
            get { return information; }
            set { information = value ?? string.Empty; Instance.Refresh(); }
        }

        /// <summary>The progress (0..1) of the running operation.</summary>
        public float Progress { get; private set; }

        public bool IsRunning { get; private set; }

        public static void Run(IEnumerable<float> process, Action<MessageBoxWindow.UserDecisionEnum> onDecision, Action<IEnumerableProcess> onFinal, bool abortable = true)
        {
            Instance.Begin(process, onDecision, onFinal, abortable);
        }

        /// <summary>answer handles the user's decision and tells whether it did; onFinal runs when the operation ends.</summary>
        public static void Run(IEnumerable<float> process, Func<MessageBoxWindow.UserDecisionEnum, bool> answer, Action onFinal, bool abortable = true)
        {
            Instance.Begin(process, decision => answer(decision), proc => { if (onFinal != null) onFinal(); }, abortable);
        }

        void Awake()
        {
            if (cancelElement != null)
                cancelElement.clickCallback += (iGUIElement e) => Decide(MessageBoxWindow.UserDecisionEnum.Cancel);
            Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) => ShowHolder(to == ScreensEnum.PROGRESS_SCREEN);
        }

        void Begin(IEnumerable<float> process, Action<MessageBoxWindow.UserDecisionEnum> onDecision, Action<IEnumerableProcess> onFinal, bool abortable)
        {
            var enumerable = process as IEnumerableProcess;
            this.abortable = abortable;
            decide = decision =>
            {
                var owned = process as EnumerableProcess;
                if (owned != null)
                    owned.Decide(decision);
                if (onDecision != null)
                    onDecision(decision);
            };
            Progress = 0f;
            IsRunning = true;
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROGRESS_SCREEN;
            Listen(true);
            Refresh();
            StartCoroutine(Enumerate(process, enumerable, onFinal));
        }

        IEnumerator Enumerate(IEnumerable<float> process, IEnumerableProcess enumerable, Action<IEnumerableProcess> onFinal)
        {
            if (process != null)
            {
                foreach (float value in process)
                {
                    Progress = Mathf.Clamp01(value);
                    Refresh();
                    yield return null;
                }
            }
            Progress = 1f;
            IsRunning = false;
            Listen(false);
            if (onFinal != null)
                onFinal(enumerable);
        }

        /// <summary>The user's (or an emulated) answer for the running operation.</summary>
        public void Decide(MessageBoxWindow.UserDecisionEnum decision)
        {
            if (!IsRunning || decide == null)
                return;
            if (decision == MessageBoxWindow.UserDecisionEnum.Cancel && !abortable)
                return;
            decide(decision);
        }

        void Listen(bool on)
        {
            if (on)
            {
                Trace.ErrorReceiver += ReceiveMessage;
                Trace.WarningReceiver += ReceiveMessage;
                Trace.ConfirmationReceiver += ReceiveConfirmation;
                Trace.DecisionReceiver += Decide;
            }
            else
            {
                Trace.ErrorReceiver -= ReceiveMessage;
                Trace.WarningReceiver -= ReceiveMessage;
                Trace.ConfirmationReceiver -= ReceiveConfirmation;
                Trace.DecisionReceiver -= Decide;
            }
        }

        /// <summary>A message during the operation is its current step's text.</summary>
        void ReceiveMessage(string message, string title)
        {
            Debug.LogWarning("progress: " + message);
            Information = message;
        }

        /// <summary>A question during the operation: its text is shown, the answer is the user's decision (Ok or Cancel).</summary>
        void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> answer)
        {
            Information = message;
            var previous = decide;
            decide = decision =>
            {
                decide = previous;
                answer(decision == MessageBoxWindow.UserDecisionEnum.Ok);
            };
        }

        void ShowHolder(bool show)
        {
            var holder = GetComponent<iGUIElement>();
            if (holder != null)
                holder.setEnabled(show);
        }

        void Refresh()
        {
            if (operationNameElement != null)
                operationNameElement.label.text = operationName;
            if (informationElement != null)
                informationElement.label.text = information;
            if (progressElement != null)
                progressElement.label.text = Mathf.RoundToInt(Progress * 100f) + "%";
        }
    }
}
