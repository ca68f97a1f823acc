using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// Cuts the text from the end and adds the shortener until the preferred width fits the rect
    /// width.
    /// </summary>
    public class TextShortenerUI : MonoBehaviour
    {
        [SerializeField]
        private string shortener = "...";
        
        [System.NonSerialized]
        public Text label;
        public string fullText
        {
            get { return _fullText; }
            set
            {
                // Recalculates only when the value actually changes; call RecalculateText after a
                // resize.
                if (_fullText != value)
                {
                    _fullText = value;
                    SetAndRecalculateText(_fullText, shortener);
                }
            }
        }
        private string _fullText = string.Empty;
        private RectTransform textTransform;

        void Awake()
        {
            label = GetComponent<Text>();
            textTransform = label.rectTransform;
            fullText = label.text;
        }

        public void RecalculateText()
        {
            SetAndRecalculateText(_fullText, shortener);
        }

        bool NeedToShortenCurrentText()
        {
            // Compares against sizeDelta.x, which equals the real width only when the anchors are
            // not stretched.
            return LayoutUtility.GetPreferredWidth(textTransform) > textTransform.sizeDelta.x;
        }

        /// <summary>
        /// Truncates the given string so that it would fit in the label
        /// </summary>
        /// <param name="full"></param>
        /// <param name="pShortener"></param>
        void SetAndRecalculateText(string full, string pShortener)
        {
            Debug.LogWarning("SetAndRecalculateText");
            //set the label to the full text
            label.text = full;
            //if the text does not fit
            if (NeedToShortenCurrentText())
            {
                //set it to the text + the shortener so that we will always have room for it
                label.text = full + pShortener;
                //while the text does not fit - remove a character and add the shortener
                while (NeedToShortenCurrentText())
                {
                    // Drops the last character before the shortener. With "abcdef..." (9
                    // characters) pos is 5, giving "abcde...".
                    int pos = label.text.Length - 1 - pShortener.Length;
                    // If even the shortener alone does not fit, the label is cleared instead of
                    // showing part of it.
                    if (pos < 0)
                    {
                        label.text = string.Empty;
                        return;
                    }
                    label.text = label.text.Substring(0, pos) + pShortener;
                }
            }
        }
    }
}
