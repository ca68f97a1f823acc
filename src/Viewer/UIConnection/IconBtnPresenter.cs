/*
 * Binds a Unity UI Button to an IIconButtonConnection. The onClick listener forwards clicks to the
 * current connection, and the connection's visible and interactable properties set the
 * GameObject's active flag and the Button's interactable flag. Connect swaps both handlers from
 * the old connection to the new one.
 */
using UnityEngine;
using UnityEngine.UI;

using aux;

namespace UIConnection {
    public class IconBtnPresenter {
        private Button btn;
        private IIconButtonConnection connection;

        public IconBtnPresenter(Button btn) {
            this.btn = btn;
            // Clicks made while no connection is attached do nothing, because the callback uses a
            // null-conditional call.
            btn.onClick.AddListener(Btn_clickCallback);
        }

        public void Connect(IIconButtonConnection pConnection) {
            if(connection != null) {
                connection.visible.OnChanged -= Visible_OnChanged;
                connection.interactable.OnChanged -= Interactable_OnChanged;
            }
            connection = pConnection;
            if(connection != null) {
                connection.visible.SetHandlerAndRefresh(Visible_OnChanged);
                connection.interactable.SetHandlerAndRefresh(Interactable_OnChanged);
            }
            else {
                // Detaching hides the button by deactivating its whole GameObject.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback() {
            connection?.Click();
        }

        private void Interactable_OnChanged(bool value) {
            btn.interactable = value;
        }

        private void Visible_OnChanged(bool value) {
            btn.gameObject.SetActive(value);
        }
    }
}
