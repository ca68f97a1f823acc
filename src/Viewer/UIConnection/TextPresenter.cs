/*
 * Mirrors a string evented property into a Unity Text label and swaps the handler between
 * properties on each Connect. The label's GameObject is active only while a property is attached;
 * with none, the last text stays but is hidden.
 */
using UnityEngine;
using UnityEngine.UI;

using aux;

namespace UIConnection {
    public class TextPresenter {
        private Text label;
        private IGetEventedProperty<string> connection;

        public TextPresenter(Text label) {
            this.label = label;
        }

        public void Connect(IGetEventedProperty<string> pConnection) {
            if(connection != null)
                connection.OnChanged -= SetText;
            connection = pConnection;
            if(connection != null)
                connection.SetHandlerAndRefresh(SetText);
            label.gameObject.SetActive(connection != null);
        }

        private void SetText(string value) {
            label.text = value;
        }
    }
}
