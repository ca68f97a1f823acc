/*
 * Drives the toolbar indicator for the message queue. It shows an icon for the highest unread
 * severity, or the active element while the queue view is visible, and clicking it shows the view.
 * It listens to the view's visibility, to the queue's highest-unread-severity property and to
 * newly added messages. A new unread message switches the icon to its own severity and starts a
 * bobbing animation. The animation runs for animDuration seconds or until the view opens, then
 * restores the position and the icon for the cached highest severity.
 */
using System.Collections;
using System;
using UnityEngine;
using ui.common;
using ui6;
using iGUI;
using aux;

namespace messagesqueue
{
    public class MessagesNotifier : MonoBehaviour
    {
        [SerializeField]
        private Element container = null;
        [SerializeField]
        private Element emptyElement = null;
        [SerializeField]
        private Element activeElement = null;
        [SerializeField]
        private Element infoElement = null;
        [SerializeField]
        private Element successElement = null;
        [SerializeField]
        private Element warningElement = null;
        [SerializeField]
        private Element errorElement = null;
        
        private MessagesQueue controller;
        private MessagesQueueView view;

        /// <summary>
        /// Last value read from the queue; the icon returns to it when the animation ends.
        /// </summary>
        private Severity highestSeverity;
        /// <summary>
        /// Set while the coroutine runs, so a burst of new messages starts only one animation.
        /// </summary>
        private bool animating;

        [SerializeField, Header("Animation configuration")]
        private Element animationHolder = null;
        [SerializeField]
        private float animDuration = 4f;
        [SerializeField]
        private float min = -5f;
        /// <summary>
        /// min and max bound the vertical offset of the animation holder.
        /// </summary>
        [SerializeField]
        private float max = 4f;
        [SerializeField]
        private int rounds = 8;

        /// <summary>
        /// Resting y, restored when the animation finishes.
        /// </summary>
        private float startY;


        void Start()
        {
            view = Singleton<MessagesQueueView>.Instance;
            view.OnVisibleChanged += (v) => RefreshView();

            controller = LSingleton<MessagesQueue>.Instance;
            controller.HighestUnreadSeverity.OnChanged += (v) => RefreshView();
            controller.OnMessageAdded += RefreshLastMessage;

            startY = container.positionAndSize.y;

            RefreshView();
            container.clickCallback += ShowMessagesQueueDialog;
        }

        void RefreshView()
        {
            highestSeverity = controller.HighestUnreadSeverity.Value;
            RefreshSelectedIcon(highestSeverity, false);
        }
        
        void ShowMessagesQueueDialog()
        {
            view.Show();
        }

        /// <summary>
        /// Shows the new message's severity even if it is lower than the current highest, until the
        /// next RefreshView or the end of the animation.
        /// </summary>
        void RefreshLastMessage(IMessage msg)
        {
            if (!msg.IsRead)
            {
                Severity newSeverity = msg.Severity;
                RefreshSelectedIcon(newSeverity, true);
            }
        }

        /// <summary>
        /// While the view is visible only the active element shows. Otherwise the element matching
        /// the severity shows, and a severity with no element shows none.
        /// </summary>
        void RefreshSelectedIcon(Severity severity, bool withAnimation)
        {
            var visible = view.Visible;
            activeElement.enabled = visible;
            emptyElement.enabled = !visible && severity == Severity.NONE;
            infoElement.enabled = !visible && severity == Severity.Info;
            successElement.enabled = !visible && severity == Severity.Success;
            warningElement.enabled = !visible && severity == Severity.Warning;
            errorElement.enabled = !visible && severity == Severity.Error;

            if (withAnimation && severity != Severity.NONE)
            {
                StartAnimation();
            }
        }

        private void StartAnimation()
        {
            if (animating)
            {
                return;
            }
            animating = true;
            StartCoroutine(AnimationCoroutine());
        }

        private IEnumerator AnimationCoroutine()
        {
            var dtNow = DateTime.Now;
            DateTime dtEnd = dtNow.AddSeconds(animDuration);

            // With the defaults, 4 s over 8 rounds gives 0.5 s per round. dt starts a quarter
            // round in, so PingPong(0.125, 0.25) is 0.125; scaled by 4 this is 0.5, giving y = 0.5
            // * 9 - 5 = -0.5, midway between min and max.
            float roundDuration = (float)(dtEnd - dtNow).TotalSeconds / rounds;
            float dt = roundDuration / 4f;
            while (DateTime.Now <= dtEnd && !view.Visible)
            {
                // Each round goes from min up to max and back, since PingPong over half a round
                // multiplied by 2/roundDuration spans 0 to 1.
                float y = Mathf.PingPong(dt, roundDuration / 2f) * (2f / roundDuration) * (max - min) + min;
                animationHolder.setY(y);
                // The phase advances with frame time, while the end is checked against wall-clock
                // time.
                dt += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }
            animationHolder.setY(startY);

            animating = false;
            RefreshSelectedIcon(highestSeverity, false);
        }
        
    }
}
