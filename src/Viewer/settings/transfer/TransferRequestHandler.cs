/*
 * Builds server requests from the picker's Options, sends them in one call for the source project,
 * and mirrors the context's running and result flags onto the progress and success holders. Init
 * must run first: without a context, RequestTransfer, Confirm and Consume do nothing. requestId
 * ties each answer to its call, so an answer that arrives after Clear is ignored. Because the
 * flags live in context.IN, the screen's OUT properties follow every change made here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer
{
    /// <summary>
    /// Sends a settings transfer (TransferSettings.RequestRequest) for the chosen options into every
    /// target whose rights allow them, shows the progress and the result. When the server answers that
    /// the rights changed meanwhile (a new token is needed), the new rights are kept in Responces and
    /// OnRightsChangedDuringOperation lets the picker show them; the user sends again. A success message
    /// stays until confirmed (its button or Return), which raises OnSuccessConfirmed.
    /// </summary>
    public sealed class TransferRequestHandler : MonoBehaviour, IConsumer
    {
        [SerializeField] private GameObject progressHolder = null;
        [SerializeField] private GameObject successHolder = null;
        [SerializeField] private Text successText = null;
        [SerializeField] private Button confirmButton = null;

        private TransferSettingsScreenContext context;
        private int requestId;

        public event Action OnRightsChangedDuringOperation;
        public event Action OnSuccessConfirmed;

        /// <summary>The targets' rights of the last answer.</summary>
        public List<TransferSettings.Responce> Responces { get; private set; }

        public void Init(TransferSettingsScreenContext context)
        {
            this.context = context;
            if (confirmButton != null)
                confirmButton.onClick.AddListener(Confirm);
            // Syncs the holders with flags the context may already hold.
            Refresh();
        }

        /// <summary>The option names the server knows (as in its rights answer): tags, clashSyncSettings, ...</summary>
        public static string OptionName(OptionType type)
        {
            // The enum name with its first letter lowercased, e.g. ClashSyncSettings becomes
            // clashSyncSettings, which matches the field names read by GetRightAccessor.
            string name = type.ToString();
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>One request per target that may take at least one checked option.</summary>
        public static List<TransferSettings.Request> GetRequestsForTargets(Options options)
        {
            var requests = new List<TransferSettings.Request>();
            if (options == null)
                return requests;
            foreach (var target in options.targetProjects)
            {
                // Targets whose rights have not loaded yet are left out, since there is no token
                // to send.
                if (target == null || target.Rights == null)
                    continue;
                // An option goes to a target only if it is checked and the target's right for it
                // is not NONE. For example, with Tags and Reports checked on a target whose tags
                // right is NONE, names is ["reports"].
                var names = Enum.GetValues(typeof(OptionType)).Cast<OptionType>()
                    .Where(t => options.IsChecked(t) && target.Rights.GetRights(t) != TransferSettings.Responce.Right.NONE)
                    .Select(OptionName).ToList();
                // A target that can take none of the checked options gets no request at all.
                if (names.Count == 0)
                    continue;
                requests.Add(new TransferSettings.Request
                {
                    UUID = target.Uuid,
                    token = target.Rights.token,
                    options = names,
                    replaceExistingValues = options.replaceExistingValuesInGeneralConflicts,
                    setNewUserRoleOnConflict = options.setNewUserRoleOnConflict,
                    removeNonExistingUser = options.removeNonExistingUser
                });
            }
            return requests;
        }

        public void RequestTransfer(Options options)
        {
            // A second call while a transfer runs is ignored, so only one request is ever pending.
            if (context == null || context.IN.isTransferInProgress.Value || options == null || options.sourceProject == null)
                return;
            var requests = GetRequestsForTargets(options);
            // If no target accepts any checked option, nothing is sent and the in-progress flag
            // stays false.
            if (requests.Count == 0)
                return;
            int id = ++requestId;
            context.IN.isTransferInProgress.Value = true;
            Refresh();
            TransferSettings.RequestRequest(options.sourceProject.Reference, requests, (result, responces) =>
            {
                // Drops the answer if Clear ran after this call, since Clear raised requestId.
                if (id != requestId || context == null)
                    return;
                // Cleared before the branches, so the controls unlock on every outcome, including
                // errors.
                context.IN.isTransferInProgress.Value = false;
                if (result.res == Result.ERR_PROJECT_SETTINGS_NEED_NEW_TOKEN && responces != null && responces.Count > 0)
                {
                    // Only the rights are replaced here and no success is shown; the user has to
                    // send again with the new tokens.
                    Responces = responces;
                    if (OnRightsChangedDuringOperation != null)
                        OnRightsChangedDuringOperation();
                }
                else if (result.IsOk)
                {
                    Responces = responces;
                    if (successText != null)
                        successText.text = UserText.ChangesApplied;
                    context.IN.isResultMessageVisible.Value = true;
                }
                else
                    Trace.Error(NetworkHelper.ToMessage(result.res, result.info));
                Refresh();
            });
        }

        private void Confirm()
        {
            // Guards against a button click or a Return after the message is already gone.
            if (context == null || !context.IN.isResultMessageVisible.Value)
                return;
            context.IN.isResultMessageVisible.Value = false;
            Refresh();
            if (OnSuccessConfirmed != null)
                OnSuccessConfirmed();
        }

        /// <summary>Forgets a running request (its answer is dropped) and the result.</summary>
        public void Clear()
        {
            // Any pending answer no longer matches and is skipped.
            requestId++;
            Responces = null;
            if (context != null)
            {
                context.IN.isTransferInProgress.Value = false;
                context.IN.isResultMessageVisible.Value = false;
            }
            Refresh();
        }

        private void Refresh()
        {
            bool running = context != null && context.IN.isTransferInProgress.Value;
            bool result = context != null && context.IN.isResultMessageVisible.Value;
            if (progressHolder != null)
                progressHolder.SetActive(running);
            if (successHolder != null)
                successHolder.SetActive(result);
        }

        public void Consume(IReusableData inputData)
        {
            // Return is consumed only while the success message is shown, so other handlers get it
            // otherwise.
            if (context != null && context.IN.isResultMessageVisible.Value && inputData.ConsumeKeyDown(KeyCode.Return))
                Confirm();
        }

        public void Fill(Input2Log log)
        {
            log.Add("TransferRequestHandler running: " + (context != null && context.IN.isTransferInProgress.Value));
        }
    }
}
