/*
 * Animates its holder's scale between visibleScale 1 and hidedScale 0 through the base Animatable,
 * with setScale as the update method and an in-out quadratic ease.
 */
using application.logic;
using iTween.Scripts;
using UnityEngine;

namespace ui.common
{
    public class ScaleAnimation : Animatable
    {
        protected float visibleScale;
        protected float hidedScale;

        protected float FromScale
        {
            get { return visibleScale; }
        }

        protected float TargetScale
        {
            get { return hidedScale; }
        }
        
        /// <summary>
        /// Direction follows OriginalState: when true the tween runs from 1 to 0, otherwise from 0
        /// to 1, while SetFrom and SetTarget always use 1 and 0.
        /// </summary>
        protected override object From
        {
            get { return OriginalState ? visibleScale : hidedScale; }
        }

        protected override object Target
        {
            get { return OriginalState ? hidedScale : visibleScale; }
        }

        protected override bool HideInOriginalState
        {
            get { return false; }
        }

        protected override void Awake()
        {
            base.Awake();

            onUpdateName = "setScale";
            easeType = iTweeniGUI.EaseType.easeInOutQuad;
            visibleScale = 1;
            hidedScale = 0;
            _originalState = false;
        }

        protected override void SetFrom()
        {
            Holder.setScale(FromScale);
        }

        protected override void SetTarget()
        {
            Holder.setScale(TargetScale);
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        public override void Reset()
        {
            base.Reset();

            // Puts the flag back to false and shows the holder at full scale.
            _originalState = false; 
            Holder.setScale(visibleScale);
        }
    }
}
