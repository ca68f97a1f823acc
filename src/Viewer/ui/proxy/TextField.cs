/*
 * Holds inspector-set references for a text input and switches it between an editable look and a
 * disabled look.
 */
using UnityEngine;
using ui.common;
using iGUI;

namespace ui.proxy
{
	[System.Serializable]
	public class TextField : MonoBehaviour
    {
        [SerializeField] public iGUIPanel container;
        [SerializeField] public ui.text.TextControl text;
        [SerializeField] public ui.common.Element stroke;
        [SerializeField] public ui.common.Element clear;

        [SerializeField] public UnityEngine.Color disabledBackgroundColor;
        [SerializeField] public UnityEngine.Color enabledBackgroundColor;

        /// <summary>
        /// Disabling empties the text, makes it read-only, shows the stroke element and sets the
        /// disabled background; enabling keeps the current text and hides the stroke.
        /// </summary>
        public void Toggle(bool enabled)
        {
            container.backgroundColor = enabled ? enabledBackgroundColor : disabledBackgroundColor;
            if (!enabled)
            {
                text.Value = string.Empty;
            }
            text.readOnly = !enabled;
            stroke.enabled = !enabled;
        }
    }
}
