/*
 * Keeps a button interactable only while its OnClick has at least one subscriber: each add or
 * remove rechecks the handler list, and clicks are relayed to those handlers. The button starts
 * non-interactable, because the constructor refreshes before anyone can subscribe.
 */
namespace ui6 {
    public class SubscriptionButton {
        private IInteractableButton button;

        public SubscriptionButton (IInteractableButton button) {
            this.button = button;
            Refresh ();

            button.OnClick += Button_OnClick;
        }

        private void Button_OnClick () {
            OnClickInternal?.Invoke ();
        }

        private event System.Action OnClickInternal;

        public event System.Action OnClick {
            add {
                OnClickInternal += value;
                Refresh ();
            }
            remove {
                OnClickInternal -= value;
                Refresh ();
            }
        }

        private void Refresh () {
            button.Interactable = OnClickInternal != null && OnClickInternal.GetInvocationList ().Length > 0;
        }
    }
}
