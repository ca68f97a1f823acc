/*
 * Row widget for one message in the queue list: labels for source, date and text, one icon per
 * severity, and a dismiss button. The presenter reads the label style, label width and height
 * settings from the prefab to size rows in advance. It then drives the live instance through the
 * setters. Once Start has wired the button, dismiss clicks are forwarded through OnDismissClick.
 */
using System;
using UnityEngine;
using ui.common;
using ui6;

namespace messagesqueue
{
    public partial class BaseMessageView : BaseViewIGUI
    {
        [SerializeField, Header("Labels")]
        private Element sourceLabel = null;
        [SerializeField]
        private Element dateLabel = null;
        [SerializeField]
        private Element messageLabel = null;
        [Space]
        [HeaderAttribute("Theme")]
        [SerializeField]
        private Color readedHeaderColor = new Color32(63, 63, 63, 255);
        [SerializeField]
        private Color unreadHeaderColor = new Color32(29, 133, 237, 255);

        [SerializeField, Header("Icons")]
        private Element infoIcon = null;
        [SerializeField]
        private Element successIcon = null;
        [SerializeField]
        private Element warningIcon = null;
        [SerializeField]
        private Element errorIcon = null;

        [SerializeField, Header("Actions")]
        private Element dismissElement = null;

        /// <summary>
        /// Smallest height the message label may take, read by the presenter from the prefab.
        /// </summary>
        [SerializeField]
        public float minLabelHeight;
        /// <summary>
        /// Height of everything in the row apart from the message label; it is added to the label
        /// height to size the row.
        /// </summary>
        [SerializeField]
        public float otherElementsHeight;

        public event Action OnDismissClick;

        protected virtual void Start()
        {
            dismissElement.clickCallback += DismissElement_clickCallback;
        }

        public void SetDateTimeText(string dateTimeText)
        {
            dateLabel.Title = dateTimeText;
        }

        public void SetIsRead(bool value)
        {
            sourceLabel.labelColor = dateLabel.labelColor = value ? readedHeaderColor : unreadHeaderColor;
        }

        /// <summary>
        /// Enables only the icon whose severity equals the value exactly, so NONE or a combination
        /// of flags shows no icon.
        /// </summary>
        public void SetSeverity(Severity severity)
        {
            infoIcon.setEnabled(severity == Severity.Info);
            successIcon.setEnabled(severity == Severity.Success);
            warningIcon.setEnabled(severity == Severity.Warning);
            errorIcon.setEnabled(severity == Severity.Error);
        }

        public void SetSourceText(string localizedText)
        {
            sourceLabel.Title = localizedText;
        }

        public void SetMessageText(string localizedText)
        {
            messageLabel.Title = localizedText;
        }

        /// <summary>
        /// The label and the whole row are sized separately so the label keeps its measured height
        /// inside the container.
        /// </summary>
        public void SetHeights(float totalHeight, float labelHeight)
        {
            messageLabel.setHeight(labelHeight);
            thisContainer.setHeight(totalHeight);
        }

        private void DismissElement_clickCallback()
        {
            OnDismissClick?.Invoke();
        }

        public GUIStyle GetLabelStyle()
        {
            return messageLabel.Style;
        }

        public float GetLabelWidth()
        {
            // Unscaled absolute width, which the presenter uses as the wrap width when measuring
            // text.
            return messageLabel.getAbsoluteRectNonScaled().width;
        }

    }
}
