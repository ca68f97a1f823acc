/*
 * Option toggle that adds a warning button, a blocked button and separate interactable and
 * non-interactable views. The two button clicks are re-raised as events for owners to handle.
 */
using System;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer
{
    public partial class OptionPicker : TextButtonToggle5
    {
        [Header("Warning display")]
        [SerializeField] private Button blockedBtn = null;
        [SerializeField] private Button warningBtn = null;
        [SerializeField] private Color normalTextColor = default;
        [SerializeField] private Color warningTextColor = default;
        
        [Header("Interactability display")]
        [SerializeField] private GameObject interactableView = null;
        [SerializeField] private GameObject nonInteractableView = null;

        public event Action OnWarningClicked;
        public event Action OnBlockedClicked;

        /// <summary>
        /// blockedBtn and warningBtn are used without null checks, so both must be assigned.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            warningBtn.onClick.AddListener(DispatchWarningClicked);
            blockedBtn.onClick.AddListener(DispatchBlockedClicked);
        }

        /// <summary>
        /// Each view is optional; an assigned one is shown only when it matches the current
        /// interactable state.
        /// </summary>
        protected override void RefreshView()
        {
            base.RefreshView();
            if (interactableView != null)
            {
                interactableView.SetActive(_interactable);
            }

            if (nonInteractableView != null)
            {
                nonInteractableView.SetActive(!_interactable);
            }
        }

        /// <summary>
        /// Shows the warning button and switches the label to the warning color, or hides it and
        /// restores the normal color.
        /// </summary>
        public void SetWarning(bool hasWarning)
        {
            warningBtn.gameObject.SetActive(hasWarning);
            _text.color = hasWarning ? warningTextColor : normalTextColor;
        }

        /// <summary>
        /// The null check lets a click with no subscribers pass without error.
        /// </summary>
        private void DispatchWarningClicked()
        {
            if (OnWarningClicked != null)
            {
                OnWarningClicked();
            }
        }

        private void DispatchBlockedClicked()
        {
            if (OnBlockedClicked != null)
            {
                OnBlockedClicked();
            }
        }
    }
}
