/*
 * Moves a selector panel from its current anchored position to a given position by setting the
 * PanelAnimation endpoints and marking it ready, with zero duration when instant.
 */
using UnityEngine;
using Animatable5;

namespace ui5
{
    public sealed class TabSelectorAnimation : PanelAnimation
    {
        #region Initialization

        protected override void Awake()
        {
            base.Awake();
        }

        #endregion

        public void AnimateTo(Vector2 position, bool instantly)
        {
            animationTime = instantly ? 0f : defaultAnimationTime;
            FromPosition = Element.anchoredPosition;
            TargetPosition = position;
            AnimationState = AnimationStateEnum.ReadyToStart;
        }
    }
}
