/*
 * Keeps an element under a separate container while a combo box is expanded and returns it to its
 * own parent when the box collapses. ElementReparenter does the moving: Init records the element's
 * starting parent, position and layer, and later moves keep the element at the same place on
 * screen. Init must run, here from Start, before any move, because it sets the current parent that
 * every move starts from.
 */
using iGUI;
using System;
using UnityEngine;

namespace ui.common
{
    public class ComboBoxReparenter : MonoBehaviour
    {
        [SerializeField]
        private ComboBox box;

        [SerializeField]
        private ElementReparenter reparentableElement;

        #region MonoBehaviour

        private void Start()
        {
            box.OnExpandedChanged += HandleExpandedChanged;
            reparentableElement.Init();
        }

        #endregion

        /// <summary>
        /// Restoring first and then moving again makes the element follow the resized original
        /// parent instead of keeping its earlier screen position.
        /// </summary>
        public void HandleParentResized()
        {
            reparentableElement.RestoreOriginalParent();

            if(box.Expanded)
            {
                reparentableElement.ReparentToDefaultTarget();
            }
        }

        private void HandleExpandedChanged(bool isExpanded)
        {
            if (isExpanded)
            {
                reparentableElement.ReparentToDefaultTarget();
            }
            else
            {
                reparentableElement.RestoreOriginalParent();
            }
        }
    }

    [Serializable]
    public class ElementReparenter
    {
        [SerializeField]
        private Area selfElement;

        [SerializeField]
        private Vector2 selfPivot;

        [SerializeField]
        private iGUIContainer originalParent;

        [Header("Optional")]
        [SerializeField]
        private iGUIContainer defaultReparentTarget;

        private Vector2 originalPosition;
        private int originalLayer;
        private iGUIContainer currentParent;

        public void Init()
        {
            currentParent = originalParent;

            var posAndSize = selfElement.positionAndSize;
            originalPosition = new Vector2(posAndSize.x, posAndSize.y);
            originalLayer = selfElement.layer;
        }

        /// <summary>
        /// Does nothing when the element is already under its original parent, so repeated calls
        /// have no effect. Otherwise the position computed by ReparentTo is overwritten with the
        /// values saved in Init.
        /// </summary>
        public void RestoreOriginalParent()
        {
            if (currentParent == originalParent)
            {
                return;
            }

            ReparentTo(originalParent);
            selfElement.setPosition(originalPosition);
            selfElement.setLayer(originalLayer);
        }

        public void ReparentToDefaultTarget()
        {
            ReparentTo(null);
        }

        public void ReparentTo(iGUIContainer target)
        {
            // A null target means the optional default target; without one, a warning is logged
            // and currentParent stays unchanged.
            if (target == null)
            {
                if (defaultReparentTarget == null)
                {
                    Debug.LogWarning("ElementReparenter has no target, reparenting operation canceled");
                    return;
                }

                target = defaultReparentTarget;
            }

            // Positions come from absolute non-scaled rects. Example: element at (300, 200), old
            // container at (100, 150) and new container at (50, 20) give a previous relative
            // position of (200, 50) and a new one of (250, 180).
            var initialPos = GetAbsolutePos(selfElement);

            var oldContainer = currentParent;
            var oldContainerPos = GetAbsolutePos(oldContainer);
            var prevRelativePos = initialPos - oldContainerPos;
            var oldLayer = oldContainer.Layer();

            var newContainerPos = GetAbsolutePos(target);
            var newRelativePos = initialPos - newContainerPos;
            var newLayer = target.Layer();

            selfElement.transform.SetParent(target.transform);

            currentParent = target;
            // The pivot term shifts by the previous relative offset: pivot (0.5, 0.5) adds
            // nothing, while pivot (0, 0) with previous relative (200, 50) moves the element by
            // (-100, -25).
            selfElement.setPosition(newRelativePos - new Vector2((0.5f - selfPivot.x) * prevRelativePos.x, (0.5f - selfPivot.y) * prevRelativePos.y));
            // Old container layer minus new layer plus one, never below zero: old 3 and new 1 give
            // 3, old 1 and new 5 give 0.
            selfElement.setLayer(Math.Max(0, oldLayer - newLayer + 1));

            target.refreshRect();
            oldContainer.refreshRect();
        }

        private Vector2 GetAbsolutePos(iGUIContainer container)
        {
            var absRect = container.getAbsoluteRectNonScaled();
            return new Vector2(absRect.x, absRect.y);
        }
    }
}
