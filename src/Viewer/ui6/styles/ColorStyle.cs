/*
 * Chooses a Graphic's color from hover and interactable state: when not interactable it uses the
 * passive color regardless of hover, otherwise the hover or normal color. ColorToggleStyle6 adds a
 * second preset used while toggled and falls back to the normal one otherwise. A null target
 * graphic leaves everything unchanged.
 */
namespace ui6.styles {
    using UnityEngine;
    using UnityEngine.UI;

    [System.Serializable]
    public class ColorStyle6 {
        [SerializeField] protected Graphic targetGraphic;
        [SerializeField] Preset normalPreset;

        public void Refresh(bool isHover, bool isInteractable) {
            normalPreset.Refresh(targetGraphic, isHover, isInteractable);
        }

        [System.Serializable]
        public class Preset {
            [SerializeField] Color normalColor;
            [SerializeField] Color hoverColor;
            [SerializeField] Color passiveColor;

            public void Refresh(Graphic targetGraphic, bool isHover, bool isInteractable) {
                if (targetGraphic == null) {
                    return;
                }

                if (!isInteractable) {
                    targetGraphic.color = passiveColor;
                    return;
                }

                if (isHover) {
                    targetGraphic.color = hoverColor;
                } else {
                    targetGraphic.color = normalColor;
                }
            }
        }
    }

    [System.Serializable]
    public class ColorToggleStyle6 : ColorStyle6 {
        [SerializeField] ColorStyle6.Preset toggledPreset;

        /// <summary>
        /// This is not an override, so it is reached only through a ColorToggleStyle6 reference,
        /// such as the ones ToggleStyleController6 holds.
        /// </summary>
        public void Refresh(bool isHover, bool isInteractable, bool isToggled) {
            if (isToggled) {
                toggledPreset.Refresh(targetGraphic, isHover, isInteractable);
            } else {
                Refresh(isHover, isInteractable);
            }
        }
    }
}
