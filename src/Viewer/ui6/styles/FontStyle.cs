/*
 * Applies a font and size to a Text from hover and interactable state, with the same priority as
 * ColorStyle6: passive when not interactable, otherwise hover or normal. Each choice is a
 * FontConfig that pairs a Font with a size. FontToggleStyle6 switches to a toggled preset while
 * toggled. A null target Text is left unchanged.
 */
namespace ui6.styles {
    using UnityEngine;
    using UnityEngine.UI;

    [System.Serializable]
    public class FontStyle6 {
        [SerializeField] protected Text targetText;
        [SerializeField] Preset normalPreset;

        public void Refresh(bool isHover, bool isInteractable) {
            normalPreset.Refresh(targetText, isHover, isInteractable);
        }

        [System.Serializable]
        public class Preset {
            [SerializeField] FontConfig normalFont;
            [SerializeField] FontConfig hoverFont;
            [SerializeField] FontConfig passiveFont;

            public void Refresh(Text targetText, bool isHover, bool isInteractable) {
                if (targetText == null) {
                    return;
                }

                if (!isInteractable) {
                    passiveFont.ApplyTo(targetText);
                    return;
                }

                if (isHover) {
                    hoverFont.ApplyTo(targetText);
                } else {
                    normalFont.ApplyTo(targetText);
                }
            }
        }

        [System.Serializable]
        public class FontConfig {
            [SerializeField] Font font;
            [SerializeField] int fontSize;

            /// <summary>
            /// Font and size are always written together, so each config must carry both values.
            /// </summary>
            public void ApplyTo(Text targetText) {
                if (targetText == null) {
                    return;
                }

                targetText.font = font;
                targetText.fontSize = fontSize;
            }
        }
    }

    [System.Serializable]
    public class FontToggleStyle6 : FontStyle6 {
        [SerializeField] FontStyle6.Preset toggledPreset;

        /// <summary>
        /// This hides the two-argument Refresh rather than overriding it, so callers need a
        /// FontToggleStyle6 reference to reach it.
        /// </summary>
        public void Refresh(bool isHover, bool isInteractable, bool isToggled) {
            if (isToggled) {
                toggledPreset.Refresh(targetText, isHover, isInteractable);
            } else {
                Refresh(isHover, isInteractable);
            }
        }
    }
}
