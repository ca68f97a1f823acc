/*
 * Filter input view that forwards text edits as OnFilterValueChanged and enables the clear button
 * only while the text is non-empty. The clear button empties the field and raises
 * OnFilterValueCleared. Listeners are attached in Start, so edits made before then raise nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6 {
    using System;

    public class SimpleFilterViewImpl6 : MonoBehaviour, FilterView {
        [SerializeField] private InputField inputField;
        [SerializeField] private Button clearButton;

        public event Action OnFilterValueChanged;
        public event Action OnFilterValueCleared;

        public bool IsFocused => inputField.isFocused;

        public string Value {
            get { return inputField.text; }
            set {
                if (value != inputField.text) {
                    inputField.text = value;
                }
            }
        }

        private void Start() {
            inputField.onValueChanged.AddListener(HandleInputValueChanged);
            clearButton.onClick.AddListener(HandleClearButtonClick);
        }

        private void HandleClearButtonClick() {
            // Assigning text goes through onValueChanged, so clearing a non-empty field raises
            // OnFilterValueChanged before OnFilterValueCleared.
            inputField.text = string.Empty;
            OnFilterValueCleared?.Invoke();
        }

        private void HandleInputValueChanged(string value) {
            clearButton.interactable = !string.IsNullOrEmpty(value);
            OnFilterValueChanged?.Invoke();
        }
    }
}
