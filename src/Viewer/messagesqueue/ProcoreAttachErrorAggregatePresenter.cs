/*
 * Presents a grouped attach error in the messages queue. It rebuilds the label whenever another
 * error joins, and it shows a relogin button only for attach failures caused by login state.
 * Clicks on that button are forwarded to the message's relogin event. The view subscription and
 * unsubscription are paired through the base class hooks.
 */
using amazon.lib;
using aux;
using System;
using System.Collections.Generic;

namespace messagesqueue {
    public class ProcoreAttachErrorAggregatePresenter : BaseMessagePresenter<ProcoreAttachErrorAggregate, ProcoreAttachErrorAggregateView> {
        public ProcoreAttachErrorAggregatePresenter(ProcoreAttachErrorAggregate data, ProcoreAttachErrorAggregateView prefab)
        : base(data, prefab) {
            // A new error changes the issue count and the id list, so the localized label is
            // rebuilt.
            data.OnErrorAdded += base.RefreshLocale;
        }

        protected override void RefreshView() {
            base.RefreshView();
            if(View != null) {
                View.SetReloginBtnVisible(data.Operation == ProcoreIssueAttachHelper.Operation.Attach && data.IsFailedDueToIncorrectLoginState());
            }
        }

        protected override void SubscribeForView() {
            base.SubscribeForView();
            if(View != null) {
                View.OnReloginClick += TriggerReloginCommand;
            }
        }

        protected override void UnsubscribeFromView() {
            base.UnsubscribeFromView();
            if(View != null) {
                View.OnReloginClick -= TriggerReloginCommand;
            }
        }

        /// <summary>
        /// Picks the template by operation and failure reason, with login state taking precedence
        /// over permission. The template gets the issue count and the ids formatted by
        /// FormStringGeneric; for example, issues 3 and 7 give a count of 2 and those two ids.
        /// </summary>
        protected override string GetLabelText() {
            string template;
            if(data.Operation == ProcoreIssueAttachHelper.Operation.Attach) {
                if(data.IsFailedDueToIncorrectLoginState()) {
                    template = UserText.FailedToSendXIssuesToProcoreWithIdsYMaybeNeedReLogin;
                } else if(data.IsFailedDueToLackOfPermission()) {
                    template = UserText.FailedToSendXIssuesToProcoreWithIdsYMaybeNeedPermission;
                } else {
                    template = UserText.FailedToSendXIssuesToProcoreWithIdsY;
                }
            } else {
                template = UserText.FailedToDetachXIssuesFromProcoreWithIdsY;
            }

            List<int> annotationIds = data.GetAffectedIssueIds();
            string[] parameters = {annotationIds.Count.ToString(), annotationIds.FormStringGeneric()};
            return String.Format(template, parameters);
        }

        protected override string GetSourceText() {
            return UserText.IssueTracker;
        }

        private void TriggerReloginCommand() {
            data.TriggerReloginCommand();
        }
    }
}
