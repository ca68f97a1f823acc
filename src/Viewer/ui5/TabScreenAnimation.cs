/*
 * Slides a newly shown tab in and the previously shown one out horizontally, using the
 * PanelAnimation machinery. Animate records the new tab through Set, picks the direction and
 * duration, and marks the animation ReadyToStart. Awake sets onUpdateName to the name of
 * updateElements, which positions both tabs in units of screen width. SetFrom reparents both
 * holders under Element, and SetTarget puts the hidden tab back under its saved parent. Reset
 * hooks the start and finish events so that both tabs get their appear and disappear callbacks.
 */
using UnityEngine;
using Animatable5;

namespace ui5
{
    public sealed class TabScreenAnimation : PanelAnimation
    {
        #region Inner Types

        public enum AnimationEnum
        {
            LeftToRight,
            RightToLeft
        }

        #endregion

        /// <summary>
        /// The shown tab's parent is saved when it is set, so that when it later becomes the tab
        /// being hidden, SetTarget can return it there.
        /// </summary>
        private Transform toHideOriginalParent, toShowOriginalParent;
        private AnimationEnum animationType;
        private ITabScreen toShowElement;
        private ITabScreen toHideElement;

        #region Initialization

        protected override void Awake()
        {
            base.Awake();

            onUpdateName = "updateElements";
        }

        #endregion

        #region Life Circle Hook

        public void ElementWillAppear()
        {
            toShowElement.ViewWillAppear();
        }

        public void ElementDidAppear()
        {
            toShowElement.ViewDidAppear();
        }

        public void ElementWillDisappear()
        {
            toShowElement.ViewWillDisappear();
        }

        public void ElementDidDisappear()
        {
            toShowElement.ViewDidDisappear();
        }

        private void WillAppear()
        {
            toShowElement.ViewWillAppear();
            if (toHideElement != null)
                toHideElement.ViewWillDisappear();
        }

        private void DidAppear()
        {
            toShowElement.ViewDidAppear();
            if (toHideElement != null)
                toHideElement.ViewDidDisappear();
        }

        #endregion

        public override void Reset()
        {
            base.Reset();
            AnimationStarted += WillAppear;
            AnimationFinished += DidAppear;
        }

        /// <summary>
        /// A running animation is aborted first. Passing the current tab again keeps it shown; the
        /// old hide target is dropped once its switch has finished, as that tab is already back.
        /// </summary>
        private void Set(ITabScreen element)
        {
            if (AnimationState == AnimationStateEnum.InProgress)
                AbortAnimation();

            if (toShowElement == element)
            {
                if (AnimationState == AnimationStateEnum.Finished)
                    toHideElement = null;
                return;
            }
            // The tab shown so far, together with its saved parent, becomes the one to hide.
            toHideOriginalParent = toShowOriginalParent;
            toHideElement = toShowElement;
            toShowElement = element;
            // Read before SetFrom moves the holder under Element; reading it later would save
            // Element itself.
            toShowOriginalParent = toShowElement.Holder.parent;
        }

        public void Animate(ITabScreen element, AnimationEnum animationType, bool instantly)
        {
            Set(element);
            this.animationType = animationType;
            // A zero animation time gives an instant switch.
            animationTime = instantly ? 0f : defaultAnimationTime;
            AnimationState = AnimationStateEnum.ReadyToStart;
        }

        protected override Vector2 FromPosition
        {
            get
            {
                // LeftToRight starts from Vector2.left, x = -1, so the new tab enters from the
                // left edge.
                return animationType == AnimationEnum.LeftToRight ? Vector2.left : Vector2.right;
            }
        }

        protected override Vector2 TargetPosition
        {
            get
            {
                return Vector2.zero;
            }
        }

        protected override void SetFrom()
        {
            toShowElement.Holder.SetParent(Element, false);
            var p = toShowElement.Holder.anchoredPosition;
            // With a screen width of 1080 and LeftToRight, the shown tab starts at x = -1080 and
            // the hidden one at 0.
            p.x = FromPosition.x * Screen.width;
            toShowElement.Holder.anchoredPosition = p;
            if (toHideElement != null)
            {
                toHideElement.Holder.SetParent(Element, false);
                var p1 = toHideElement.Holder.anchoredPosition;
                p1.x = TargetPosition.x;
                toHideElement.Holder.anchoredPosition = p1;
            }
        }

        protected override void SetTarget()
        {
            var p = toShowElement.Holder.anchoredPosition;
            p.x = TargetPosition.x;
            toShowElement.Holder.anchoredPosition = p;
            if (toHideElement != null)
            {
                var p1 = toHideElement.Holder.anchoredPosition;
                // The hidden tab ends one screen width on the opposite side, at +1080 for
                // LeftToRight, and then returns to its original parent.
                p1.x = -FromPosition.x * Screen.width;
                toHideElement.Holder.anchoredPosition = p1;
                toHideElement.Holder.SetParent(toHideOriginalParent, false);
            }
        }

        public void updateElements(Vector2 position)
        {
            var p = toShowElement.Holder.anchoredPosition;
            p.x = position.x * Screen.width;
            toShowElement.Holder.anchoredPosition = p;
            if (toHideElement != null)
            {
                var p1 = toHideElement.Holder.anchoredPosition;
                // The hidden tab stays exactly one screen width behind the shown one. At
                // position.x = -0.5 with width 1080 and LeftToRight, the shown tab is at -540 and
                // the hidden one at (-0.5 + 1) * 1080 = 540.
                p1.x = (position.x - FromPosition.x) * Screen.width;
                toHideElement.Holder.anchoredPosition = p1;
            }
        }
    }
}
