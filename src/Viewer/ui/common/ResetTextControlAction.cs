/*
 * Makes an Area act as a clear button for a TextControl: clicking it empties the text and, if
 * alwaysFocusUfterClear is set, focuses the control again. The button is enabled only while there
 * is text to clear, and its state is checked again on each focus, value, unfocus and accessibility
 * change of the control.
 */
using System;
using iGUI;
using ui.text;
using UnityEngine;

namespace ui.common
{
	[RequireComponent(typeof(Area))]
	public sealed class ResetTextControlAction : MonoBehaviour
    {
        [SerializeField]
        private TextControl textControl;

        private Area button;

        [SerializeField]
        private bool activeOnIOS = true;
        
        [SerializeField]
        private bool UnfocusedIsInvisible = true;
        
        [SerializeField]
        private bool alwaysFocusUfterClear = false;

        private void Awake()
        {
            button = GetComponent<Area>();
            
            // On iPhone the enabled flag follows activeOnIOS; when that is false the component
            // stays off and the OnEnable subscriptions are not made.
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                enabled = activeOnIOS;
            }
        }

        /// <summary>
        /// Handlers are added on enable and removed on disable, so toggling the component does not
        /// stack them.
        /// </summary>
        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            UnSubscribe();
        }

        private void Subscribe()
        {
            button.clickCallback += Action;
            textControl.focusCallback += CheckVisibility;
            textControl.valueChangeCallback += CheckVisibility;
            textControl.unFocusCallback += CheckVisibility;
            textControl.changeAccessibilityCallback += ChangeAccessibilityHandler;
            // Syncs the button with the current text right away instead of waiting for the first
            // callback.
            CheckVisibility(textControl);
        }

        private void UnSubscribe()
        {
            button.clickCallback -= Action;
            textControl.focusCallback -= CheckVisibility;
            textControl.valueChangeCallback -= CheckVisibility;
            textControl.unFocusCallback -= CheckVisibility;
            textControl.changeAccessibilityCallback -= ChangeAccessibilityHandler;
        }

        private void Action()
        {
            textControl.Value = string.Empty;
            if(alwaysFocusUfterClear)
            {
                textControl.focus();
            }
        }

        private void CheckVisibility(TextControl element)
        {
            // Example: text "abc" in an active but unfocused control, with UnfocusedIsInvisible
            // true, gives a disabled button.
            button.setEnabled(!string.IsNullOrEmpty(element.Value)
                              && (!UnfocusedIsInvisible || element.Focused)
                              && element.Active);
        }

		private void ChangeAccessibilityHandler(bool isActive)
		{
			CheckVisibility(textControl);
		}
	}
}
