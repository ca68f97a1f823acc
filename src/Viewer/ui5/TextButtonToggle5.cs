/*
 * Button toggle whose title is read from and written to a Text component found lazily, so the
 * serialized reference may be left empty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    public class TextButtonToggle5 : ButtonToggle5, ITextElement5
    {
        [SerializeField]
        protected Text _text;

        /// <summary>
        /// Falls back first to a Text on the same object and then to the first one in its children,
        /// caching the result; it stays null when none exists.
        /// </summary>
        private Text text
        {
            get
            {
                if (_text == null)
                    _text = this.GetComponent<Text>();

                if (_text == null)
                    _text = this.GetComponentInChildren<Text>();

                return _text;
            }
            set
            {
                _text = value;
            }
        }

        public string Title
        {
            get
            {
                return text.text;
            }
            set
            {
                text.text = value;
            }
        }

        public string GetText()
        {
            return Title;
        }
    }
}
