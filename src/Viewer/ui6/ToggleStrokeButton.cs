using System;
using ui.common;
using UnityEngine;

namespace ui6
{
    /// <summary>
    /// A list row that toggles: a caption, a stroke shown while it is on, and a click area that
    /// raises OnClick (the presenter decides the state).
    /// </summary>
    public class ToggleStrokeButton : BaseViewIGUI, IClickable
    {
        [SerializeField]
        public float height;

        [SerializeField]
        Area clickArea;

        [SerializeField]
        Element captionElement;

        [SerializeField]
        GameObject strokeElement;

        public bool IsToggled { get; private set; }

        public event Action OnClick;

        void Awake()
        {
            if (clickArea != null)
            {
                clickArea.clickCallback += FireClick;
            }
        }

        void OnDestroy()
        {
            if (clickArea != null)
            {
                clickArea.clickCallback -= FireClick;
            }
        }

        void FireClick()
        {
            if (OnClick != null)
            {
                OnClick();
            }
        }

        public void Toggle(bool state)
        {
            IsToggled = state;
            if (strokeElement != null)
            {
                strokeElement.SetActive(state);
            }
        }

        /// <summary>Sets the caption; a text wider than maxWidth pixels is cut with an ellipsis.</summary>
        public void SetText(string text, int maxWidth)
        {
            if (captionElement == null)
            {
                return;
            }
            text = text ?? string.Empty;
            // An average glyph is taken as 7 px wide.
            int maxChars = Math.Max(1, maxWidth / 7);
            captionElement.Title = text.Length > maxChars ? text.Substring(0, maxChars - 1) + "…" : text;
        }
    }
}
