/*
 * An Element holding an integer state. CurrentState raises CurrentStateChanged only when the value
 * changes. CurrentStateSilent stores a value without notifying, and Reset sets the state to 0,
 * also without notifying.
 */
using UnityEngine;

namespace ui.common {
    [ExecuteInEditMode]
    public class MultistateButton : Element {
        [SerializeField] private int _currentState;

        public int CurrentState {
            get => this._currentState;
            set {
                if (this._currentState == value) return;
                this.CurrentStateSilent = value;
                if (this.CurrentStateChanged != null)
                    this.CurrentStateChanged(this._currentState);
            }
        }

        public virtual void Reset() { this._currentState = 0; }

        public event System.Action<int> CurrentStateChanged;

        public int CurrentStateSilent {
            set { this._currentState = value; }
        }
    }
}
