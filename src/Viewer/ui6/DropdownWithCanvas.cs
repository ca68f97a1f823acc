/*
 * Dropdown whose separate Canvas is switched on and off with the expanded state, plus up to three
 * optional buttons that all toggle it. The overrides push Expanded into the canvas and into the
 * toggle button's state, spread Interactable to the buttons, and keep presses on these buttons
 * from counting as external clicks. dropdownCanvas must be assigned, since it is used without a
 * null check.
 */
namespace ui6 {
    using UnityEngine;
    using UnityEngine.UI;

    public class DropdownWithCanvas : Dropdown {

        [Header ("DropdownWithCanvas")]
        [SerializeField] private Canvas dropdownCanvas;

        [Header ("DropdownWithCanvas - Optional control buttons")]
        [SerializeField] private Button expandBtn;
        [SerializeField] private Button collapseBtn;
        [SerializeField] private ToggleButton6 toggleBtn;

        public override bool Expanded {
            get {
                return base.Expanded;
            }
            set {
                // The canvas and the toggle read Expanded back after the base setter, so they
                // follow whatever state the base actually ends with.
                base.Expanded = value;

                dropdownCanvas.enabled = Expanded;

                if (toggleBtn != null) {
                    toggleBtn.SetState (Expanded);
                }
            }
        }

        public override bool Interactable {
            set {
                if (expandBtn != null) {
                    expandBtn.interactable = value;
                }

                if (collapseBtn != null) {
                    collapseBtn.interactable = value;
                }

                if (toggleBtn != null) {
                    toggleBtn.SetInteractable (value);
                }

                // The base runs last, after the optional buttons have been set.
                base.Interactable = value;
            }
        }

        private void Awake () {
            // The expand and collapse buttons both flip the state, so each acts as a toggle rather
            // than forcing one direction.
            if (expandBtn != null) {
                expandBtn.onClick.AddListener (ToggleExpanded);
            }
            if (collapseBtn != null) {
                collapseBtn.onClick.AddListener (ToggleExpanded);
            }
            if (toggleBtn != null) {
                toggleBtn.OnClick.AddListener (ToggleExpanded);
            }
        }

        private void ToggleExpanded () {
            Expanded = !Expanded;
        }

        protected override bool IsExternalClick {
            get {
                // Only narrows the base result: a click the base treats as internal stays
                // internal, and an external one becomes internal if the mouse is over any assigned
                // control button.
                if (!base.IsExternalClick) {
                    return false;
                }

                if (expandBtn != null && RectTransformUtility.RectangleContainsScreenPoint ((RectTransform)expandBtn.transform, Input.mousePosition)) {
                    return false;
                }
                if (collapseBtn != null && RectTransformUtility.RectangleContainsScreenPoint ((RectTransform)collapseBtn.transform, Input.mousePosition)) {
                    return false;
                }
                if (toggleBtn != null && RectTransformUtility.RectangleContainsScreenPoint ((RectTransform)toggleBtn.transform, Input.mousePosition)) {
                    return false;
                }

                return true;
            }
        }
    }

}
