/*
 * Four small read-only views for an issue's link to an external item. The first shows the attach
 * state with attach and detach buttons; the second shows the attach choice for several issues; the
 * third shows the linked item's status text; the fourth shows the request for information the
 * issue resulted in, with a button to open it. Each derives from MarkerInfoFieldView, so refresh
 * and clear arrive through the base class, which raises the height change after each Show. Button
 * handlers come in the refresh data and are stored, while the click callbacks are bound once in
 * Awake and read the stored handlers when clicked.
 */
using System;
using aux;
using iGUI;
using UnityEngine;

namespace info
{
    /// <summary>
    /// Procore attachment of one issue: attached or not, the Procore item's id, and the attach or
    /// detach button the user may press.
    /// </summary>
    public class ProcoreInfoAttachment : MarkerInfoFieldView<ProcoreInfoAttachment.RefreshData>
    {
        public struct RefreshData
        {
            public bool isAttached;
            public string procoreId;
            public bool canChange;
            public Action OnAttachClicked;
            public Action OnDetachClicked;
        }

        [SerializeField] private iGUILabel stateLabel;
        [SerializeField] private iGUIElement attachButton;
        [SerializeField] private iGUIElement detachButton;

        /// <summary>
        /// Holds the last refresh data; the Awake callbacks read its handlers at click time, so a
        /// later Show takes effect without rebinding.
        /// </summary>
        private RefreshData data;

        private void Awake()
        {
            if (attachButton != null)
                attachButton.clickCallback += e => { if (data.OnAttachClicked != null) data.OnAttachClicked(); };
            if (detachButton != null)
                detachButton.clickCallback += e => { if (data.OnDetachClicked != null) data.OnDetachClicked(); };
        }

        /// <summary>
        /// IsAttached reads the stored data, so it becomes false after a clear.
        /// </summary>
        public bool IsAttached { get { return data.isAttached; } }

        protected override void Show(RefreshData data)
        {
            this.data = data;
            // Example: attached with id "42" shows "#42", attached with an empty or null id shows
            // Yes, and not attached shows No.
            if (stateLabel != null)
                stateLabel.label.text = data.isAttached
                    ? (string.IsNullOrEmpty(data.procoreId) ? UserText.Yes : "#" + data.procoreId)
                    : UserText.No;
            if (attachButton != null)
                attachButton.setEnabled(data.canChange && !data.isAttached);
            if (detachButton != null)
                detachButton.setEnabled(data.canChange && data.isAttached);
        }

        protected override void ClearView()
        {
            // Default data means not attached and no handlers, so clicks after a clear do nothing;
            // the button states are left as they were.
            data = new RefreshData();
            if (stateLabel != null)
                stateLabel.label.text = string.Empty;
        }
    }

    /// <summary>
    /// Procore attachment chosen for several issues (attach, detach, or no change).
    /// </summary>
    public class ProcoreInfoMultiAttachment : MarkerInfoFieldView<ProcoreInfoMultiAttachment.RefreshData>
    {
        public struct RefreshData
        {
            public RefNullable<bool> attached;
            public bool IsMultiple;
            public GUIEditInfoFiled.Data baseData;
        }

        [SerializeField] private iGUILabel valueLabel;

        public RefNullable<bool> Attached { get; private set; }

        protected override void Show(RefreshData data)
        {
            RefreshEditField(data.baseData);
            // The multiple flag discards the given value, so Attached is null while the issues
            // differ.
            Attached = data.IsMultiple ? null : data.attached;
            // Attached is updated before this return, so it stays correct even without a label.
            if (valueLabel == null)
                return;
            // Example: the flag gives Multiple, a null value gives None, true gives Yes and false
            // gives No.
            if (data.IsMultiple)
                valueLabel.label.text = UserText.GetLocalizedString("Multiple");
            else if (Attached == null)
                valueLabel.label.text = UserText.None;
            else
                valueLabel.label.text = Attached.Value ? UserText.Yes : UserText.No;
        }

        protected override void ClearView()
        {
            Attached = null;
            if (valueLabel != null)
                valueLabel.label.text = string.Empty;
        }
    }

    /// <summary>
    /// The Procore status of an attached issue.
    /// </summary>
    public class ProcoreInfoStatus : MarkerInfoFieldView<ProcoreInfoStatus.RefreshData>
    {
        public struct RefreshData
        {
            public string status;
        }

        [SerializeField] private iGUILabel statusLabel;

        public string Status { get; private set; }

        protected override void Show(RefreshData data)
        {
            // A null status becomes empty, so Status is never null after a refresh or a clear.
            Status = data.status ?? string.Empty;
            if (statusLabel != null)
                statusLabel.label.text = Status;
        }

        protected override void ClearView()
        {
            Status = string.Empty;
            if (statusLabel != null)
                statusLabel.label.text = string.Empty;
        }
    }

    /// <summary>
    /// The request for information an issue resulted in; a click opens it.
    /// </summary>
    public class RFIInfoResultedIn : MarkerInfoFieldView<RFIInfoResultedIn.RefreshData>
    {
        public struct RefreshData
        {
            public string rfiNumber;
            public string rfiTitle;
            public Action OnClick;
        }

        [SerializeField] private iGUILabel rfiLabel;
        [SerializeField] private iGUIElement openButton;

        private Action onClick;

        private void Awake()
        {
            if (openButton != null)
                openButton.clickCallback += e => { if (onClick != null) onClick(); };
        }

        protected override void Show(RefreshData data)
        {
            onClick = data.OnClick;
            // Example: number "7" and title "Beam" give "#7 Beam"; an empty or null number shows
            // the title alone.
            if (rfiLabel != null)
                rfiLabel.label.text = string.IsNullOrEmpty(data.rfiNumber) ? data.rfiTitle : "#" + data.rfiNumber + " " + data.rfiTitle;
            if (openButton != null)
                openButton.setEnabled(onClick != null);
        }

        protected override void ClearView()
        {
            onClick = null;
            if (rfiLabel != null)
                rfiLabel.label.text = string.Empty;
        }
    }
}
