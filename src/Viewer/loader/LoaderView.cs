/*
 * Shows one load's state by switching child groups and the view's own GameObject, and takes the
 * input while a load is running or has failed. A caller first wires the actions with SetHandlers,
 * then moves the view through ShowLoading, ShowError, ShowSuccess or Hide. Each of these goes
 * through SetState, the only place where the groups and buttons are switched on and off. Button
 * clicks and the Escape key come back through HandleRetry, HandleCancel and HandleOk to the stored
 * actions.
 */
using System;
using System.Collections.Generic;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace loader
{
    /// <summary>
    /// The state of a load shown over a panel: a spinner while loading, an error text with retry and
    /// cancel (or OK) buttons, or nothing once loaded. While loading or failed it takes the input
    /// (Escape cancels).
    /// </summary>
    public class LoaderView : MonoBehaviour, IToggleConsumer
    {
        /// <summary>
        /// Success and Hidden both leave the view inactive; they differ only in the stored state.
        /// </summary>
        enum StateEnum { Hidden, Loading, Error, Success }

        [SerializeField] GameObject loadingGroup;
        [SerializeField] GameObject errorGroup;
        [SerializeField] Text errorText;
        [SerializeField] Button retryButton;
        [SerializeField] Button cancelButton;
        [SerializeField] Button okButton;

        StateEnum state = StateEnum.Hidden;
        Action retryHandler;
        Action cancelHandler;
        Action okHandler;
        /// <summary>
        /// Built in SetHandlers only when a cancel button is set; it stays null otherwise, and
        /// Consume then just swallows input while active.
        /// </summary>
        List<TriggerData> triggers;

        /// <summary>Loading or failed: the view covers the panel.</summary>
        public bool IsActive
        {
            get { return state == StateEnum.Loading || state == StateEnum.Error; }
        }

        /// <summary>retry reloads, cancel gives up the load, ok closes an error shown without retry.</summary>
        public void SetHandlers(Action retry, Action cancel, Action ok = null)
        {
            retryHandler = retry;
            cancelHandler = cancel;
            okHandler = ok;
            // Each listener is removed before it is added, so calling SetHandlers again does not
            // make one click run the action twice.
            if (retryButton != null)
            {
                retryButton.onClick.RemoveListener(HandleRetry);
                retryButton.onClick.AddListener(HandleRetry);
            }
            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(HandleCancel);
                cancelButton.onClick.AddListener(HandleCancel);
                // Escape is bound to the cancel button, so pressing it takes the same path as
                // clicking that button.
                triggers = new List<TriggerData> { TriggerData.Generate(cancelButton, new HotKeyConfig(KeyCode.Escape)) };
            }
            if (okButton != null)
            {
                okButton.onClick.RemoveListener(HandleOk);
                okButton.onClick.AddListener(HandleOk);
            }
        }

        public void ShowLoading()
        {
            SetState(StateEnum.Loading, null, false);
        }

        /// <summary>An error; canRetry shows the retry button, onOk (when given) is called by the OK button.</summary>
        public void ShowError(string message, bool canRetry = true, Action onOk = null)
        {
            // A null onOk keeps the OK action given to SetHandlers rather than clearing it.
            if (onOk != null)
            {
                okHandler = onOk;
            }
            SetState(StateEnum.Error, message, canRetry);
        }

        public void ShowSuccess()
        {
            SetState(StateEnum.Success, null, false);
        }

        public void Hide()
        {
            SetState(StateEnum.Hidden, null, false);
        }

        void SetState(StateEnum value, string message, bool canRetry)
        {
            state = value;
            if (loadingGroup != null)
            {
                loadingGroup.SetActive(value == StateEnum.Loading);
            }
            if (errorGroup != null)
            {
                errorGroup.SetActive(value == StateEnum.Error);
            }
            if (errorText != null)
            {
                // The text is written in every state, so leaving the error state also clears the
                // old message.
                errorText.text = message ?? string.Empty;
            }
            if (retryButton != null)
            {
                // Retry appears only for an error that allows it and only when a retry action
                // exists; an error without retry shows OK instead, so canRetry true with no retry
                // action shows neither button.
                retryButton.gameObject.SetActive(value == StateEnum.Error && canRetry && retryHandler != null);
            }
            if (okButton != null)
            {
                okButton.gameObject.SetActive(value == StateEnum.Error && !canRetry);
            }
            // The view is on only while loading or failed, the same states that make IsActive
            // true.
            gameObject.SetActive(value == StateEnum.Loading || value == StateEnum.Error);
        }

        void HandleRetry()
        {
            if (retryHandler != null)
            {
                retryHandler();
            }
        }

        void HandleCancel()
        {
            // Hides before calling the action, so an action that starts a new load can show the
            // view again without being undone afterwards.
            Hide();
            if (cancelHandler != null)
            {
                cancelHandler();
            }
        }

        void HandleOk()
        {
            Hide();
            if (okHandler != null)
            {
                okHandler();
            }
        }

        public void Consume(IReusableData inputData)
        {
            // While hidden or loaded, the input is left untouched.
            if (!IsActive)
            {
                return;
            }
            if (triggers != null)
            {
                Strategy.Consume(inputData, triggers);
            }
            // Everything left over is taken, so nothing else acts on input while the view covers
            // the panel.
            inputData.ConsumeAllData();
        }

        public void Fill(Input2Log log)
        {
            log.Add("LoaderView");
            if (triggers != null)
            {
                TriggerData.Fill(log, triggers, true);
            }
        }
    }
}
