/*
 * Displays one Box folder row: its title, a loading block with an animation, an error message, and
 * open and detach buttons. Refresh copies a BoxListSubviewElementModel into the widgets and keeps
 * it as Model. The button listeners added in Start raise OnOpenClick and OnDetachClick with that
 * Model. Clear resets the row and drops Model so that the pooler can reuse the instance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using vim;
using aux;
using ui5;
using DorviLin;
using ui;
using integration.box;

namespace integration.box {
    public class BoxListSubviewElement : MonoBehaviour {

        [SerializeField]
        public RectTransform container;
        [SerializeField]
        private ZText folderTitleElement;
        [SerializeField]
        private GameObject loadingBlockContainer;
        [SerializeField]
        private GameObject errorContainer;
        [SerializeField]
        private RawImageAnimation loadingAnim;
        [SerializeField]
        private ZText errorLabel;
        [SerializeField]
        private Button openBtn;
        [SerializeField]
        private Button detachBtn;
        [SerializeField]
        private ZText detachBtnLabel;

        public event Action<BoxListSubviewElementModel> OnOpenClick;
        public event Action<BoxListSubviewElementModel> OnDetachClick;

        public BoxListSubviewElementModel Model { get; private set; } = null;

        #region Unity lifecycle

        private void Start() {
            // Listeners are added once for the component's lifetime; Clear does not remove them,
            // so an element the pooler reuses keeps dispatching through the same events.
            openBtn.onClick.AddListener(DispatchOpenClick);
            detachBtn.onClick.AddListener(DispatchDetachClick);
        }

        #endregion

        public void Refresh(BoxListSubviewElementModel model) {
            Model = model;
            folderTitleElement.text = model.Title;
            errorContainer.SetActive(model.ErrorResult.HasValue);
            errorLabel.text = GetErrorText(model.ErrorResult);
            // When the model carries an error, the detach button is relabeled as Retry, but a
            // click on it still raises the same OnDetachClick event.
            detachBtnLabel.text = model.ErrorResult.HasValue ? UserText.Retry : UserText.DetachFolder;
            loadingBlockContainer.SetActive(model.IsLoading);
            // While loading, the detach button is hidden and the loading block is shown in its
            // place.
            detachBtn.gameObject.SetActive(!model.IsLoading);
            UIHelper.SetPassive(detachBtn, !model.IsDisconnectable);

            if(!model.IsLoading)
                loadingAnim.Stop();
            else
                loadingAnim.Play();
        }

        /// <summary>
        /// Builds the error line from ResultInfo, checking in order: login, access and offline
        /// results get fixed texts, and a shortcut exception gets its own. Network errors include
        /// UserInfo when it is present, and anything else uses UserInfo or an unknown-error text.
        /// The chosen text is wrapped in the detach-failure format. No error gives an empty string.
        /// </summary>
        string GetErrorText(amazon.lib.ResultInfo? resultOptional) {
            if(!resultOptional.HasValue) return String.Empty;
            string result = String.Empty;
            amazon.lib.ResultInfo resInfo = resultOptional.Value;
            if(loader.Helper.IsNoLoginResult(resInfo.res)) result = BoxHelper.NotLoggedInText;
            else if(loader.Helper.IsNoAccessResult(resInfo.res)) result = UserText.AccessDeniedReason;
            else if(loader.Helper.IsOfflineResult(resInfo.res)) result = UserText.NoInternetConnection;
            else if(resInfo.res == amazon.lib.ResultInfo.ERes.CDESCException) result = UserText.ZENROVEXShortcutDoesNotExist;
            else if(resInfo.res == amazon.lib.ResultInfo.ERes.ENET_CONNECT_ERROR || resInfo.res == amazon.lib.ResultInfo.ERes.NETWORK_ERROR)
                result = String.IsNullOrEmpty(resInfo.UserInfo) ? UserText.NetworkErrorSimple : String.Format(UserText.NetworkErrorFormat, resInfo.UserInfo);
            else if(!String.IsNullOrEmpty(resInfo.UserInfo)) result = resInfo.UserInfo;
            else result = UserText.UnknownError;
            return String.IsNullOrEmpty(result) ? String.Empty : String.Format(UserText.FailedToDetachBoxFolderFormat, result);
        }

        /// <summary>
        /// Model becomes null and all widgets are reset except the labels on the buttons and the
        /// active flag of the detach button.
        /// </summary>
        public void Clear() {
            Model = null;
            loadingAnim.Stop();
            folderTitleElement.text = String.Empty;
            errorLabel.text = String.Empty;
            UIHelper.SetPassive(openBtn, false);
            UIHelper.SetPassive(detachBtn, false);
            errorContainer.SetActive(false);
            loadingBlockContainer.SetActive(false);
        }

        private void DispatchOpenClick() {
            // After Clear, Model is null, so handlers receive null if a click arrives before the
            // next Refresh.
            OnOpenClick?.Invoke(Model);
        }

        void DispatchDetachClick() {
            OnDetachClick?.Invoke(Model);
        }
    }
}
