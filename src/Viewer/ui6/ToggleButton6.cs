/*
 * Button wrapper with an observable on/off flag that styles and dropdowns follow; the flag is only
 * set from outside through SetState. IsOn is getter-only, so it can be created only in the
 * constructor. button must be assigned in the inspector.
 */
namespace ui6 {
    using UnityEngine;
    using UnityEngine.UI;

    [RequireComponent (typeof (Button))]
    public class ToggleButton6 : MonoBehaviour {
        [SerializeField] private Button button;

        public EventedProperty<bool> IsOn { get; }
        public Button.ButtonClickedEvent OnClick => button.onClick;


        private ToggleButton6() {
            IsOn = new EventedProperty<bool>();
        }

        public void SetState(bool isOn) {
            IsOn.Value = isOn;
        }

        public void SetInteractable(bool isInteractable) {
            button.interactable = isInteractable;
        }
    }
}
