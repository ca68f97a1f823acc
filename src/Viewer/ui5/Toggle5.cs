/*
 * Holds an on/off state and mirrors every change onto the linked toggles, with subclasses
 * rendering the state in RefreshView. SetState acts only on an actual change, which stops the
 * recursion when toggles are linked to each other. OnValidate pushes the current state to the
 * linked toggles from the editor. The base class has no interactable support: IsInteractable is
 * always false and SetInteractable does nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	public class Toggle5 : MonoBehaviour, IToggle5
	{
        [SerializeField]
        protected List<Toggle5> linked;
        [SerializeField]
        protected bool _state;

        protected virtual void Awake()
        {
        }

        protected virtual void Start()
        {
        }

		/// <summary>
		/// Ensures the list exists before use and pushes this toggle's state to each linked item,
		/// whose own change check stops the propagation.
		/// </summary>
		protected virtual void OnValidate()
		{
            if (linked == null)
                linked = new List<Toggle5>();

            foreach (var item in linked)
            {
                item.SetState(IsOn);
            }
            RefreshView();
		}

        public bool IsOn
        {
            get
            {
                return _state;
            }
        }

        public virtual bool IsInteractable
        {
            get
            {
                return false;
            }
        }

        public virtual void SetInteractable(bool interactable)
        {
            //nothing to do
        }

        protected virtual void RefreshView()
        {
        }

        public void SetState(bool on)
        {
            if (linked == null)
                linked = new List<Toggle5>();

            // Without this check, two toggles linked to each other would call SetState on each
            // other endlessly.
            if (_state != on)
            {
                _state = on;

                foreach (var item in linked)
                {
                    item.SetState(_state);
                }

                RefreshView();
            }
        }

        #region IToggle5 Members

        public void On()
        {
            SetState(true);
        }

        public void Off()
        {
            SetState(false);
        }

        public void Toggle()
        {
            SetState(!_state);
        }

        #endregion
    }
}
