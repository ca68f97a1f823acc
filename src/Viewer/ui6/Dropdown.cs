using UnityEngine;

namespace ui6
{
    /// <summary>
    /// A uGUI drop-down list: Expanded shows or hides the list part; a mouse press outside the dropdown
    /// (IsExternalClick) folds it. While not Interactable it does not unfold and its controls take no
    /// input.
    /// </summary>
    public class Dropdown : MonoBehaviour
    {
        [SerializeField] private RectTransform listHolder = null;
        [SerializeField] private CanvasGroup controls = null;

        private bool expanded;
        private bool interactable = true;

        public event System.Action<bool> ExpandedChanged;

        public virtual bool Expanded
        {
            get { return expanded; }
            set
            {
                value = value && interactable;
                if (expanded == value)
                    return;
                expanded = value;
                if (listHolder != null)
                    listHolder.gameObject.SetActive(expanded);
                if (ExpandedChanged != null)
                    ExpandedChanged(expanded);
            }
        }

        public virtual bool Interactable
        {
            get { return interactable; }
            set
            {
                interactable = value;
                if (controls != null)
                    controls.interactable = value;
                if (!value)
                    Expanded = false;
            }
        }

        /// <summary>The pointer is outside the dropdown (its own rect and its list).</summary>
        protected virtual bool IsExternalClick
        {
            get
            {
                Vector2 mouse = Input.mousePosition;
                var own = transform as RectTransform;
                if (own != null && RectTransformUtility.RectangleContainsScreenPoint(own, mouse))
                    return false;
                if (listHolder != null && RectTransformUtility.RectangleContainsScreenPoint(listHolder, mouse))
                    return false;
                return true;
            }
        }

        protected virtual void LateUpdate()
        {
            if (expanded && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && IsExternalClick)
                Expanded = false;
        }
    }
}
