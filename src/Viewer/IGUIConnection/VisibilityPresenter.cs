/*
 * Drives the enabled state of one iGUIElement from a boolean evented property. Each Connect
 * detaches SetVisible from the previous property before attaching it to the new one, and a null
 * property disables the element.
 */
using ui.common;
using iGUI;
using aux;

namespace IGUIConnection {
    public class VisibilityPresenter {
        private iGUIElement toggleGO;
        private IGetEventedProperty<bool> connection;

        public VisibilityPresenter(iGUIElement toggleGO) {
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
            toggleGO.setEnabled(value);
        }
    }
}
