/*
 * Binds an Area to an IIconButtonConnection. Clicks on the area go to the connection's Click, and
 * the connection's visible and interactable properties set the area's enabled and Interactable
 * state. Connect can be called again and again: it unhooks both handlers from the old connection
 * before hooking them to the new one.
 */
using ui.common;
using aux;

namespace IGUIConnection {
    public class IconBtnPresenter {
        private Area btn;
        private IIconButtonConnection connection;

        public IconBtnPresenter(Area btn) {
            this.btn = btn;
            btn.clickCallback += Btn_clickCallback;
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
                // With no connection the area is disabled, and Interactable keeps whatever value
                // it last had.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback() {
            connection?.Click();
        }

        private void Interactable_OnChanged(bool value) {
            btn.Interactable = value;
        }

        private void Visible_OnChanged(bool value) {
            btn.setEnabled(value);
        }
    }
}
