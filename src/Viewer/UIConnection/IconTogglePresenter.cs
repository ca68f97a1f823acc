/*
 * Binds a ButtonToggle5 to an IconToggleButtonConnection, which adds an on/off state to visibility
 * and interactability. Clicks go to the connection's Click. The connection's visible, interactable
 * and state properties are pushed into the GameObject's active flag, SetInteractable and SetState.
 * Connect unhooks all three handlers from the previous connection before hooking them to the new
 * one.
 */
using UnityEngine;

using ui5;
using aux;

namespace UIConnection {
    public class IconTogglePresenter {
        private ButtonToggle5 btn;
        private IconToggleButtonConnection connection;

        public IconTogglePresenter(ButtonToggle5 btn) {
            this.btn = btn;
            btn.clickCallback += Btn_clickCallback;
        }

        public void Connect(IconToggleButtonConnection pConnection) {
            if(connection != null) {
                connection.visible.OnChanged -= Visible_OnChanged;
                connection.interactable.OnChanged -= Interactable_OnChanged;
                connection.state.OnChanged -= State_OnChanged;
            }
            connection = pConnection;
            if(connection != null) {
                connection.visible.SetHandlerAndRefresh(Visible_OnChanged);
                connection.interactable.SetHandlerAndRefresh(Interactable_OnChanged);
                connection.state.SetHandlerAndRefresh(State_OnChanged);
            }
            else {
                // A null connection hides the toggle, while its state and interactable values keep
                // whatever was last set.
                Visible_OnChanged(false);
            }
        }

        private void Btn_clickCallback() {
            connection?.Click();
        }

        private void State_OnChanged(bool value) {
            btn.SetState(value);
        }

        private void Interactable_OnChanged(bool value) {
            btn.SetInteractable(value);
        }

        private void Visible_OnChanged(bool value) {
            btn.gameObject.SetActive(value);
        }
    }
}
