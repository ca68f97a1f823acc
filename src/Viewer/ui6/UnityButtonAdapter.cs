/*
 * Adapts a Unity Button to IInteractableButton. Each added handler is wrapped in a UnityAction and
 * remembered by handler, so removal can find the exact listener; removing an unknown handler does
 * nothing. Adding the same handler twice attaches two listeners but remembers only the last one.
 */
namespace ui6 {
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Events;

    public class UnityButtonAdapter : IInteractableButton {
        private Button button;
        private Dictionary<System.Action, UnityEngine.Events.UnityAction> act2unityAct;

        bool IInteractable.Interactable {
            // IsInteractable also reflects enclosing CanvasGroups, so it can read false after
            // interactable was set to true.
            get => button.IsInteractable ();
            set => button.interactable = value; }

        public UnityButtonAdapter (Button button) {
            this.button = button;
            act2unityAct = new Dictionary<Action, UnityAction>();
        }

        event System.Action IClickable.OnClick {
            add {
                var unityAct = new UnityEngine.Events.UnityAction(() => value.Invoke ());
                act2unityAct[value] = unityAct;
                button.onClick.AddListener (unityAct);
            }

            remove {
                if (act2unityAct.TryGetValue(value, out var unityAct)) {
                    button.onClick.RemoveListener (unityAct);
                    act2unityAct.Remove (value);
                }
            }
        }
    }
}
