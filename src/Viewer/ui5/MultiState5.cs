using UnityEngine;

namespace ui5
{
    /// <summary>
    /// An element with numbered states (0, 1, ...): setting State redraws it through RefreshView, which
    /// subclasses implement (a sprite, a color per state). OnValidate redraws after inspector edits.
    /// </summary>
    public abstract class MultiState5 : MonoBehaviour
    {
        [SerializeField]
        private int _state;

        public event System.Action<int> StateChanged;

        public int State
        {
            get { return _state; }
            set
            {
                if (_state == value)
                    return;
                _state = value;
                RefreshView();
                if (StateChanged != null)
                    StateChanged(_state);
            }
        }

        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {
            RefreshView();
        }

        protected virtual void OnValidate()
        {
        }

        protected abstract void RefreshView();
    }
}
