/*
 * Base class for the tabs of an EditProjectScreen. Awake caches the tab's RectTransform and parent
 * screen, Start subscribes to project property changes and OnDestroy removes that subscription.
 * Refresh requests only set a flag, which LateUpdate consumes at most once per frame and only
 * while the parent canvas is visible. ViewWillAppear and ViewWillDisappear attach and detach the
 * Trace message receivers, which forward to MessageBoxPopup. ApplyChangesProcess runs an async
 * process under ProgressScreen, locking the screen for its duration and reporting a failed result
 * through Trace.Error.
 */
using application.content;
using application.content.service;
using application.content.service.model;
using application.content.status;
using amazon.lib;
using application.logic;
using application.logic.files;
using application.serialization;
using @async;
using aux;
using ui.lib;
using ui.screens;
using share.manager;
using System;
using System.Collections;
using System.Collections.Generic;
using ui.layout;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ralveto;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class TabScreen : MonoBehaviour, ITabScreen
    {
        /// <summary>
        /// The rect that TabScreenAnimation reparents and slides when switching tabs.
        /// </summary>
        public RectTransform Holder { get; protected set; }

        protected virtual void Awake()
        {
            Holder = transform as RectTransform;
            Screen = GetComponentInParent<EditProjectScreen>();
        }

        private Action<Project> onProjectPropertiesWereChanged;

        protected virtual void Start()
        {
            // The delegate is kept in a field so that OnDestroy can remove this same instance from
            // the static event.
            onProjectPropertiesWereChanged = new Action<Project>(project => FireReqestToRefresh());
            LoadedProject.OnProjectPropertiesWereChanged += onProjectPropertiesWereChanged;
        }

        protected virtual void OnDestroy()
        {
            if (onProjectPropertiesWereChanged != null)
            {
                LoadedProject.OnProjectPropertiesWereChanged -= onProjectPropertiesWereChanged;
                onProjectPropertiesWereChanged = null;
            }
        }

        #region Apply Changes

        protected virtual void ApplyChangesProcess(IAsyncProcess context)
        {
            Project project = LoadedProject.Instance;
            // Without a loaded project the message is built with an empty name.
            var projectName = project!=null ? project.Title : String.Empty;
            var t = string.Format(UserText.GetLocalizedString("Applying changes to project \"{0}\""), projectName);
            ApplyChangesProcess(context, t);
        }

        protected virtual void ApplyChangesProcess(IAsyncProcess context, string message)
        {
            if (context == null)
                return;

            // The cleanup callback given to ProgressScreen.Run reverts the FeaturesController
            // state; the rollback callback ignores its result.
            Action<IEnumerableProcess> cleaner = proc => Singleton<FeaturesController>.Instance.RevertState();
            Action<UserDecisionEnum> onRollBackWasFinished = result => {};

            ProgressScreen.OperationName = message;
            ProgressScreen.Information = String.Empty;
            ProgressScreen.Run(ProcessingProcess(context), onRollBackWasFinished, cleaner, false);
        }

        /// <summary>
        /// Reports context.Progress once per step until the process is complete. The do-while
        /// yields at least once even if the process is already complete. A non-success result is
        /// logged with its info when present, for example "Error: info, code: res", and as "Error:
        /// res" when the info is empty.
        /// </summary>
        protected virtual IEnumerable<float> ProcessingProcess(IAsyncProcess context)
        {
            if (context == null)
                yield break;

            Action clean = delegate()
                {
                    Screen.IsBackgroundTaskInProgress = false;
                    IsInteractable = true;
                };

            ProgressScreen.Information = context.Information ?? String.Empty;
            // The using block disposes the ActionDisposer when iteration ends or the enumerator is
            // disposed early; clean is handed to it to release the background flag and
            // interactivity.
            using (new ActionDisposer(clean))
            {
                Screen.IsBackgroundTaskInProgress = true;
                IsInteractable = false;
                do
                {
                    ProgressScreen.Information = context.Information;
                    yield return context.Progress;
                } while (!context.IsCompleted);

                if (context.Result.res != Result.SUCCESS)
                    Trace.Error(
                        String.IsNullOrEmpty(context.Result.info) ?
                        string.Format("Error: {0}", context.Result.res) :
                        string.Format("Error: {0}, code: {1}", context.Result.info, context.Result.res)
                    );
            }
        }

        #endregion

        protected EditProjectScreen Screen { get; private set; }
        /// <summary>
        /// Forwards to the owning screen, so locking one tab locks the whole screen.
        /// </summary>
        protected virtual bool IsInteractable
        {
            get { return Screen.IsInteractable; }
            set { Screen.IsInteractable = value; }
        }
        public bool IsVisible
        {
            get
            {
                // Counts as hidden when there is no parent canvas.
                var canvas = GetComponentInParent<Canvas>();
                return canvas != null && canvas.IsVisible();
            }
        }

        #region Control Visibility

        public virtual void ViewWillAppear()
        {
            // These subscriptions must be paired with ViewWillDisappear. Each unmatched appearance
            // adds another subscription, so every message would then be shown once per
            // subscription.
            Trace.ConfirmationReceiver += ReceiveConfirmation;
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveWarning;
            Trace.DecisionReceiver += ReceiveDecision;
        }

        public virtual void ViewDidAppear()
        {
        }

        public virtual void ViewWillDisappear()
        {
            Trace.ConfirmationReceiver -= ReceiveConfirmation;
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveWarning;
            Trace.DecisionReceiver -= ReceiveDecision;
        }

        public virtual void ViewDidDisappear()
        {
        }

        #endregion

        #region Control Reset

        public virtual void ResetModel()
        {
        }

        #endregion

        #region Display View

        protected virtual void Refresh()
        {
        }

        private bool needToRefresh = false;

        [ContextMenu("Refresh")]
        public void FireReqestToRefresh()
        {
            needToRefresh = true;
        }

        /// <summary>
        /// While the tab is hidden the flag stays set, so a pending refresh runs on the first
        /// visible frame, and several requests in one frame collapse into one Refresh call.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!IsVisible)
                return;
            if (!needToRefresh)
                return;
            needToRefresh = false;
            Refresh();
        }

        #endregion

        protected virtual void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> action)
        {
            MessageBoxPopup.Instance.ShowConfirmation(message, okTitle, cancelTitle, action);
        }

        protected virtual void ReceiveWarning(string message, string title)
        {
            MessageBoxPopup.Instance.ShowWarning(message);
        }

        protected virtual void ReceiveError(string message, string title)
        {
            MessageBoxPopup.Instance.ShowError(message);
        }

        protected virtual void ReceiveDecision(UserDecisionEnum decision)
        {
            MessageBoxPopup.Instance.ApplyDecision(decision);
        }
    }
}
