/*
 * Styles a button from two flags, hover and interactable, which subclasses turn into fonts and
 * colors in Refresh. Pointer enter and exit update hover, Update notices interactable changes, and
 * disabling or ResetBeforeRelease drops hover; every change calls Refresh with both flags.
 * ButtonStyleController6 applies plain font and color styles. A subclass Init that skips base.Init
 * leaves thisButton unresolved.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ui6.styles {
    [RequireComponent(typeof(Button))]
    public abstract class BaseButtonStyleController6 : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        [SerializeField] private Button thisButton;

        bool isHover;
        /// <summary>
        /// This stays false until the first Update, so a pointer enter before then styles the
        /// button as not interactable.
        /// </summary>
        bool isInteractable;
        bool isStyled;

        protected abstract void Refresh(bool isHover, bool isInteractable);


        private void Awake() {
            Init();
        }

        protected virtual void Init(){
            if(thisButton == null){
                thisButton = GetComponent<Button>();
            }

            if(thisButton == null){
                // The problem is only logged, and execution continues.
                Debug.LogError($"[ButtonStyleController6] missing target button on {gameObject.name}");
            }
        }

        protected void Refresh() {
            Refresh(isHover, isInteractable);
        }

        /// <summary>
        /// Button raises no event when interactable changes, so it is polled each frame.
        /// The button is always styled on its first Update.
        /// </summary>
        private void Update() {
            if (!isStyled || isInteractable != thisButton.interactable) {
                isStyled = true;
                isInteractable = thisButton.interactable;
                Refresh();
            }
        }

        void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData) {
            isHover = true;
            Refresh();
        }

        void IPointerExitHandler.OnPointerExit(PointerEventData eventData) {
            isHover = false;
            Refresh();
        }

        /// <summary>
        /// Unlike OnDisable, this refreshes even when hover was already clear.
        /// </summary>
        public void ResetBeforeRelease(){
            isHover = false;
            Refresh();
        }

        private void OnDisable() {
            // Refreshes only when hover was set, clearing it so that the next enable starts from
            // the non-hover look.
            if (isHover == true) {
                isHover = false;
                Refresh();
            }
        }
    }

    public class ButtonStyleController6 : BaseButtonStyleController6 {
        [SerializeField] FontStyle6[] fontStyles;
        [SerializeField] ColorStyle6[] colorStyles;

        protected override void Refresh(bool isHover, bool isInteractable) {
            // Unassigned arrays are skipped.
            if (fontStyles != null) {
                foreach (FontStyle6 fontStyle in fontStyles) {
                    fontStyle.Refresh(isHover, isInteractable);
                }
            }

            if (colorStyles != null) {
                foreach (ColorStyle6 colorSet in colorStyles) {
                    colorSet.Refresh(isHover, isInteractable);
                }
            }
        }
    }
}
