/*
 * Ties a Unity InputField to an integer evented property and a done callback. Finished edits are
 * parsed and handed to the callback, and then the field is reset to the property's current value.
 * Property changes rewrite the field text. Connect hides the field when no property is given.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using aux;

namespace UIConnection {
    public class NumericInputPresenter {
        private InputField input;
        private IGetEventedProperty<int> connection;
        private Action<int> doneHandler;

        public NumericInputPresenter(InputField input) {
            this.input = input;

            input.onEndEdit.AddListener(HandleEditDone);
        }

        void HandleEditDone(string result) {
            int tresult;            
            // Text that does not parse as an Int32 (empty, letters or out of range) is ignored,
            // and the callback is not called.
            if(Int32.TryParse(result, out tresult))
                doneHandler?.Invoke(tresult);

            // The field is rewritten from the property rather than from the typed text. For
            // example, typing "abc" over 5 restores "5". Without a connection the field shows 0.
            input.text = connection?.Value.ToString() ?? "0";

            if(connection == null)
                Debug.LogError( "Exception: input active without connection");
        }        

        public void Connect(IGetEventedProperty<int> pConnection, Action<int> doneHandler) {
            this.doneHandler = doneHandler;
            if(connection != null)
                connection.OnChanged -= HandlePropChanged;
            connection = pConnection;
            if(connection != null)
                connection.SetHandlerAndRefresh(HandlePropChanged);

            SetVisible(connection != null);
        }

        private void HandlePropChanged( int val) {
            // The onEndEdit listener is detached while a focused field is deactivated and its text
            // is replaced, so a change pushed from the property is not fed back as a user edit.
            input.onEndEdit.RemoveListener(HandleEditDone);
            if(input.isFocused)
                input.DeactivateInputField();
            input.text = val.ToString();
            input.onEndEdit.AddListener(HandleEditDone);
        }

        void SetVisible(bool value) {
            input.gameObject.SetActive(value);
        }
    }
}
