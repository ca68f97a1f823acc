/*
 * Adds a relogin element to the base message view. The presenter sets the element's visibility,
 * and its clicks are raised again as OnReloginClick.
 */
using System;
using UnityEngine;
using iGUI;

namespace messagesqueue {
    public class ProcoreAttachErrorAggregateView : BaseMessageView {
        [SerializeField]
        private ui.common.Element reloginElement;

        public event Action OnReloginClick;

		// Use this for initialization
		protected override void Start() {
            base.Start();
            reloginElement.clickCallback += ReloginElement_clickCallback;
        }

        public void SetReloginBtnVisible(bool visible) {
            reloginElement.setEnabled(visible);
        }

        private void ReloginElement_clickCallback() {
            if(OnReloginClick != null) {
                OnReloginClick();
            }
        }
    }
}
