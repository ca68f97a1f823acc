/*
 * Base for one selectable row in a date filter tab. A click on its toggle button only raises
 * OnShouldBecomeSelected; the owning tab decides the selection and switches the button through
 * Toggle. Subclasses build the row's rule in TryGetRule, and rows whose rule can be incomplete
 * override HasValidData.
 */
using System;
using ui.common;
using ui6;
using UnityEngine;

namespace issue.filter.date {
    public abstract class BaseItemView : MonoBehaviour, ITogglable, IHasToggleState {

        [SerializeField]
        private ToggleButton toggleButton;

        
        public abstract IDateFilterRule TryGetRule();
        
        public event Action OnShouldBecomeSelected;

        
        /// <summary>
        /// Overrides must call base so that clicks keep reaching OnClicked.
        /// </summary>
        protected virtual void Awake() {
            toggleButton.clickCallback += OnClicked;
        }

        protected void DispatchShouldBecomeSelected() {
            OnShouldBecomeSelected?.Invoke();
        }
        
        protected virtual void OnClicked() {
            DispatchShouldBecomeSelected();
        }

        public virtual bool HasValidData => true;
        public bool IsToggled => toggleButton.IsOn;
        public virtual void Toggle(bool state) {
            if ( state ) {
                toggleButton.On();
                return;
            }
            toggleButton.Off();
        }
    }
}
