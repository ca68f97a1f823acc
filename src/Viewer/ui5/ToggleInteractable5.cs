/*
 * Adds an interactable flag that is propagated to linked toggles the same way the state is, with
 * Passive as its inverse. Like SetState, SetInteractable acts only on a change, so mutually linked
 * toggles don't recurse.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class ToggleInteractable5 : Toggle5
    {
        [SerializeField]
        protected bool _interactable = true;

        public override bool IsInteractable
        {
            get
            {
                return _interactable;
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            // Safe to iterate here because base.OnValidate has already created the list if it was
            // missing.
            foreach (var item in linked)
            {
                item.SetInteractable(IsInteractable);
            }
            RefreshView();
        }

        public override void SetInteractable(bool interactable)
        {
            // The change check ends the propagation when toggles link back to each other.
            if (_interactable != interactable)
            {
                _interactable = interactable;

                foreach (var item in linked)
                {
                    item.SetInteractable(_interactable);
                }
                RefreshView();
            }
        }

        public bool Passive
        {
            get
            {
                return !_interactable;
            }
            set
            {
                SetInteractable(!value);
            }
        }
    }
}
