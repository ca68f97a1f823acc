/*
 * Drives the state of a ToggleActive5 from a boolean evented property. Connect moves the
 * SetVisible handler from the old property to the new one, and passing null sets the state to
 * false.
 */
using UnityEngine;
using UnityEngine.UI;

using ui;
using ui5;
using aux;

namespace UIConnection {
    public class VisibilityPresenter {
        private ToggleActive5 toggleGO;
        private IGetEventedProperty<bool> connection;

        public VisibilityPresenter(ToggleActive5 toggleGO) {
            this.toggleGO = toggleGO;
        }

        public void Connect(IGetEventedProperty<bool> pConnection) {
            if(connection != null)
                connection.OnChanged -= SetVisible;
            connection = pConnection;
            if(connection != null)
                connection.SetHandlerAndRefresh(SetVisible);
            else
                SetVisible(false);
        }

        private void SetVisible(bool value) {
            toggleGO.SetState(value);
        }
    }
}
