/*
 * Button style that also tracks a ToggleButton6's IsOn. Each refresh reads the current toggle
 * value and passes it to the toggle-aware font and color styles, which use their toggled presets
 * while the toggle is on. Init subscribes to IsOn changes, so a toggle restyles at once rather
 * than waiting for a hover or interactable change. thisToggle must be assigned before Awake.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles {
    public class ToggleStyleController6 : BaseButtonStyleController6 {
        [SerializeField] ToggleButton6 thisToggle;

        [SerializeField] FontToggleStyle6[] fontStyles;
        [SerializeField] ColorToggleStyle6[] colorStyles;

        protected override void Init() {
            base.Init();
            thisToggle.IsOn.OnChanged += IsOn_OnChanged;
        }

        protected override void Refresh(bool isHover, bool isInteractable) {
            bool isToggled = CheckIsToggled();

            if (fontStyles != null) {
                foreach (FontToggleStyle6 fontStyle in fontStyles) {
                    fontStyle.Refresh(isHover, isInteractable, isToggled);
                }
            }

            if (colorStyles != null) {
                foreach (ColorToggleStyle6 colorSet in colorStyles) {
                    colorSet.Refresh(isHover, isInteractable, isToggled);
                }
            }
        }

        private void IsOn_OnChanged(bool isOn) {
            Refresh();
        }

        /// <summary>
        /// The value is read fresh on every refresh, so hover and interactable updates also respect
        /// the current toggle state.
        /// </summary>
        protected bool CheckIsToggled() {
            return thisToggle.IsOn.Value;
        }
    }
}
